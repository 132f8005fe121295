using System;
using System.Collections.Generic;
using System.IO;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using Xunit;

// The host stand-in is one process-wide instance, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The host's part in a test: site cameras, the messages the plug-ins send and the log lines
    /// they write.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private readonly List<object> _receivers = new List<object>();

        public List<KeyValuePair<FQID, Message>> Messages { get; } = new List<KeyValuePair<FQID, Message>>();

        public Host(params string[] messageIds)
        {
            Console.SetOut(_log);
            foreach (string id in messageIds)
            {
                _receivers.Add(EnvironmentManager.Instance.RegisterReceiver((message, destination, sender) =>
                {
                    Messages.Add(new KeyValuePair<FQID, Message>(destination, message));
                    return null;
                }, new MessageIdFilter(id)));
            }
        }

        public string Log => _log.ToString();

        public static FQID Camera(Guid kind = default(Guid))
        {
            var fqid = new FQID { ObjectId = Guid.NewGuid(), Kind = kind == Guid.Empty ? Kind.Camera : kind };
            Configuration.Instance.AddItem(new Item { FQID = fqid, Name = "Camera " + fqid.ObjectId });
            return fqid;
        }

        public void Dispose()
        {
            _receivers.ForEach(EnvironmentManager.Instance.UnRegisterReceiver);
            Console.SetOut(_console);
        }
    }
}
