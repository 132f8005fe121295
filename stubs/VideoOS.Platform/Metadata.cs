// Stand-in for the host SDK's metadata feeds (namespaces VideoOS.Platform.Live, .Data and
// .Metadata): only the members the plug-ins call. No recording server stands behind them: a
// live source raises nothing and a playback source has no recordings.
using System;

namespace VideoOS.Platform.Metadata
{
    public class MetadataStream
    {
    }

    public class MetadataContent
    {
        private readonly string _metadataXml;

        public MetadataContent(string metadataXml)
        {
            _metadataXml = metadataXml;
        }

        public string GetMetadataString()
        {
            return _metadataXml;
        }

        /// <summary>
        /// Returns a new empty stream without reading the XML. The SDK's MetadataContent fills the
        /// stream from the metadata it holds.
        /// </summary>
        public MetadataStream GetMetadataStream()
        {
            return new MetadataStream();
        }
    }
}

namespace VideoOS.Platform.Live
{
    using VideoOS.Platform.Metadata;

    [Flags]
    public enum LiveStatusFlags
    {
        DeviceConnectionStatus = 1,
        RequestedFrameRate = 2,
        DeviceFPS = 4,
        ViewFPS = 8,
        LiveContent = 16,
        IsRunning = 32,
        PlaybackVideoTime = 64,
        Sequence = 128,
    }

    public class LiveStatusEventArgs : EventArgs
    {
        public LiveStatusFlags ChangedStatusFlags { get; set; }
    }

    public class MetadataLiveContent
    {
        public MetadataContent Content { get; set; }
    }

    public delegate void MetadataLiveContentHandler(MetadataLiveSource sender, MetadataLiveContent e);

    public class MetadataLiveSource
    {
        public MetadataLiveSource(Item item)
        {
        }

        public bool LiveModeStart { get; set; }

        public event MetadataLiveContentHandler LiveContentEvent;
        public event EventHandler<LiveStatusEventArgs> LiveStatusEvent;

        public void Init()
        {
        }

        public void Close()
        {
            LiveModeStart = false;
        }
    }
}

namespace VideoOS.Platform.Data
{
    using VideoOS.Platform.Metadata;

    public class MetadataPlaybackData
    {
        public DateTime DateTime { get; set; }
        public MetadataContent Content { get; set; }
    }

    public class MetadataPlaybackSource
    {
        public MetadataPlaybackSource(Item item)
        {
        }

        public void Init()
        {
        }

        public MetadataPlaybackData Get(DateTime time)
        {
            return null;
        }

        public void Close()
        {
        }
    }
}
