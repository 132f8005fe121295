using System;
using System.Collections.Generic;
using System.Drawing;
using FenmeFen.Background;
using FenmeFen.Client;
using ipp_dotnet__vcd_decoder;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;

namespace FenmeFen
{
    /// <summary>
    /// Plugin entry point for the Smart Client: supplies the identity, icon and the background
    /// plugin that draws the overlay.
    /// </summary>
    public class BCA_Definition : PluginDefinition
    {
        internal static Guid FenmeFenPluginId = new Guid("2C1E5E4B-7B0C-4F7E-9C61-3B0D5A2E8F41");
        internal static Guid FenmeFenBackgroundPlugin = new Guid("2C1E5E4B-7B0C-4F7E-9C61-3B0D5A2E8F42");

        /// <summary>
        /// The number of shapes of each kind that every camera object holds.
        /// </summary>
        internal const int MAX_CONCURRENT_OBJECTS = 64;

        /// <summary>
        /// The plug-in's log file, chosen by the first log line.
        /// </summary>
        internal static string _LogFileName = "";

        private static Bitmap _treeNodeImage = new Bitmap(Ixdalin_CommonPluginFiles.Properties.Resources.Ixdalin_TopNode_16);

        private List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();
        private List<ViewItemToolbarPlugin> _viewItemToolbarPlugins = new List<ViewItemToolbarPlugin>();

        /// <summary>
        /// The data of a "BIT.ToolBar" message, and the capabilities kept for each camera.
        /// </summary>
        public class ToolBarMessageData
        {
            public bool isEnabled;
            public FQID CameraFQID;
            public bool hasITracker;
            public EVCD_TrackerState trackerState;
            public bool hasMic;
            public bool hasWiper;
            public bool hasWasher;
            public bool hasAutoDome;
            public bool hasIRLight;
            public bool hasMicLight;
            public bool hasAutoTrackerStatus;
            public bool hasPtz;
            public bool hasObjects;
            public bool hasProperties;
        }

        public override Image Icon => _treeNodeImage;

        public override void Init()
        {
            EnvironmentManager.Instance.Log(false, "Ixdalin Enhanced Metadata", "Creating background plugin ...");
            _backgroundPlugins.Add(new BIT_Background());
            foreach (ToolbarCommand command in Enum.GetValues(typeof(ToolbarCommand)))
            {
                _viewItemToolbarPlugins.Add(new BIT_ToolbarPlugin(command));
            }
        }

        public override void Close()
        {
            _backgroundPlugins.Clear();
            _viewItemToolbarPlugins.Clear();
        }

        public override Guid Id => FenmeFenPluginId;

        public override string Name => "Ixdalin Enhanced Metadata";

        public override string Manufacturer => "Ixdalin Security Systems B.V.";

        public override string VersionString => VersionInfo.VersionInfoString;

        public override List<BackgroundPlugin> BackgroundPlugins => _backgroundPlugins;

        public override List<ViewItemToolbarPlugin> ViewItemToolbarPlugins => _viewItemToolbarPlugins;
    }
}
