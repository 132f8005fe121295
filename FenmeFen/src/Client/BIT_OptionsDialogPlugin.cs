/*
 * Keeps the overlay's settings as static properties that start at the values shown and can be
 * changed by any code in the assembly; nothing here checks or parses them.
 */
namespace FenmeFen.Client
{
    /// <summary>
    /// The overlay settings with their defaults: colours as HTML colours, fonts as font strings.
    /// </summary>
    internal static class BIT_OptionsDialogPlugin
    {
        public static bool EnablePlugin { get; set; } = true;
        public static bool EnableKeepAlive { get; set; } = true;

        /// <summary>
        /// Colours are "#RRGGBB" hex strings: for example "#FF8000", the fire colour, is red 255,
        /// green 128 and blue 0.
        /// </summary>
        public static string ColorRegularObject { get; set; } = "#FFFF00";
        public static string ColorAlarmObject { get; set; } = "#FF0000";
        public static string ColorFireObject { get; set; } = "#FF8000";
        public static string ColorSmokeObject { get; set; } = "#A0A0A0";
        public static string ColorThermalObject { get; set; } = "#00FFFF";
        public static string ColorThermalAlarmObject { get; set; } = "#FF00FF";
        public static string ColorObjectTrace { get; set; } = "#00FF00";
        public static string ColorOutOfBounds { get; set; } = "#FFFFFF";
        public static string ColorCounter { get; set; } = "#D3D3D3";
        public static string ColorObjectProperties { get; set; } = "#000000";

        /// <summary>
        /// Each font string names a family and a point size; counters and object properties both
        /// start at 20 point.
        /// </summary>
        public static string FontCounter { get; set; } = "Microsoft Sans Serif, 20pt";
        public static string FontObjectProperties { get; set; } = "Microsoft Sans Serif, 20pt";
    }
}
