/*
 * Tests the plug-in that offers camera actions. BCA_ActionDefinition creates its action manager
 * and background plug-in only in Init. Each action, when executed, sends one driver command
 * message per camera, carrying the action's RCP parameter. The tests watch the messages and log
 * lines through a Host. Host also supplies camera FQIDs through Host.Camera, and the item kind can
 * be chosen.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CyneRel;
using Ixdalin_MIP_Plugins;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.RuleAction;
using Xunit;

namespace Tests
{
    public class CyneRelTests
    {
        /// <summary>
        /// ActionManager is null until Init has run (see the first test), so every test that
        /// executes actions starts the definition through this helper.
        /// </summary>
        private static ActionManager StartedManager()
        {
            var definition = new BCA_ActionDefinition();
            definition.Init();
            return definition.ActionManager;
        }

        /// <summary>
        /// Single throws when no definition, or more than one, carries the name. A renamed or
        /// duplicated action makes the test fail here rather than run the wrong action.
        /// </summary>
        private static Guid ActionId(ActionManager manager, string name)
        {
            return manager.GetActionDefinitions().Single(a => a.Name == name).Id;
        }

        [Fact]
        public void InitCreatesTheActionManagerAndTheBackgroundPlugin()
        {
            var definition = new BCA_ActionDefinition();
            Assert.Null(definition.ActionManager);
            Assert.Empty(definition.BackgroundPlugins);

            definition.Init();

            Assert.NotNull(definition.ActionManager);
            Assert.IsType<BIT_BackgroundActionManager>(Assert.Single(definition.BackgroundPlugins));
            Assert.Equal(new Guid("437567C0-7014-4294-B46B-A25A1B5EB35D"), definition.Id);
            Assert.Equal("Ixdalin Enhanced Metadata Actions", definition.Name);
            Assert.Equal("Ixdalin Security Systems B.V.", definition.Manufacturer);
            // The expected version keeps its trailing space.
            Assert.Equal("1.3.22.3190 ", definition.VersionString);
            Assert.Equal(16, definition.Icon.Width);
        }

        [Fact]
        public void OffersNineCameraActions()
        {
            var actions = StartedManager().GetActionDefinitions();

            Assert.Equal(9, actions.Count);
            // All nine ids must differ, because ExecuteAction picks the action by id alone.
            Assert.Equal(9, actions.Select(a => a.Id).Distinct().Count());
            // Each action accepts only camera items.
            Assert.All(actions, a => Assert.Equal(new[] { Kind.Camera }, a.ActionItemKind.ItemKinds));
        }

        [Fact]
        public void ExecuteActionSendsOneDriverCommandToEachCamera()
        {
            using (var host = new Host(MessageId.Control.DriverCommand))
            {
                var manager = StartedManager();
                FQID first = Host.Camera(), second = Host.Camera();

                // One action, given two cameras, should give exactly two messages.
                manager.ExecuteAction(ActionId(manager, "Ixdalin: Wiper mode: ON"), new Collection<FQID> { first, second }, null);

                // The messages follow the order of the item collection, one per camera, keyed by
                // their destination.
                Assert.Equal(new[] { first, second }, host.Messages.Select(m => m.Key));
                Assert.All(host.Messages, m =>
                {
                    var data = (DriverCommandData)m.Value.Data;
                    // Every action uses the same driver command. Only the RCP parameter tells the
                    // actions apart.
                    Assert.Equal("GET:rcp.xml", data.Command);
                    Assert.Equal(new RcpCommand().GetRcpCommand("MICWIPER_ON").getCmd(""), data.Parameter);
                });
            }
        }

        [Fact]
        public void EveryActionSendsItsOwnCommand()
        {
            var expected = new[]
            {
                ("Ixdalin: Set intelligent tracking mode: OFF", "SET.OFF"),
                ("Ixdalin: Set intelligent tracking mode: AUTO", "SET.AUTO"),
                ("Ixdalin: Wiper mode: ON", "MICWIPER_ON"),
                ("Ixdalin: Wiper mode: OFF", "MICWIPER_OFF"),
                ("Ixdalin: Wiper mode: ONE SHOT", "MICWIPER_ONESHOT"),
                ("Ixdalin: Light mode: ON", "MICWHITE_LIGHT_ON"),
                ("Ixdalin: Light mode: OFF", "MICWHITE_LIGHT_OFF"),
                ("Ixdalin: IR mode: ON", "MIC_IR_ON"),
                ("Ixdalin: IR mode: OFF", "MIC_IR_OFF"),
            };
            using (var host = new Host(MessageId.Control.DriverCommand))
            {
                var manager = StartedManager();
                FQID camera = Host.Camera();

                // All nine actions run in turn on one camera. The parameters are then compared in
                // the same order, so the test fails if two actions are swapped.
                foreach (var (name, _) in expected)
                {
                    manager.ExecuteAction(ActionId(manager, name), new Collection<FQID> { camera }, null);
                }

                Assert.Equal(expected.Select(e => new RcpCommand().GetRcpCommand(e.Item2).getCmd("")),
                    host.Messages.Select(m => ((DriverCommandData)m.Value.Data).Parameter));
            }
        }

        [Fact]
        public void StaleItemsAndOtherKindsAreSkippedWhileTheCamerasGetTheirCommand()
        {
            using (var host = new Host(MessageId.Control.DriverCommand))
            {
                var manager = StartedManager();
                FQID camera = Host.Camera(), other = Host.Camera(Kind.Metadata);
                // This FQID is built directly instead of through Host.Camera, and the test expects
                // "Item not found" to be logged for it.
                FQID stale = new FQID { ObjectId = Guid.NewGuid(), Kind = Kind.Camera };
                FQID last = Host.Camera();

                // The list mixes a good camera, the stale id, a metadata item and a second camera.
                // Only the two cameras get a message, so the execution goes on past both skipped
                // items to reach the last one.
                manager.ExecuteAction(ActionId(manager, "Ixdalin: IR mode: ON"), new Collection<FQID> { camera, stale, other, last }, null);
                // An unknown action id sends nothing: no third message shows up for the camera.
                manager.ExecuteAction(Guid.NewGuid(), new Collection<FQID> { camera }, null);

                Assert.Equal(new[] { camera, last }, host.Messages.Select(m => m.Key));
                Assert.Contains("Item not found", host.Log);
            }
        }

        [Fact]
        public void NullItemListIsLoggedAndSendsNothing()
        {
            using (var host = new Host(MessageId.Control.DriverCommand))
            {
                var manager = StartedManager();

                // A null item list must be logged and must not throw.
                manager.ExecuteAction(ActionId(manager, "Ixdalin: IR mode: ON"), null, null);

                Assert.Empty(host.Messages);
                Assert.Contains("ActionItems is null", host.Log);
            }
        }

        [Fact]
        public void BackgroundPluginRunsStandaloneAndLogsItsVersion()
        {
            // This Host gets no message id, because this test looks only at the log.
            using (var host = new Host())
            {
                var plugin = new BIT_BackgroundActionManager();

                plugin.Init();

                Assert.Equal(EnvironmentType.Standalone, Assert.Single(plugin.TargetEnvironments));
                // Init logs "Init" followed directly by the version string, with no separator and
                // with the version's trailing space.
                Assert.Contains("Init1.3.22.3190 ", host.Log);
            }
        }
    }
}
