/*
 * A MediaStreamSource that plays queued H.264 frames as a single video stream with zero duration
 * and no seeking. OpenMediaAsync reports the stream description once SetResolution has signalled,
 * or after five seconds. Each GetSampleAsync call starts a worker that blocks until SetFrame has
 * queued a frame, then reports it with a time from TimestampCalculator. Times of frames handed out
 * are kept so DequeueTimeStamp can report one. Stop or CloseMedia makes waiting workers give up
 * within ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Threading;
using System.Globalization;
using System.ComponentModel;
using System.IO;
using CydaTra.BrirarelManagerFiles;
using CydaTra.Utils;

namespace CydaTra
{
    public class H264MediaStreamSource : MediaStreamSource
    {
        private readonly ManualResetEvent _resolutionSet = new ManualResetEvent(false);
        private MediaStreamDescription _videoDesc;
        private int _width;
        private int _height;
        /// <summary>
        /// One empty attribute dictionary is shared by every sample.
        /// </summary>
        static readonly Dictionary<MediaSampleAttributeKeys, String> EmptySampleDict = new Dictionary<MediaSampleAttributeKeys, string>();
        private readonly VideoSoundQueue _frameQueue = new VideoSoundQueue();
        public EventHandler OnWaitTimeout;
        public EventHandler OnFrameSent;
        public EventHandler OnFrameRequested;

        private volatile bool _stopped;
        private volatile bool _videoStarted;
        private readonly TimestampCalculator _timestampCalculator;
        /// <summary>
        /// Before SetVideoStarted, every frame's time is added here. Afterwards each frame removes
        /// one entry and adds one, so the length stays fixed.
        /// </summary>
        private readonly Queue<DateTime> _timeStampQueue = new Queue<DateTime>(); 

        public H264MediaStreamSource(bool useSimpleTimestamps)
        {
            _stopped = false;
            AudioBufferLength = 15;
            _timestampCalculator = TimestampCalculator.Create(useSimpleTimestamps);
        }

        public void SetVideoStarted(){
            _videoStarted = true;
        }

        public void SetResolution(int width, int height)
        {
            _width = width;
            _height = height;
            _resolutionSet.Set();
        }

        /// <summary>
        /// WaitOne(0) only polls the event and never blocks.
        /// </summary>
        public bool IsResolutionSet()
        {
            return _resolutionSet.WaitOne(0);
        }

        /// <summary>
        /// ReportOpenMedia can wait up to five seconds, so it runs on its own background thread
        /// rather than the thread that called this method.
        /// </summary>
        protected override void OpenMediaAsync()
        {
            try {
                new Thread(p =>
                                {
                                    ReportOpenMedia();
                                }) { IsBackground = true }.Start();
            }
            catch (Exception e) {
                SLogger.LogException(e);
            }
        }

        /// <summary>
        /// If five seconds pass without SetResolution, the description is built with width and
        /// height 0. Duration 0 and CanSeek false describe a live source.
        /// </summary>
        private void ReportOpenMedia()
        {
            // Wait till resolution is known
            _resolutionSet.WaitOne(5000);

            var mediaStreamAttributes = new Dictionary<MediaSourceAttributesKeys, string>();
            var mediaStreamDescriptions = new List<MediaStreamDescription>();

            PrepareVideo();
            mediaStreamDescriptions.Add(_videoDesc);

            mediaStreamAttributes[MediaSourceAttributesKeys.Duration] = TimeSpan.FromSeconds(0).Ticks.ToString(CultureInfo.InvariantCulture);
            mediaStreamAttributes[MediaSourceAttributesKeys.CanSeek] = false.ToString();

            ReportOpenMediaCompleted(mediaStreamAttributes, mediaStreamDescriptions);
        }

        private void PrepareVideo()
        {
            Dictionary<MediaStreamAttributeKeys, string> streamAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
            streamAttributes[MediaStreamAttributeKeys.VideoFourCC] = "H264";
            streamAttributes[MediaStreamAttributeKeys.Width] = _width.ToString(CultureInfo.InvariantCulture); 
            streamAttributes[MediaStreamAttributeKeys.Height] = _height.ToString(CultureInfo.InvariantCulture);
            _videoDesc = new MediaStreamDescription(MediaStreamType.Video, streamAttributes);
        }

        public void SetFrame(FrameInfo frame)
        {
            _frameQueue.Enqueue(frame);
        }

        /// <summary>
        /// Only video requests are answered; any other stream type gets no sample. GetVideoSample
        /// blocks, so each request gets its own BackgroundWorker.
        /// </summary>
        protected override void GetSampleAsync(MediaStreamType mediaStreamType)
        {
           if (mediaStreamType != MediaStreamType.Video)
               return;
            try {
                if (OnFrameRequested != null)
                    OnFrameRequested(this, new EventArgs());
                BackgroundWorker worker = new BackgroundWorker();
                
                worker.DoWork += (o, a) => GetVideoSample();

                worker.RunWorkerAsync();
            }
            catch (Exception e) {
                SLogger.LogException(e);
            }
        }
        /// <summary>
        /// Waits in ten-second slices and checks _stopped between them, so a stopped source returns
        /// without reporting a sample. The lock on _frameQueue also guards _timeStampQueue, which
        /// DequeueTimeStamp reads.
        /// </summary>
        private void GetVideoSample()
        {
            try {
                while (!_frameQueue.GetWaitHandle().WaitOne(10000)) {
                    if (_stopped)
                            return;
                }
                MemoryStream output = new MemoryStream();
                byte[] frame;
                FrameInfo frameInfo;

                lock (_frameQueue) {
                    frameInfo = _frameQueue.Dequeue();
                    frame = frameInfo.Frame;
                    if (_videoStarted && _timeStampQueue.Count > 0) {
                        _timeStampQueue.Dequeue();
                    }
                    _timeStampQueue.Enqueue(frameInfo.TimeStamp);
                }
                output.Write(frame, 0, frame.Length);

                // The calculator turns the frame time into the sample time MediaStreamSample
                // expects, in 100-nanosecond units. The sample spans the whole MemoryStream from
                // offset 0.
                long timeScale = _timestampCalculator.CalcTimestamp(frameInfo.TimeStamp); 
                MediaStreamSample msSamp = new MediaStreamSample(_videoDesc, output, 0, output.Length, timeScale, EmptySampleDict);
                if (OnFrameSent != null)
                    OnFrameSent(this, new EventArgs());

                ReportGetSampleCompleted(msSamp);
            }
            catch (Exception e) {
                SLogger.LogException(e);
            }
        }

        /// <summary>
        /// Returns the oldest kept time without removing it, or null when none has been kept.
        /// </summary>
        public DateTime? DequeueTimeStamp()
        {
            lock (_frameQueue) {
                if (_timeStampQueue.Count > 0) {
                    return _timeStampQueue.Peek();
                }
            }
            return null;
        }
        
        protected override void CloseMedia()
        {
            _stopped = true;
        }

        public void Stop()
        {
            _stopped = true;
        }

        protected override void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind)
        {}

        protected override void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription)
        {
        }

        /// <summary>
        /// Reports completion at the requested time without touching the frame queue.
        /// </summary>
        protected override void SeekAsync(long seekToTime)
        {
            ReportSeekCompleted(seekToTime);
        }
    }
}
