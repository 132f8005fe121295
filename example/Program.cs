/*
 * Runs the rule-action plug-in in a console process. It initialises the definition and its
 * Standalone background plug-ins, turns the command-line names into camera FQIDs and prints each
 * DriverCommand message that reaches it. It then closes everything. Exit codes are 2 for too few
 * arguments, 1 for an unknown action name and 0 after the action ran.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CyneRel;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace Example
{
    /// <summary>
    /// Does the Event Server's part for the rule-action plug-in: loads it, makes the named cameras
    /// the site's configuration, and fires one rule action on them.
    /// Usage: CyneRelExample "ACTION NAME" CAMERA... [--stale NAME...]
    /// Names after --stale are selected but not in the site's configuration.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Needs the action name plus at least one more argument; with fewer, the program exits
            // with code 2.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: CyneRelExample \"ACTION NAME\" CAMERA... [--stale NAME...]");
                return 2;
            }

            var definition = new BCA_ActionDefinition();
            definition.Init();
            // Only background plug-ins that target the Standalone environment are initialised
            // here.
            foreach (var plugin in definition.BackgroundPlugins.Where(p => p.TargetEnvironments.Contains(EnvironmentType.Standalone)))
            {
                plugin.Init();
            }

            var selected = new Collection<FQID>();
            bool stale = false;
            // Once "--stale" appears, every later name is stale; the flag itself does not become a
            // camera.
            foreach (string name in args.Skip(1))
            {
                if (name == "--stale")
                {
                    stale = true;
                    continue;
                }
                // Each name gets a new random ObjectId, so a repeated name becomes two distinct
                // cameras.
                var camera = new FQID { ObjectId = Guid.NewGuid(), Kind = Kind.Camera };
                if (!stale)
                {
                    Configuration.Instance.AddItem(new Item { FQID = camera, Name = name });
                }
                // Stale cameras are still selected, so the action receives them even though the
                // configuration has no item for them.
                selected.Add(camera);
                Console.WriteLine("{0} {1}: {2}", stale ? "Stale item" : "Site camera", name, camera.ObjectId);
            }

            // Registered before the action runs, so the DriverCommand messages it causes are
            // printed; the destination's name is looked up in the configuration built above.
            EnvironmentManager.Instance.RegisterReceiver((message, destination, sender) =>
            {
                var command = (DriverCommandData)message.Data;
                Console.WriteLine("DriverCommand to {0}: Command={1} Parameter={2}", Configuration.Instance.GetItem(destination).Name, command.Command, command.Parameter);
                return null;
            }, new MessageIdFilter(MessageId.Control.DriverCommand));

            // The match is exact and case-sensitive; the first action with that name is used.
            var action = definition.ActionManager.GetActionDefinitions().FirstOrDefault(a => a.Name == args[0]);
            if (action == null)
            {
                Console.Error.WriteLine("No action named \"{0}\"", args[0]);
                return 1;
            }
            definition.ActionManager.ExecuteAction(action.Id, selected, null);

            foreach (var plugin in definition.BackgroundPlugins)
            {
                plugin.Close();
            }
            definition.Close();
            return 0;
        }
    }
}
