// Stand-in for the host SDK's plug-in base types: only the members the plug-ins call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VideoOS.Platform.Data;

namespace VideoOS.Platform.Admin
{
    public class ItemNode
    {
    }
}

namespace VideoOS.Platform.Data
{
    public class BaseEvent
    {
    }
}

namespace VideoOS.Platform.Background
{
    public abstract class BackgroundPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract List<EnvironmentType> TargetEnvironments { get; }

        public abstract void Init();
        public abstract void Close();

        /// <summary>
        /// The host keeps no logical children for a background plug-in, so this does nothing.
        /// </summary>
        protected void RemoveLogicalChild(object child)
        {
        }
    }
}

namespace VideoOS.Platform.RuleAction
{
    public class ActionElement
    {
        public string DefaultText { get; set; }
        public Collection<Guid> ItemKinds { get; set; }
    }

    public class ActionDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string SelectionText { get; set; }
        public string DescriptionText { get; set; }
        public ActionElement ActionItemKind { get; set; }
    }

    public abstract class ActionManager
    {
        public abstract Collection<ActionDefinition> GetActionDefinitions();
        public abstract void ExecuteAction(Guid actionId, Collection<FQID> actionItems, BaseEvent sourceEvent);
    }
}
