// Stand-in for Silverlight's System.Windows.Media stream-source types: MediaStreamSource with the
// protected members the library's sources override and call, and the descriptions, samples and
// attribute keys they exchange with the MediaElement.
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Media
{
    public enum MediaStreamType
    {
        Audio,
        Video
    }

    public enum MediaStreamAttributeKeys
    {
        CodecPrivateData,
        VideoFourCC,
        Width,
        Height
    }

    public enum MediaSourceAttributesKeys
    {
        CanSeek,
        Duration
    }

    public enum MediaSampleAttributeKeys
    {
    }

    public enum MediaStreamSourceDiagnosticKind
    {
    }

    public class MediaStreamDescription
    {
        public MediaStreamDescription(MediaStreamType type, IDictionary<MediaStreamAttributeKeys, string> mediaStreamAttributes)
        {
            Type = type;
            MediaAttributes = mediaStreamAttributes;
        }

        public MediaStreamType Type { get; private set; }
        public IDictionary<MediaStreamAttributeKeys, string> MediaAttributes { get; private set; }
    }

    public class MediaStreamSample
    {
        public MediaStreamSample(MediaStreamDescription mediaStreamDescription, Stream stream, long offset, long count,
                                 long timestamp, IDictionary<MediaSampleAttributeKeys, string> attributes)
        {
            MediaStreamDescription = mediaStreamDescription;
            Stream = stream;
            Offset = offset;
            Count = count;
            Timestamp = timestamp;
            Attributes = attributes;
        }

        public MediaStreamDescription MediaStreamDescription { get; private set; }
        public Stream Stream { get; private set; }
        public long Offset { get; private set; }
        public long Count { get; private set; }
        public long Timestamp { get; private set; }
        public IDictionary<MediaSampleAttributeKeys, string> Attributes { get; private set; }
    }

    public abstract class MediaStreamSource
    {
        internal Controls.MediaElement Element;

        protected int AudioBufferLength { get; set; }

        protected abstract void OpenMediaAsync();
        protected abstract void GetSampleAsync(MediaStreamType mediaStreamType);
        protected abstract void SeekAsync(long seekToTime);
        protected abstract void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription);
        protected abstract void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind);
        protected abstract void CloseMedia();

        internal void Open() { OpenMediaAsync(); }
        internal void RequestSample(MediaStreamType type) { GetSampleAsync(type); }
        internal void Close() { CloseMedia(); }

        /// <summary>
        /// Unlike Silverlight, whose MediaElement reads Duration and CanSeek from these attributes,
        /// this stub ignores them and passes on only the stream descriptions.
        /// </summary>
        protected void ReportOpenMediaCompleted(IDictionary<MediaSourceAttributesKeys, string> mediaStreamAttributes,
                                                IEnumerable<MediaStreamDescription> availableMediaStreams)
        {
            if (Element != null) Element.OnMediaOpened(availableMediaStreams);
        }

        protected void ReportGetSampleCompleted(MediaStreamSample mediaStreamSample)
        {
            if (Element != null) Element.OnSample(mediaStreamSample);
        }

        /// <summary>
        /// Empty here, whereas Silverlight completes the pending seek on this call.
        /// </summary>
        protected void ReportSeekCompleted(long timeSeekedTo)
        {
        }
    }
}
