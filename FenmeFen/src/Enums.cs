/*
 * Declares mode enums in which 9 marks "not initialized", kept apart from the zero default.
 */
namespace FenmeFen.Background
{
    public enum DrawRulesState { NOT_INITIALIZED=9, OFF = 0, ON = 1, CLICK = 2 };
    public enum MicIlluminationIRStates { NOT_INITIALIZED=9, OFF=0, ON=1, AUTO=2, AUTO_COVERT=3};
    enum ImageViewerAddonState { NOT_KNOWN = 9, LIVE_MODE = 1, PLAYBACK_MODE = 2 };
}
