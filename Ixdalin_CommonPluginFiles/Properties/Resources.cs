using System.Drawing;

namespace Ixdalin_CommonPluginFiles.Properties
{
    /// <summary>
    /// The shared images, read from the PNGs embedded in this assembly.
    /// </summary>
    public static class Resources
    {
        public static Bitmap Ixdalin_TopNode_16 => new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("Ixdalin_TopNode_16.png"));
    }
}
