/*
 * Holds the version string reported by both plugins and written to their logs.
 */
namespace FenmeFen
{
    internal class VersionInfo
    {
        public const string VersionInfoString = "1.3.22.3190 ";
    }
}
