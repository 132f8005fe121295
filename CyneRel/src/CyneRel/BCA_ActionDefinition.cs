/*
 * Registers the action plugin with the VideoOS platform by supplying its id, name, icon and
 * version. Init builds the action manager and one background plugin, and the platform then reads
 * them through the ActionManager and BackgroundPlugins properties, so both are empty or null until
 * Init has run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using FenmeFen;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.Data;
using VideoOS.Platform.RuleAction;

namespace CyneRel
{
    public class BCA_ActionDefinition : PluginDefinition
    {
        internal static Guid BCA_ActionPluginId = new Guid("437567C0-7014-4294-B46B-A25A1B5EB35D");
        internal static Guid BCA_ActionKind = new Guid("9AC011D7-E366-4B78-ADED-A8E7F5F3880D");
        internal static Guid BCA_ActionBackgroundPlugin = new Guid("A7E42FED-3888-43E5-892D-59025074544D");

        private List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();
        private List<ItemNode> _itemNodes = new List<ItemNode>();
        private ActionManager _actionManager;


        /// <summary>
        /// Static, so the bitmap is loaded once from resources when the class is first used and
        /// then shared by every instance.
        /// </summary>
        private static Bitmap _treeNodeImage = new Bitmap(Ixdalin_CommonPluginFiles.Properties.Resources.Ixdalin_TopNode_16);

        internal static Dictionary<string, Guid> FileGuidIndex = new Dictionary<string, Guid>();

        public override Image Icon => _treeNodeImage;

        public override void Init()
        {
            // Turns off platform tracing of function calls before anything else is logged.
            EnvironmentManager.Instance.TraceFunctionCalls = false;
            EnvironmentManager.Instance.Log(false, "Ixdalin Enhanced Metadata", "Creating Action manager ...");
            _actionManager = new BCA_ActionManager();

            _backgroundPlugins.Add(new BIT_BackgroundActionManager());

        }

        public override void Close()
        {
            // Only the node list is cleared; the action manager and background plugin list keep
            // the objects Init created.
            _itemNodes.Clear();
        }

        public override Guid Id => BCA_ActionPluginId;

        public override string Name => "Ixdalin Enhanced Metadata Actions";

        public override string Manufacturer => "Ixdalin Security Systems B.V.";

        public override string VersionString => VersionInfo.VersionInfoString;

        public override List<BackgroundPlugin> BackgroundPlugins => _backgroundPlugins;

        /// <summary>
        /// Each read writes a log line, and before Init runs this returns null.
        /// </summary>
        public override ActionManager ActionManager
        {
            get
            {
                EnvironmentManager.Instance.Log(false, "Ixdalin Enhanced Metadata Actions", "Get Action manager ...");
                return _actionManager;
            }
        }
    }
}
