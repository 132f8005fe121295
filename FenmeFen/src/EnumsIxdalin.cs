/*
 * Declares enumerations with explicit integer values, three of which use 9 for a not-initialized
 * state.
 */
namespace FenmeFen.Background
{
    internal enum PTZmode
    {
        NOT_SET = 0,
        IS_PTZ = 1,
        NOT_PTZ = 2,
    };
    internal enum PlaybackIndication
    {
        FORWARD = 0,
        REVERSE = 1,
        OTHER = 9,
    };
    public enum iTrackerState
    {
        /// <summary>
        /// A field of this type that is never assigned holds 0, which reads as OFF rather than
        /// NOT_INITIALIZED.
        /// </summary>
        NOT_INITIALIZED = 0x9,
        OFF = 0,
        AUTO = 1,
        CLICK = 2,
    };
    public enum MicIlluminationWhiteLightStates
    {
        NOT_INITIALIZED = 9,
        OFF = 0,
        ON = 1,
    }
    public enum MicWiperStates
    {
        NOT_INITIALIZED = 9,
        OFF = 0,
        ON = 1,
        INTERMITTENT = 2,
        ONE_SHOT = 3,
        OFF_WIPER_WASHER = 4,
        ON_WIPER_WASHER = 5,
        OFF_ONLY_WASHER = 6,
        ON_ONLY_WASHER = 7,
    }
}
