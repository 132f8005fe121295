// Stand-in for the host SDK (namespace VideoOS.Platform): only the members the plug-ins call,
// plain and in memory. The host part (example, tests) fills the configuration.
using System;
using System.Collections.Generic;
using System.Drawing;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.RuleAction;

namespace VideoOS.Platform
{
    public enum EnvironmentType { Standalone, SmartClient }

    public enum Mode { ClientLive, ClientPlayback }

    public static class Kind
    {
        public static readonly Guid Camera = new Guid("5135BA21-F1DC-4321-806A-6CE2017343C0");
        public static readonly Guid Metadata = new Guid("5135BA21-F1DC-4321-806A-6CE2017343C1");
    }

    public class ServerId
    {
    }

    /// <summary>
    /// Identifies an item; two FQIDs with the same kind and object id name the same item.
    /// </summary>
    public class FQID
    {
        public ServerId ServerId { get; set; } = new ServerId();
        public Guid ObjectId { get; set; }
        public Guid Kind { get; set; }

        public override bool Equals(object obj)
        {
            FQID other = obj as FQID;
            return other != null && other.ObjectId == ObjectId && other.Kind == Kind;
        }

        public override int GetHashCode()
        {
            return ObjectId.GetHashCode() ^ Kind.GetHashCode();
        }
    }

    public class Item
    {
        public FQID FQID { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        public List<Item> Related { get; set; } = new List<Item>();

        public List<Item> GetRelated()
        {
            return Related;
        }
    }

    /// <summary>
    /// The site's configuration: GetItem answers from the items the host added, null otherwise.
    /// </summary>
    public class Configuration
    {
        public static Configuration Instance { get; } = new Configuration();

        private readonly Dictionary<FQID, Item> _items = new Dictionary<FQID, Item>();

        public void AddItem(Item item)
        {
            lock (_items)
            {
                _items[item.FQID] = item;
            }
        }

        public Item GetItem(FQID fqid)
        {
            lock (_items)
            {
                Item item;
                return fqid != null && _items.TryGetValue(fqid, out item) ? item : null;
            }
        }
    }

    public abstract class PluginDefinition
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual string Manufacturer => "";
        public virtual string VersionString => "";
        public virtual Image Icon => null;
        public virtual List<BackgroundPlugin> BackgroundPlugins => new List<BackgroundPlugin>();
        public virtual ActionManager ActionManager => null;
        public virtual List<ViewItemToolbarPlugin> ViewItemToolbarPlugins => new List<ViewItemToolbarPlugin>();

        public abstract void Init();
        public abstract void Close();
    }

    /// <summary>
    /// Log writes a line to the console; messages go at once to every receiver whose filter
    /// matches.
    /// </summary>
    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        private readonly List<KeyValuePair<MessageIdFilter, MessageReceiver>> _receivers = new List<KeyValuePair<MessageIdFilter, MessageReceiver>>();

        public bool TraceFunctionCalls { get; set; }

        public Mode Mode { get; set; }

        public void Log(bool error, string source, string text)
        {
            Console.WriteLine("{0:HH:mm:ss} {1} {2}: {3}", DateTime.Now, error ? "ERROR" : "Info", source, text);
        }

        public object RegisterReceiver(MessageReceiver receiver, MessageIdFilter filter)
        {
            var registration = new KeyValuePair<MessageIdFilter, MessageReceiver>(filter, receiver);
            lock (_receivers)
            {
                _receivers.Add(registration);
            }
            return registration;
        }

        public void UnRegisterReceiver(object registration)
        {
            lock (_receivers)
            {
                _receivers.Remove((KeyValuePair<MessageIdFilter, MessageReceiver>)registration);
            }
        }

        /// <summary>
        /// The SDK queues a posted message and returns before it is handled. Here the message goes
        /// through SendMessage, so every matching receiver has run before PostMessage returns.
        /// </summary>
        public void PostMessage(Message message, FQID destination)
        {
            SendMessage(message, destination);
        }

        public void SendMessage(Message message)
        {
            SendMessage(message, null);
        }

        public void SendMessage(Message message, FQID destination)
        {
            List<KeyValuePair<MessageIdFilter, MessageReceiver>> receivers;
            lock (_receivers)
            {
                receivers = _receivers.FindAll(r => r.Key.MessageId == message.MessageId);
            }
            foreach (var receiver in receivers)
            {
                receiver.Value(message, destination, null);
            }
        }
    }
}
