/*
 * Turns rule actions chosen in the VideoOS rule system into device commands. GetActionDefinitions
 * publishes nine camera actions, each keyed by one of the Guid fields below. When a rule fires,
 * ExecuteAction receives one of those ids with the selected items. It maps the id to a command
 * name, converts that name with RcpCommand, and posts the result as a driver command addressed to
 * each camera. The id fields are the only state shared by the two methods.
 */
using Ixdalin_MIP_Plugins;
using System;
using System.Collections.ObjectModel;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.RuleAction;

namespace CyneRel
{
    class BCA_ActionManager : ActionManager
    {
        /// <summary>
        /// The nine action ids differ only in their last hex digit. Each must equal the Id of its
        /// definition in GetActionDefinitions, because ExecuteAction picks a command by comparing
        /// against these fields.
        /// </summary>
        private Guid ExecuteActionITrackerOFF = new Guid("764DE696-B8B5-45AD-B5DE-E43CED347860");
        private Guid ExecuteActionITrackerAuto = new Guid("764DE696-B8B5-45AD-B5DE-E43CED347861");
        private Guid ExecuteActionMicWiperOn = new Guid("764DE696-B8B5-45AD-B5DE-E43CED347862");
        private Guid ExecuteActionMicWiperOFF = new Guid("764DE696-B8B5-45AD-B5DE-E43CED347863");
        private Guid ExecuteActionMicWiperOneShot = new Guid("764DE696-B8B5-45AD-B5DE-E43CED347864");
        private Guid ExecuteActionMicLightOn = new Guid("764DE696-B8B5-45AD-B5DE-E43CED347865");
        private Guid ExecuteActionMicLightOff = new Guid("764DE696-B8B5-45AD-B5DE-E43CED347866");
        private Guid ExecuteActionMicIROn = new Guid("764DE696-B8B5-45AD-B5DE-E43CED347867");
        private Guid ExecuteActionMicIROff = new Guid("764DE696-B8B5-45AD-B5DE-E43CED347868");

        /// <summary>
        /// Items are handled one at a time and independently. For example, WiperOneShot with two
        /// cameras posts two separate messages. All exceptions are caught around the whole loop, so
        /// an exception on one item skips the items after it.
        /// </summary>
        public override void ExecuteAction(Guid actionId, Collection<FQID> actionItems, BaseEvent sourceEvent)
        {
            try
            {
                // With a null collection nothing can be addressed, so the call is logged and ends
                // without posting anything.
                if (actionItems == null)
                {
                    EnvironmentManager.Instance.Log(false, "Ixdalin Enhanced Metadata Actions: ExecuteAction", "ActionItems is null ??:");
                    return;
                }


                string MyCmd = "";

                foreach (FQID f in actionItems)
                {
                    // Items the configuration cannot resolve are logged and skipped, and the
                    // remaining items are still processed.
                    if (Configuration.Instance.GetItem(f) == null)
                    {
                        EnvironmentManager.Instance.Log(false, "Ixdalin Enhanced Metadata Actions: ExecuteAction", "Item not found");
                        continue;
                    }

                    // The reset is needed because MyCmd is declared outside the loop. Without it,
                    // a non-camera item would reuse the previous camera's command and receive a
                    // message.
                    MyCmd = "";

                    // Only camera items get a command. Other kinds leave MyCmd empty and are
                    // skipped without a log entry.
                    if (f.Kind == Kind.Camera)
                    {

                        // Example: an id equal to ExecuteActionMicWiperOneShot falls through five
                        // comparisons and sets MICWIPER_ONESHOT.
                        if (actionId == ExecuteActionITrackerOFF)
                        {
                            MyCmd = "SET.OFF";
                        }
                        else if (actionId == ExecuteActionITrackerAuto)
                        {
                            MyCmd = "SET.AUTO";
                        }
                        else if (actionId == ExecuteActionMicWiperOn)
                        {
                            MyCmd = "MICWIPER_ON";
                        }
                        else if (actionId == ExecuteActionMicWiperOFF)
                        {
                            MyCmd = "MICWIPER_OFF";
                        }
                        else if (actionId == ExecuteActionMicWiperOneShot)
                        {
                            MyCmd = "MICWIPER_ONESHOT";
                        }                        
                        else if (actionId == ExecuteActionMicLightOn)
                        {
                            MyCmd = "MICWHITE_LIGHT_ON";
                        }
                        else if (actionId == ExecuteActionMicLightOff)
                        {
                            MyCmd = "MICWHITE_LIGHT_OFF";
                        }
                        else if (actionId == ExecuteActionMicIROn)
                        {
                            MyCmd = "MIC_IR_ON";
                        }
                        else if (actionId == ExecuteActionMicIROff)
                        {
                            MyCmd = "MIC_IR_OFF";
                        }                        
                        else
                        {
                            // An id that matches none of the nine fields leaves the command empty,
                            // so nothing is sent for this item.
                            MyCmd = "";
                        }                        
                    }



                    // Skipping here keeps an empty name from reaching RcpCommand and the driver.
                    if (MyCmd != "")
                    {
                        RcpCommand rcpCmd = new RcpCommand();

                        // The command name is converted by RcpCommand with an empty argument, and
                        // the returned string is what the device receives.
                        String hexString = rcpCmd.GetRcpCommand(MyCmd).getCmd("");

                        // Logs the name and the converted string together, so a driver message can
                        // be matched to the action that produced it.
                        EnvironmentManager.Instance.Log(false, "Ixdalin Enhanced Metadata Actions: ExecuteAction", "Command: " + MyCmd + " --> " + hexString);

                        // The message goes only to the current item, because f is passed as the
                        // destination, and the converted string travels as the Parameter.
                        EnvironmentManager.Instance.PostMessage(new Message("Control.DriverCommand", new DriverCommandData()
                        {
                            Command = RcpCommand.IxdalinGetCommand,
                            Parameter = hexString
                        }), f);


                    }


                }



            }
            catch (Exception exc)
            {
                // Logged as an error; the exception is not rethrown, so the rule engine sees no
                // failure.
                EnvironmentManager.Instance.Log(true, "Ixdalin Enhanced Metadata Actions: ExecuteAction", "Unable to execute - " + exc.Message);
            }
        }


        /// <summary>
        /// Returns a new collection on every call, one definition per id field. Every definition
        /// limits its items to Kind.Camera, which matches the camera check in ExecuteAction.
        /// </summary>
        public override Collection<ActionDefinition> GetActionDefinitions()
        {
            return new Collection<ActionDefinition>()
            {
              new ActionDefinition()
                {
                    // The Name and SelectionText differ in this first definition but are identical
                    // in the other eight.
                    Id = ExecuteActionITrackerOFF,
                    Name = "Ixdalin: Set intelligent tracking mode: OFF",
                    SelectionText = "Ixdalin: Intelligent tracking mode: OFF",
                    DescriptionText = "Stop intelligent tracking on {0}",
                    ActionItemKind = new ActionElement()
                    {
                        DefaultText = "Ixdalin Camera",
                        ItemKinds = new Collection<Guid>()
                        {
                            Kind.Camera
                        }
                    },
                }
                ,
              new ActionDefinition()
                {
                    Id = ExecuteActionITrackerAuto,
                    Name = "Ixdalin: Set intelligent tracking mode: AUTO",
                    SelectionText = "Ixdalin: Set intelligent tracking mode: AUTO",
                    DescriptionText = "Start automatic intelligent tracking on {0}",
                    ActionItemKind = new ActionElement()
                    {
                        DefaultText = "Ixdalin Camera",
                        ItemKinds = new Collection<Guid>()
                        {
                            Kind.Camera
                        }
                    },
                }
                ,
                new ActionDefinition()
                {
                    Id = ExecuteActionMicWiperOn,
                    Name = "Ixdalin: Wiper mode: ON",
                    SelectionText = "Ixdalin: Wiper mode: ON",
                    DescriptionText = "Start wiper on {0}",
                    ActionItemKind = new ActionElement()
                    {
                        DefaultText = "Ixdalin Camera",
                        ItemKinds = new Collection<Guid>()
                        {
                            Kind.Camera
                        }
                    },
                }
                ,
                new ActionDefinition()
                {
                    Id = ExecuteActionMicWiperOFF,
                    Name = "Ixdalin: Wiper mode: OFF",
                    SelectionText = "Ixdalin: Wiper mode: OFF",
                    DescriptionText = "Stop wiper on {0}",
                    ActionItemKind = new ActionElement()
                    {
                        DefaultText = "Ixdalin Camera",
                        ItemKinds = new Collection<Guid>()
                        {
                            Kind.Camera
                        }
                    },
                }
                ,
                new ActionDefinition()
                {
                    Id = ExecuteActionMicWiperOneShot,
                    Name = "Ixdalin: Wiper mode: ONE SHOT",
                    SelectionText = "Ixdalin: Wiper mode: ONE SHOT",
                    DescriptionText = "One shot wipe on {0}",
                    ActionItemKind = new ActionElement()
                    {
                        DefaultText = "Ixdalin Camera",
                        ItemKinds = new Collection<Guid>()
                        {
                            Kind.Camera
                        }
                    },
                },
                new ActionDefinition()
                {
                    Id = ExecuteActionMicLightOn,
                    Name = "Ixdalin: Light mode: ON",
                    SelectionText = "Ixdalin: Light mode: ON",
                    DescriptionText = "Light On {0}",
                    ActionItemKind = new ActionElement()
                    {
                        DefaultText = "Ixdalin Camera",
                        ItemKinds = new Collection<Guid>()
                        {
                            Kind.Camera
                        }
                    },
                },
                new ActionDefinition()
                {
                    Id = ExecuteActionMicLightOff,
                    Name = "Ixdalin: Light mode: OFF",
                    SelectionText = "Ixdalin: Light mode: OFF",
                    DescriptionText = "Light Off {0}",
                    ActionItemKind = new ActionElement()
                    {
                        DefaultText = "Ixdalin Camera",
                        ItemKinds = new Collection<Guid>()
                        {
                            Kind.Camera
                        }
                    },
                },
                new ActionDefinition()
                {
                    Id = ExecuteActionMicIROn,
                    Name = "Ixdalin: IR mode: ON",
                    SelectionText = "Ixdalin: IR mode: ON",
                    DescriptionText = "IR mode On {0}",
                    ActionItemKind = new ActionElement()
                    {
                        DefaultText = "Ixdalin Camera",
                        ItemKinds = new Collection<Guid>()
                        {
                            Kind.Camera
                        }
                    },
                },
                new ActionDefinition()
                {
                    Id = ExecuteActionMicIROff,
                    Name = "Ixdalin: IR mode: OFF",
                    SelectionText = "Ixdalin: IR mode: OFF",
                    DescriptionText = "IR mode Off {0}",
                    ActionItemKind = new ActionElement()
                    {
                        DefaultText = "Ixdalin Camera",
                        ItemKinds = new Collection<Guid>()
                        {
                            Kind.Camera
                        }
                    },
                }
                ,

            };
        }
    }
}
