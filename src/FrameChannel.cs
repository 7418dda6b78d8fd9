/*
 * Routes one camera channel's video, sound and info data from the server to local subscriber
 * queues, and builds the query parameters that request that data. Realtime subscribers live in a
 * dictionary that also serves as the lock; a single archive subscriber is held on its own. Video
 * enters through SetVideoFrame and either goes straight to DistributeFrame or passes through a
 * per-stream FrameBuffer whose OnFrameBuffered callback calls DistributeFrame. Sound is queued,
 * and a background thread releases each sound frame only once it was received a fixed offset
 * before the last video frame. Query ids are replaced whenever the request must change, and
 * GetQueriedChannels turns the current subscribers into a list of requests.
 */
namespace CydaTra
{
    using CydaTra.ConfigObjects;
    using CydaTra.BrirarelManagerFiles;
    using CydaTra.Utils;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class FrameChannel
    {
        #region Private fields

        #region Subscribers fields

        /// <summary>
        /// Realtime subscribers keyed by caller id. The dictionary is also the lock object for
        /// subscriber changes, the realtime buffer and most realtime query id changes.
        /// </summary>
        private readonly Dictionary<Guid, FrameSubscriber> _realTimeSubscribers = new Dictionary<Guid, FrameSubscriber>();
		private readonly FrameQueue<SoundFrameInfo> _rtSoundQueue = new FrameQueue<SoundFrameInfo>(1000);
		/// <summary>
		/// Archive sound is only queued while the archive subscriber has a sound queue (see
		/// SetSoundFrame).
		/// </summary>
		private readonly FrameQueue<SoundFrameInfo> _archiveSoundQueue = new FrameQueue<SoundFrameInfo>(1000);

		#endregion

        /// <summary>
        /// Created on the first realtime frame by AddFrameToBuffer. It is stopped and set to null
        /// when the last realtime subscriber detaches, so a later frame creates a new one.
        /// </summary>
        private FrameBuffer _rtFrameBuffer;
		/// <summary>
		/// Created on the first archive frame. It is cleared when a new archive subscriber attaches
		/// and dropped when the archive subscriber detaches.
		/// </summary>
		private FrameBuffer _archiveFrameBuffer;

        /// <summary>
        /// Buffer length in milliseconds passed to each FrameBuffer. It is fixed at 100 for PTZ
        /// channels.
        /// </summary>
        private readonly int _bufferSize;

        /// <summary>
        /// At most one archive subscriber exists; attaching another one replaces it.
        /// </summary>
        private ArchiveFrameSubscriber _archiveSubscriber;

        /// <summary>
        /// CheckResolution clears these flags after an oversize picture. Once a flag is false,
        /// FillRtQueryChannels stops requesting raw H.264 on that stream.
        /// </summary>
        private bool _mainStreamVideoSupported = true;
        private bool _altStreamVideoSupported = true;
        
        #region Query ids

        /// <summary>
        /// Replaced whenever the realtime request changes: first or fullscreen attach, resolution
        /// or fps change, fullscreen detach, unsupported video or sound in the query. The id sent
        /// next then differs from the previous one.
        /// </summary>
        private Guid _realTimeQueryId = Guid.NewGuid();

        private Guid _archiveQueryId = Guid.NewGuid();

        private Guid _infoQueryId = Guid.NewGuid();

        /// <summary>
        /// Id of the extra one-frame request that is added when H.264 is requested. Frames with
        /// this id do not clear _videoJustRequested, and in archive mode they move the subscriber's
        /// StartTime.
        /// </summary>
        private Guid _advancedQueryId = Guid.NewGuid();
        
        #endregion

        /// <summary>
        /// Set by GetQueriedChannels. While it is true, SetVideoFrame drops frames until an
        /// independent one arrives and checks the resolution of i-frames.
        /// </summary>
        private bool _videoJustRequested;

        #region Video<->Sound sync
        /// <summary>
        /// Received time of the last distributed realtime video frame. The sound thread releases
        /// realtime sound only when that sound was received earlier than this time plus a negative
        /// offset.
        /// </summary>
        private DateTime _lastVideoFrameTime;
        private DateTime _lastarchiveVideoFrameTime;
        /// <summary>
        /// Volatile because DistributeFrame writes these flags and the sound thread reads them.
        /// MJPEG shortens the sound lag from 0.6 s to 0.2 s.
        /// </summary>
        private volatile bool _receivingMjpegInRt;
        private volatile bool _receivingMjpegInArchive;
        #endregion

        #region Sound distibute thread fields

        /// <summary>
        /// Shared with the running sound thread; setting IsAlive to false ends its loop.
        /// </summary>
        private SoundThreadState _soundThreadState;
		/// <summary>
		/// Non-null while a sound thread counts as running. FullDetachFromQueue resets it to null
		/// so the next AttachSoundQueue starts a new thread.
		/// </summary>
		private System.Threading.Thread _soundDistributeThread;
        #endregion

        #endregion

        #region Public props

        public Guid ChannelId { get; private set; }

		public ChannelDescription Description { get; private set; }

        public Guid RealTimeQueryId { get { return _realTimeQueryId; } }
		public Guid ArchiveQueryId { get { return _archiveQueryId; } }
		public Guid InfoQueryId { get { return _infoQueryId; } }
        public Guid AdvancedQueryId { get { return _advancedQueryId; } }

        /// <summary>
        /// Raised when the first i-frame after a request is larger than 1920x1080.
        /// </summary>
        public event EventHandler VideoNotSupported;

        /// <summary>
        /// When true, video passes through the FrameBuffers; when false, SetVideoFrame hands each
        /// frame straight to DistributeFrame.
        /// </summary>
        public bool IsBufferingOn { get; set; }

        #endregion

        #region .ctor

        public FrameChannel(ChannelDescription description, int bufferSizeMs = BrirarelManager.DefaultBufferSizeMs)
		{
			ChannelId = description.Id;
            IsBufferingOn = true;
            Description = description;
            // Example: a PTZ channel created with bufferSizeMs 500 still buffers only 100 ms.
            _bufferSize = Description.IsPtzOn ? 100 : bufferSizeMs;
		}

        #endregion

        protected virtual void OnVideoNotSupported()
        {
            // The delegate is copied to a local so that a handler removed between the null check
            // and the call cannot cause a null reference.
            EventHandler handler = VideoNotSupported;
            if (handler != null) handler(this, EventArgs.Empty);
        }

		#region Public methods

		#region Attach/detach

        /// <summary>
        /// Registers a realtime video subscriber; Dictionary.Add throws if the id is already
        /// attached. Sound is added later through AttachSoundQueue.
        /// </summary>
        public void AttachVideoQueue(Guid id, FrameQueue<FrameInfo> queue, FrameQueue<string> infoQueue = null,
                                        int width = 0, int height = 0, bool isFullScreen = false, int fps = 0)
		{
		    var sub = new FrameSubscriber
		                  {
		                      VideoFrameQueue = queue,
		                      InfoQueue = infoQueue,
		                      DesiredHeight = height,
		                      DesiredWidth = width,
		                      IsFullScreen = isFullScreen,
		                      Fps = fps
		                  };

            lock (_realTimeSubscribers)
            {
                // The first subscriber and any fullscreen subscriber change what the merged
                // realtime request asks for, so each gets a new id. Other attachments keep the
                // current one.
                if (isFullScreen || _realTimeSubscribers.Count < 1)
                {
                    _realTimeQueryId = Guid.NewGuid();
                }

                _realTimeSubscribers.Add(id,sub);
            }
		}

        /// <summary>
        /// Replaces the archive subscriber with new playback settings. The archive query id is not
        /// changed here; FillArchiveQueryChannels replaces it when it builds the request.
        /// </summary>
        public void AttachVideoArchiveQueue(Guid id, FrameQueue<FrameInfo> queue, 
                                            DateTime startTime, double speed = 1.0, bool isForward = true, bool oneFrameOnly = false, 
                                            int width = 0, int height = 0, bool isFullScreen = false, int fps = 0)
        {
            _archiveSubscriber = new ArchiveFrameSubscriber
                                     {
                                         VideoFrameQueue = queue,
                                         DesiredHeight = height,
                                         DesiredWidth = width,
                                         IsFullScreen = isFullScreen,
                                         Fps = fps,
                                         IsForward = isForward,
                                         Speed = speed,
                                         StartTime = startTime,
                                         OneFrameOnly = oneFrameOnly
                                     };
            // Drops frames buffered for the previous playback position so the new subscriber does
            // not receive them.
            if (_archiveFrameBuffer != null)
            {
                _archiveFrameBuffer.Clear();
            }
        }

        /// <summary>
        /// Starts the sound thread on first use. The queue then goes to the realtime subscriber
        /// with this id, otherwise to the archive subscriber if one exists, otherwise nowhere.
        /// </summary>
        public void AttachSoundQueue(Guid id, FrameQueue<SoundFrameInfo> queue)
        {
            if (_soundDistributeThread == null)
            {
                _soundThreadState = new SoundThreadState { IsAlive = true };
                _soundDistributeThread = new System.Threading.Thread(DistributeSoundWorkFunc) { IsBackground = true };
                _soundDistributeThread.Start(_soundThreadState);
            }

            lock (_realTimeSubscribers)
            {
                if (_realTimeSubscribers.ContainsKey(id))
                {
                    _realTimeSubscribers[id].SoundFrameQueue = queue;
                    // A realtime match returns early, so the archive subscriber keeps its own
                    // sound queue.
                    return;
                }
            }

            if (_archiveSubscriber != null)
                _archiveSubscriber.SoundFrameQueue = queue;    
        }
        public void UpdateVideoResolution(Guid id, int width = 0, int height = 0)
        {
            lock (_realTimeSubscribers)
            {
                FrameSubscriber sub;
                // Unknown ids are ignored. Known ids get the new size and a new realtime id, so
                // the next request carries the new maximum resolution.
                if (!_realTimeSubscribers.TryGetValue(id, out sub))
                    return;
                sub.DesiredHeight = height;
                sub.DesiredWidth = width;
                _realTimeQueryId = Guid.NewGuid();
            }
        }

        /// <summary>
        /// Any id that is not a realtime subscriber is treated as the archive one, so detaching an
        /// unknown id also ends archive playback.
        /// </summary>
        public void FullDetachFromQueue(Guid id)
        {
			lock (_realTimeSubscribers)
            {
                if (_realTimeSubscribers.ContainsKey(id))
                {
                    // Only a fullscreen subscriber leaving changes the id, because the request's
                    // fullscreen flag depends on such subscribers.
                    if (_realTimeSubscribers[id].IsFullScreen)
                        _realTimeQueryId = Guid.NewGuid();

                    _realTimeSubscribers.Remove(id);

                    // When the last realtime subscriber is gone, pending realtime sound is dropped
                    // and the buffer is stopped.
                    if (_realTimeSubscribers.Count == 0 && _rtFrameBuffer != null)
                    {
                        _rtSoundQueue.Clear();
                        _rtFrameBuffer.Stop();
                        _rtFrameBuffer = null;
                    }
                }
                else
                {
                    _archiveSubscriber = null;

                    if (_archiveFrameBuffer != null)
                    {
                        _archiveSoundQueue.Clear();
                        _archiveFrameBuffer.Stop();
                        _archiveFrameBuffer = null;   
                    }
                }
                // When nothing is attached and no realtime buffer remains, the sound loop is told
                // to end. The field is cleared so AttachSoundQueue can start a new thread.
                if (_realTimeSubscribers.Count == 0 && _rtFrameBuffer == null && _archiveSubscriber == null)
                {
                    _soundDistributeThread = null;
                    if (_soundThreadState != null)
                        _soundThreadState.IsAlive = false;
                }
            }
        }

        /// <summary>
        /// Removes sound from one realtime subscriber. When no realtime subscriber still has a
        /// sound queue, queued realtime sound is dropped; with no subscribers at all, All is true
        /// and the queue is cleared too.
        /// </summary>
        public void DetachSoundQueue(Guid id)
        {
			lock (_realTimeSubscribers)
            {
                FrameSubscriber sub;
                if (_realTimeSubscribers.TryGetValue(id, out sub))
                    sub.SoundFrameQueue = null;

                if (_realTimeSubscribers.All(s => s.Value.SoundFrameQueue == null))
                {
                    _rtSoundQueue.Clear();
                }

            }

        }

        #endregion

        #region Set frames

        /// <summary>
        /// Entry point for every realtime and archive video frame from the server.
        /// </summary>
        public void SetVideoFrame(FrameInfo videoFrame)
        {
            // After a new request, frames are dropped until the first independent frame arrives.
            if (_videoJustRequested && !videoFrame.IsIndependantFrame())
                return;

            // An i-frame over 1920x1080 replaces both query ids, disables H.264 for the channel,
            // raises VideoNotSupported and is dropped. _videoJustRequested stays true, so the
            // following frames are checked again.
            if (_videoJustRequested && videoFrame.ContentType.ToLower().Contains("i-frame") && !CheckResolution(videoFrame))
            {

                _realTimeQueryId = Guid.NewGuid();
                _archiveQueryId = Guid.NewGuid();
                Description.DisableH264 = true;


                OnVideoNotSupported();
                return;
            }

            // Only a frame from a query other than the advanced one ends the check, so the
            // advanced single frame cannot end it too early.
            if (_videoJustRequested && videoFrame.QueryId != _advancedQueryId)
                _videoJustRequested = false;

            if (IsBufferingOn)
                AddFrameToBuffer(videoFrame);
            else
                DistributeFrame(videoFrame);

        }

        /// <summary>
        /// Reads width and height from the frame with H264SpsHelper. More than 2,073,600 pixels
        /// counts as unsupported. The first failure marks the main stream unsupported and the
        /// second marks the alternative one, e.g. a 4K main stream sends the next request to the
        /// alternative stream.
        /// </summary>
        private bool CheckResolution(FrameInfo frame)
        {
            var streamspec = H264SpsHelper.Read(frame.Frame);
            if (streamspec.Width * streamspec.Height > 1920 * 1080)
            {
                if (_mainStreamVideoSupported)
                    _mainStreamVideoSupported = false;
                else if (_altStreamVideoSupported)
                    _altStreamVideoSupported = false;
                return false;
            }

            return true;

        }

        private void AddFrameToBuffer(FrameInfo videoFrame)
        {
            if (videoFrame.IsArchive)
            {
                // The archive buffer is started as soon as it is created. This method is only
                // reached when IsBufferingOn is true.
                if (_archiveFrameBuffer == null)
                {
                    _archiveFrameBuffer = new FrameBuffer(_bufferSize);
                    _archiveFrameBuffer.OnFrameBuffered += DistributeFrame;
                    if (IsBufferingOn)
                        _archiveFrameBuffer.Start(Description.Name);
                }

                _archiveFrameBuffer.Add(videoFrame);
            }
            else
            {
                lock (_realTimeSubscribers)
                {
                    if (_rtFrameBuffer == null)
                    {
                        _rtFrameBuffer = new FrameBuffer(_bufferSize);
                        _rtFrameBuffer.OnFrameBuffered += DistributeFrame;
                    }

                    // The realtime buffer is started only while someone is attached, and Start is
                    // called again for each realtime frame.
                    if (_realTimeSubscribers.Count > 0 && IsBufferingOn)
                        _rtFrameBuffer.Start(Description.Name);

                    _rtFrameBuffer.Add(videoFrame);
                }
            }
        }

        /// <summary>
        /// Called directly or through a FrameBuffer's OnFrameBuffered callback. Realtime frames go
        /// to every realtime subscriber, and archive frames go to the archive subscriber; with no
        /// archive subscriber they are dropped. The received time and MJPEG flag are recorded for
        /// the sound thread.
        /// </summary>
        private void DistributeFrame(FrameInfo videoFrame)
        {
            // The field is read once into a local so that a concurrent detach setting it to null
            // does not affect this call halfway through.
            var archiveSubscriber = _archiveSubscriber;
            if (!videoFrame.IsArchive)
            {
                _lastVideoFrameTime = videoFrame.Received;
                _receivingMjpegInRt = videoFrame.IsMjpegFrame();

                lock (_realTimeSubscribers)
                {
                    foreach (var frameSubscriber in _realTimeSubscribers)
                        frameSubscriber.Value.VideoFrameQueue.Enqueue(videoFrame);
                }
            }
            else if (archiveSubscriber != null)
            {
                _lastarchiveVideoFrameTime = videoFrame.Received;
                _receivingMjpegInArchive = videoFrame.IsMjpegFrame();
                archiveSubscriber.VideoFrameQueue.Enqueue(videoFrame);
                // A frame from the advanced one-frame query moves the archive start time to that
                // frame, so the next archive request starts from there.
                if (videoFrame.QueryId == _advancedQueryId)
                    archiveSubscriber.StartTime = videoFrame.TimeStamp;
            }
        }

        /// <summary>
        /// Runs until the state's IsAlive becomes false, and each pass releases at most one
        /// realtime and one archive sound frame. Example: last video received at 12:00:10.000,
        /// non-MJPEG, so sound received before 12:00:09.400 is due. Exceptions are logged and the
        /// loop goes on.
        /// </summary>
        private void DistributeSoundWorkFunc(object state)
        {
            var soundThreadState = (SoundThreadState)state;
            var soundVideoDiffInRealtime = -0.6; // seconds
            var soundVideoDiffInArchive = -0.6; // seconds

            while (soundThreadState.IsAlive)
            {
                try
                {
                    soundVideoDiffInRealtime = _receivingMjpegInRt ? -0.2 : -0.6;
                    DistributeRealtimeSound(soundVideoDiffInRealtime);

                    SoundFrameInfo frame;
                    soundVideoDiffInArchive = _receivingMjpegInArchive ? -0.2 : -0.6;
                    // Only a frame whose Received time passes the predicate is taken; if none is
                    // due, the pass ends.
                    if (!_archiveSoundQueue.TryDequeue(f => f.Received < _lastarchiveVideoFrameTime.AddSeconds(soundVideoDiffInArchive), out frame))
                        continue;

                    // If the archive subscriber no longer wants sound, the dequeued frame is
                    // discarded.
                    if (_archiveSubscriber.SoundFrameQueue == null) continue;
                    _archiveSubscriber.SoundFrameQueue.Enqueue(frame);
                }
                catch (Exception ex)
                {
                    SLogger.LogException(ex);
                }
            }
        }

		/// <summary>
		/// The same sound frame instance is enqueued to every realtime subscriber that has a sound
		/// queue.
		/// </summary>
		private void DistributeRealtimeSound(double soundVideoDiff)
		{
		    SoundFrameInfo frame;
		    if (!_rtSoundQueue.TryDequeue(f => f.Received < _lastVideoFrameTime.AddSeconds(soundVideoDiff), out frame))
		        return;

		    lock (_realTimeSubscribers)
		    {
		        foreach (var frameSubscriber in _realTimeSubscribers)
		        {
		            if (frameSubscriber.Value.SoundFrameQueue != null)
		                frameSubscriber.Value.SoundFrameQueue.Enqueue(frame);
		        }
		    }
		}

		/// <summary>
		/// Realtime sound is always queued. Archive sound is queued only while an archive
		/// subscriber wants sound and is discarded otherwise.
		/// </summary>
		public void SetSoundFrame(SoundFrameInfo soundFrame)
		{
			if (!soundFrame.IsArchive)
				_rtSoundQueue.Enqueue(soundFrame);
			else
			{
				var archiveSubscriber = _archiveSubscriber;
				if (archiveSubscriber != null && archiveSubscriber.SoundFrameQueue != null)
					_archiveSoundQueue.Enqueue(soundFrame);
			}
		}

        /// <summary>
        /// Info XML reaches only realtime subscribers that supplied an info queue.
        /// </summary>
        public void SetInfoMessage(string xmlInfo)
        {
            lock (_realTimeSubscribers)
            {
                foreach (var subscriber in _realTimeSubscribers)
                    if (subscriber.Value.InfoQueue != null)
                        subscriber.Value.InfoQueue.Enqueue(xmlInfo);
            }
        }
        #endregion

		#region Request frames

        /// <summary>
        /// Builds the requests in this order: realtime (plus advanced if H.264 is requested), info
        /// when realtime subscribers exist, then archive (plus advanced). Each call replaces the
        /// info, archive and advanced ids and sets _videoJustRequested so SetVideoFrame waits for
        /// an independent frame.
        /// </summary>
        public List<DataQueryChannelParams> GetQueriedChannels()
        {
            _videoJustRequested = true;
            var queriedChannels = new List<DataQueryChannelParams>();

            FillRtQueryChannels(queriedChannels);

            if (_realTimeSubscribers.Count > 0)
            {
                _infoQueryId = Guid.NewGuid();
                var infoQueryParams = new DataQueryChannelParams
                                          {
                                              ChannelId = ChannelId,
                                              QueryId = InfoQueryId,
                                              isinfochannel = "true"
                                          };
                queriedChannels.Add(infoQueryParams);
            }
            FillArchiveQueryChannels(queriedChannels);
            return queriedChannels;
        }

        /// <summary>
        /// Merges all realtime subscribers into one request: the largest desired width and height,
        /// fullscreen if any subscriber is fullscreen, and sound if any subscriber has a sound
        /// queue. Example: subscribers of 640x480 and 1280x720 give resolutionx 1280 and
        /// resolutiony 720.
        /// </summary>
        private void FillRtQueryChannels(List<DataQueryChannelParams> queriedChannels)
        {
            if (_realTimeSubscribers.Count == 0)
                return;

            var queryParams = new DataQueryChannelParams
                                  {
                                      ChannelId = ChannelId,
                                      QueryId = _realTimeQueryId,
                                      IsArchive = false
                                  };

            int maxHeight = 0;
            int maxWidth = 0;

            bool isFullscreen = false;           

            lock (_realTimeSubscribers)
            {
                foreach (var sub in _realTimeSubscribers)
                {
                    FrameSubscriber frameSubscriber = sub.Value;

                    if (frameSubscriber.IsFullScreen)
                    {
                        queryParams.fullscreen = "on";
                        isFullscreen = true;
                    }

                    if (frameSubscriber.DesiredHeight > maxHeight)
                        maxHeight = frameSubscriber.DesiredHeight;
                    if (frameSubscriber.DesiredWidth > maxWidth)
                        maxWidth = frameSubscriber.DesiredWidth;

                    // Each subscriber overwrites fps, so the value comes from whichever subscriber
                    // is enumerated last.
                    queryParams.fps = frameSubscriber.Fps.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    if (frameSubscriber.SoundFrameQueue != null)
                    {
                        queryParams.sound = "on";
                        queryParams.soundformat = "g711u";
                        // change rt query id if sound enabled (this forces server send sound immediately)
                        _realTimeQueryId = Guid.NewGuid();
                        queryParams.QueryId = _realTimeQueryId;
                    }
                }
            }

            queryParams.resolutionx = maxWidth.ToString(System.Globalization.CultureInfo.InvariantCulture);
            queryParams.resolutiony = maxHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Stream choice, in order: DisableH264 gives alternative without raw H.264. Next comes
            // main with raw H.264 if it is requested, supported, H.264 and fullscreen. Then any
            // configured alternative stream, raw only if it is H.264 and still supported. Last
            // comes main H.264 without fullscreen. Otherwise streamtype stays unset.
            var rawh264 = false;

            if (Description.DisableH264)
                queryParams.streamtype = "alternative";
            else if (Description.RequestH264() && _mainStreamVideoSupported && Description.MainStreamFormat == VideoStreamFormats.H264 && isFullscreen)
            {
                queryParams.streamtype = "main";
                rawh264 = true;
            }
            else if (Description.AlternativeStreamFormat != VideoStreamFormats.NotSelected)
            {
                queryParams.streamtype = "alternative";
                rawh264 = _altStreamVideoSupported && Description.AlternativeStreamFormat == VideoStreamFormats.H264;
            }
            else if (Description.RequestH264() && _mainStreamVideoSupported && Description.MainStreamFormat == VideoStreamFormats.H264)
            {
                queryParams.streamtype = "main";
                rawh264 = true;
            }


            // bool.ToString gives "True" or "False", which is lowercased for the request.
            queryParams.rawh264 = rawh264.ToString().ToLower();

            queriedChannels.Add(queryParams);

            if (Description.RequestH264())
            {
                AddAdvancedFrameRequest(queriedChannels);
            }
        }

        /// <summary>
        /// Adds a four-fps, one-frame, non-raw request under a new advanced id. With startTime it
        /// is an archive request from that time; without it, a realtime request with an empty
        /// starttime.
        /// </summary>
        private void AddAdvancedFrameRequest(List<DataQueryChannelParams> queriedChannels, DateTime? startTime = null, int width = 0, int height = 0)
        {
            _advancedQueryId = Guid.NewGuid();
            
            var advancedQueryParams = new DataQueryChannelParams
                                          {
                                              ChannelId = ChannelId,
                                              IsArchive = startTime.HasValue,
                                              isforward = "true",
                                              fps = "4",
                                              QueryId = _advancedQueryId,
                                              starttime = startTime.HasValue?startTime.Value.ToString("dd.MM.yyyy H:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture):"",
                                              speed = "1",
                                              oneframeonly = "true",
                                              fullscreen = "off",
                                              rawh264 = "false",
                                              resolutionx = width.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                              resolutiony = height.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                          };
            queriedChannels.Add(advancedQueryParams);
        }

        /// <summary>
        /// Nothing is added without an archive subscriber. rawh264 is true only for forward
        /// playback at speed 1.0 with H.264 requested; e.g. speed 2.0 gives "false".
        /// </summary>
        private void FillArchiveQueryChannels(List<DataQueryChannelParams> queriedChannels)
        {
            if (_archiveSubscriber == null)
                return;

            _archiveQueryId = Guid.NewGuid();
            
            var archiveQueryParams = new DataQueryChannelParams
                                         {
                                             ChannelId = ChannelId,
                                             QueryId = _archiveQueryId,
                                             isforward = _archiveSubscriber.IsForward.ToString(System.Globalization.CultureInfo.InvariantCulture).ToLower(),
                                             IsArchive = true,
                                             starttime = _archiveSubscriber.StartTime.ToString("dd.MM.yyyy H:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
                                             speed = _archiveSubscriber.Speed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                             oneframeonly = _archiveSubscriber.OneFrameOnly ? "true" : string.Empty,
                                             fullscreen = "on",
                                             rawh264 = (_archiveSubscriber.IsForward && Description.RequestH264() && _archiveSubscriber.Speed.IsEqual(1.0)).ToString().ToLower(),
                                             resolutionx = _archiveSubscriber.DesiredWidth.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                             resolutiony = _archiveSubscriber.DesiredHeight.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                             fps = _archiveSubscriber.Fps.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                         };

            if (_archiveSubscriber.SoundFrameQueue != null)
            {
                archiveQueryParams.sound = "on";
                archiveQueryParams.soundformat = "g711u";
                // the new archive query id above forces server send sound immediately; the rt query keeps its id
            }

            // With H.264 requested and only one frame wanted, the main archive request is left out
            // and the advanced one-frame request alone fetches the picture.
            if (!Description.RequestH264() || !_archiveSubscriber.OneFrameOnly) 
                queriedChannels.Add(archiveQueryParams);

            if(Description.RequestH264())
            {
                AddAdvancedFrameRequest(queriedChannels, _archiveSubscriber.StartTime, _archiveSubscriber.DesiredWidth, _archiveSubscriber.DesiredHeight);
            }

                
        }
        #endregion

        public void ChangeId()
        {
            _realTimeQueryId = Guid.NewGuid();
        }

    	/// <summary>
    	/// Replaces both query ids and sets the fps on all subscribers; the new rate is sent with
    	/// the next GetQueriedChannels.
    	/// </summary>
    	public void UpdateFps(int fps)
    	{
			_realTimeQueryId = Guid.NewGuid();
			_archiveQueryId = Guid.NewGuid();

    		lock (_realTimeSubscribers)
    		{
    			foreach (var kv in _realTimeSubscribers)
    			{
					kv.Value.Fps = fps;
    			}
    		}

			if (_archiveSubscriber != null)
				_archiveSubscriber.Fps = fps;
    	}

        /// <summary>
        /// True while any realtime subscriber or an archive subscriber is attached.
        /// </summary>
        public bool IsActive()
        {
            return this._realTimeSubscribers.Count > 0 || _archiveSubscriber!=null;
        }

    	public FrameBuffer GetBuffer(Guid id)
    	{
    		bool real;

			lock (_realTimeSubscribers)
			{
				real = _realTimeSubscribers.ContainsKey(id);
			}

			// Ids that are not realtime subscribers get the archive buffer. Either buffer may be
			// null if no frame has created it yet.
			return real ? _rtFrameBuffer : _archiveFrameBuffer;

    	}

        #endregion

        #region Nested types
        #region Nested class FrameSubscriber

        private class FrameSubscriber
        {
            public FrameQueue<FrameInfo> VideoFrameQueue { get; set; }
            public FrameQueue<SoundFrameInfo> SoundFrameQueue { get; set; }

            public FrameQueue<string> InfoQueue;

            public int DesiredWidth;
            public int DesiredHeight;
            public bool IsFullScreen;
            public int Fps;
            public bool OneFrameOnly;
        }

        private class ArchiveFrameSubscriber : FrameSubscriber
        {
            /// <summary>
            /// Default playback start is one minute before the subscriber is created, in UTC.
            /// </summary>
            public DateTime StartTime = DateTime.UtcNow.AddMinutes(-1);
            public double Speed = 1.0;
            public bool IsForward = true;
        }

        #endregion

        /// <summary>
        /// Each sound thread gets its own state, so an ended thread's flag stays false even after a
        /// new thread starts with a new state.
        /// </summary>
        private class SoundThreadState
        {
            /// <summary>
            /// Volatile so the sound thread sees the false written by FullDetachFromQueue.
            /// </summary>
            private volatile bool _isAlive = true;

            public bool IsAlive
            {
                get { return _isAlive; }
                set { _isAlive = value; }
            }
        }
        #endregion
    }
}
