// Stand-in for the host SDK's messages (namespace VideoOS.Platform.Messaging): plain data.
namespace VideoOS.Platform.Messaging
{
    public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

    public class MessageIdFilter
    {
        public MessageIdFilter(string messageId)
        {
            MessageId = messageId;
        }

        public string MessageId { get; }
    }

    public class Message
    {
        public Message(string messageId)
        {
            MessageId = messageId;
        }

        public Message(string messageId, object data)
        {
            MessageId = messageId;
            Data = data;
        }

        public string MessageId { get; }
        public object Data { get; set; }
    }

    public static class MessageId
    {
        public static class Control
        {
            public const string DriverCommand = "Control.DriverCommand";
            public const string DriverResponse = "Control.DriverResponse";
            public const string PTZAUXCommand = "Control.PTZAUXCommand";
        }

        public static class SmartClient
        {
            public const string ShownWorkSpaceChangedIndication = "SmartClient.ShownWorkSpaceChangedIndication";
            public const string ThemeChangedIndication = "SmartClient.ThemeChangedIndication";
        }
    }

    public class DriverCommandData
    {
        public string Command { get; set; }
        public string Parameter { get; set; }
        public object SyncObject { get; set; }
    }

    public class DriverResponseData
    {
        public string Response { get; set; }
        public bool Success { get; set; }
        public object SyncObject { get; set; }
    }

    public class PTZAUXCommandData
    {
        public int AuxNumber { get; set; }
        public bool On { get; set; }
    }

    public class PlaybackCommandData
    {
        public string Command { get; set; }
        public double Speed { get; set; }
    }
}
