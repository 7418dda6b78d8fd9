// Stand-in for Silverlight's System.Windows.Controls.MediaElement, the renderer's part only: it opens
// a MediaStreamSource, asks each stream for its next sample each time one is reported, and shows
// every reported sample to the caller through SampleReported, until Stop closes the media.
using System.Collections.Generic;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public class MediaElement
    {
        private MediaStreamSource _source;
        private volatile bool _stopped;

        public event EventHandler<MediaStreamSample> SampleReported;

        public void SetSource(MediaStreamSource mediaStreamSource)
        {
            _source = mediaStreamSource;
            _stopped = false;
            _source.Element = this;
            _source.Open();
        }

        public void Stop()
        {
            if (_source == null || _stopped) return;
            _stopped = true;
            _source.Close();
        }

        internal void OnMediaOpened(IEnumerable<MediaStreamDescription> streams)
        {
            foreach (var stream in streams)
                if (!_stopped) _source.RequestSample(stream.Type);
        }

        internal void OnSample(MediaStreamSample sample)
        {
            if (_stopped || sample.MediaStreamDescription == null) return;
            var handler = SampleReported;
            if (handler != null) handler(this, sample);
            _source.RequestSample(sample.MediaStreamDescription.Type);
        }
    }
}
