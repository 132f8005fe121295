/*
 * Gives the overlay and toolbar icons as bitmaps read from this assembly's embedded PNG resources.
 */
using System.Drawing;

namespace FenmeFen.Properties
{
    /// <summary>
    /// The overlay icons, read from the PNGs embedded in this assembly.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap time16_1 => Load("time16_1");
        internal static Bitmap time16_2 => Load("time16_2");
        internal static Bitmap time16_3 => Load("time16_3");
        internal static Bitmap ico_pause_auto => Load("ico_pause_auto");
        internal static Bitmap ico_auto_eye => Load("ico_auto_eye");
        internal static Bitmap ico_auto_lost => Load("ico_auto_lost");
        internal static Bitmap ico_pause_click => Load("ico_pause_click");
        internal static Bitmap ico_click_eye => Load("ico_click_eye");
        internal static Bitmap ico_click_lost => Load("ico_click_lost");
        internal static Bitmap ico_toolbar => Load("ico_toolbar");

        private static Bitmap Load(string name)
        {
            // Each access builds a new Bitmap from a fresh stream, so callers get separate images;
            // the resource is looked up by the bare name plus ".png", with no namespace prefix.
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream(name + ".png"));
        }
    }
}
