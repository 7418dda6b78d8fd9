/*
 * Reads an endless HTTP response made of headed parts, splits it with MainParser, and raises
 * FrameReady or InfoReady for each part depending on its content type. Start runs a
 * BackgroundWorker that opens the request and waits up to ten seconds for the asynchronous
 * response. It then reads parts on that same worker thread. A background checker thread wakes
 * every second and restarts the connection when the _lastTickCount heartbeat is older than
 * WaitResponseTimeOut. Two StreamActiveStatus flags are shared across these threads: _streamStatus
 * for the current connection and _frameReceiverActive for the receiver as a whole, which only Stop
 * clears.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;
using System.Windows;
using CydaTra.Utils;

namespace CydaTra
{
    public class FrameReceiver
    {
        public Uri Source { get; set; }
        /// <summary>
        /// SessionId gets a new value on every Start and is appended to the request URI, so each
        /// connection attempt carries a distinct session.
        /// </summary>
        public Guid SessionId = Guid.Empty, ServerId = Guid.Empty;
        public event FrameReadyEventHandler FrameReady;
        public event GetInfoEventHandler InfoReady;

        /// <summary>
        /// This is the same instance the checker thread polls. It is also read by the reconnect
        /// thread, which restarts only while it is true.
        /// </summary>
        readonly StreamActiveStatus _frameReceiverActive = new StreamActiveStatus(){StreamActive = false};
        /// <summary>
        /// This is replaced by a fresh instance on each Start. Start returns early while it is
        /// active. CloseConnection and a response timeout clear it, which lets the next Start go
        /// ahead.
        /// </summary>
        StreamActiveStatus _streamStatus = new StreamActiveStatus();
        HttpWebRequest _webRequest;
        HttpWebResponse _response;
        readonly IUtils _utils;
        /// <summary>
        /// OnGetResponse signals this only after a non-null response has been stored. It is reset
        /// before each request.
        /// </summary>
        readonly ManualResetEvent _gotResponse = new ManualResetEvent(false);
        const int WaitResponseTimeOut = 10000;//из-за этого значения долго закрывается клиент!!!
        BackgroundWorker _receiveWorker;
        /// <summary>
        /// Heartbeat in milliseconds. It is refreshed at each connection step and before every part
        /// read; the checker compares Environment.TickCount against it.
        /// </summary>
        private int _lastTickCount = Environment.TickCount;

        public event EventHandler Started;
        private Thread _checkerThread;
        /// <summary>
        /// Guards StartCheckerThread so the constructor, Start and the checker's own restarts
        /// cannot launch two checker threads.
        /// </summary>
        readonly object _lockObject = new object();

        /// <summary>
        /// The checker starts here, before Source is set. Because _lastTickCount was taken at
        /// construction, the checker calls Start on its own about ten seconds later if nothing has
        /// refreshed the heartbeat.
        /// </summary>
        public FrameReceiver()
        {
            try
            {
                StartCheckerThread();
                _utils = PlatformDependentCreator.Instance.GetUtils();
            }
            catch(Exception e) {
                SLogger.LogException(e);
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// The flag test and set happen under the lock, so repeated calls are no-ops while a
        /// checker is running. After Stop clears the flag, the old checker leaves its loop within
        /// about a second and the next call starts a new one.
        /// </summary>
        private void StartCheckerThread() {
            lock (_lockObject) {
                if (_frameReceiverActive.StreamActive)
                    return;
                _frameReceiverActive.StreamActive = true;
                _checkerThread = new Thread(CheckerThreadWork) { Name = "CheckerThread",  IsBackground = true};
                _checkerThread.Start(_frameReceiverActive);
            }
        }

        /// <summary>
        /// Example: if the heartbeat was last set at T, the checks at T+1000 through T+10000 do
        /// nothing and the check near T+11000 sees more than 10000 ms. It cancels the worker and
        /// polls every 100 ms until the worker is no longer busy. The read loop only sees
        /// cancellation between parts, so that wait lasts until the current read returns. Start
        /// then does nothing if the connection flag is still set.
        /// </summary>
        private void CheckerThreadWork(object sender) {
            try {
                StreamActiveStatus streamStatus = sender as StreamActiveStatus;
                while (streamStatus != null && streamStatus.StreamActive) {
                    Thread.Sleep(1000);
                    if (Environment.TickCount - _lastTickCount > WaitResponseTimeOut) {
                        if (_receiveWorker != null) {
                            _receiveWorker.CancelAsync();
                            while (_receiveWorker != null && _receiveWorker.IsBusy)
                                Thread.Sleep(100);
                        }
                        if (streamStatus.StreamActive)
                            Start();
                    }
                }
            }
            catch (Exception e) {
                SLogger.LogException(e);
            }
        }

        /// <summary>
        /// Exceptions are logged rather than thrown, so callers and the checker never see a failed
        /// start.
        /// </summary>
        public void Start()
        {
            try
            {
                if (_streamStatus != null && _streamStatus.StreamActive)
                    return;

                _streamStatus = new StreamActiveStatus { StreamActive = true, ThreadName = "FrameReceiver_CheckerThread" };
                StartCheckerThread();

                SessionId = Guid.NewGuid();

                // The heartbeat is set before the worker exists, so the checker cannot fire
                // between creating the worker and starting it.
                _lastTickCount = Environment.TickCount;
                _receiveWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
                _receiveWorker.DoWork += ReceiveWorkerConnectAndStartReceive;
                _lastTickCount = Environment.TickCount;
                _receiveWorker.RunWorkerAsync(Source);
            
            }
            catch(Exception e) {
                SLogger.LogException(e);
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Clearing both flags makes the read loop exit at its next check, stops the checker, and
        /// keeps the reconnect thread from restarting. The worker reference is dropped at once. The
        /// response is closed by the read loop's own CloseConnection, after any blocking read
        /// returns.
        /// </summary>
        public void Stop()
        {
            try {
                if (_streamStatus != null)
                    _streamStatus.StreamActive = false;
                if (_frameReceiverActive != null)
                    _frameReceiverActive.StreamActive = false;

                if (_receiveWorker != null)
                {
                    _receiveWorker.CancelAsync();
                    _receiveWorker.DoWork -= ReceiveWorkerConnectAndStartReceive;
                    _receiveWorker = null;
                }
            }
            catch (Exception e)
            {
                SLogger.LogException(e);
            }
        }

        /// <summary>
        /// Leaves _frameReceiverActive untouched, so the checker and TryReconnect can still open a
        /// new connection afterwards.
        /// </summary>
        private void CloseConnection()
        {
            try {

                if (_streamStatus != null)
                {
                    _streamStatus.StreamActive = false;
                }

                if (_response != null)
                    _response.Close();

                if (_webRequest != null)
                    _webRequest.Abort();

            }
            catch (Exception e) {
                SLogger.LogException(e);
            }
        }

        /// <summary>
        /// Runs in two phases on the worker thread. A failure while issuing the request is only
        /// logged, so the second phase then waits out the ten-second response timeout. After that
        /// return, the heartbeat stays stale and the checker restarts the connection about ten
        /// seconds later.
        /// </summary>
        private void ReceiveWorkerConnectAndStartReceive(object obj, DoWorkEventArgs args)
        {
            try
            {
                Thread.CurrentThread.Name = "ConnectAndReceiveThreadStart";

                Uri oldUri = args.Argument as Uri;
                // The session parameter is joined with '&', so Source must already carry a query
                // string.
                Uri uri = new Uri(oldUri.OriginalString + "&session=" + SessionId);

                _webRequest = (HttpWebRequest)WebRequestFactory.Create(uri);
                // With read buffering off, the response stream yields bytes as they arrive.
                // Otherwise an endless stream would never be handed over.
                _webRequest.AllowReadStreamBuffering = false;
                _response = null;
                _lastTickCount = Environment.TickCount;
                _gotResponse.Reset();

                _webRequest.BeginGetResponse(OnGetResponse, _webRequest); //асинхроно с образмытым обработчиком коллбека
            }
            catch (WebException e)
            {
                SLogger.LogException(e);
            }
            catch (Exception e)
            {
                SLogger.LogException(e);
            }
            try
            {
                _lastTickCount = Environment.TickCount;
                // If OnGetResponse never signals, for example because the request failed, the
                // connection is marked inactive and the request aborted.
                if (!_gotResponse.WaitOne(WaitResponseTimeOut)) 
                {
                    _streamStatus.StreamActive = false;
                    _webRequest.Abort();
                    return;
                }
                if (_response == null) 
                    return;

                _lastTickCount = Environment.TickCount;
                // Started is raised on this worker thread once the response has arrived, before
                // any part is read.
                if (Started != null)
                    Started(this, new EventArgs());
                Stream stream = _response.GetResponseStream();
                _lastTickCount = Environment.TickCount;
                if (!stream.CanRead) 
                    return;
                _lastTickCount = Environment.TickCount;
                 
                ReceiveFramesLoop(stream);
            }
            catch (Exception e)
            {
                SLogger.LogException(e);
                CloseConnection();
            }
        }

        /// <summary>
        /// Uses one MainParser per connection. A parser exception is logged and treated like end of
        /// stream, which hands off to TryReconnect. An exception from ProcessFrame instead reaches
        /// the caller's catch, which only closes the connection; the checker restarts it once the
        /// heartbeat expires.
        /// </summary>
        private void ReceiveFramesLoop(Stream stream)
        {
            MainParser parser = new MainParser(stream);

            while (_streamStatus.StreamActive) {
                // CancellationPending comes from the checker's CancelAsync. Stop sets the worker
                // to null, so its exit comes from the flag instead.
                if (_receiveWorker != null && _receiveWorker.CancellationPending) {
                    CloseConnection();
                    return;
                }

                byte[] bytes = null;
                try {
                    // The heartbeat is set before the blocking read, so a single read that stalls
                    // longer than ten seconds makes the checker cancel and restart.
                    _lastTickCount = Environment.TickCount;
                    bytes = parser.GetNextData();
                }
                catch (Exception e)
                {
                    SLogger.LogException(e);
                }
                if (bytes == null) {
                    TryReconnect();
                    return;
                }
                ProcessFrame(parser, bytes);
            }
            CloseConnection();
        }

        /// <summary>
        /// Checks run in this order. A case-insensitive "audio" substring means sound, a "text/xml"
        /// substring means info. Only an exact, case-sensitive "text/html" means text. Everything
        /// else goes to ProcessVideoFrame, including an empty content type when the header had
        /// none.
        /// </summary>
        private void ProcessFrame(MainParser parser, byte[] bytes)
        {
            if (parser.ContentType.ToLower().Contains("audio")) {
                ProcessSoundFrame(parser, bytes);
                return;
            }
            if (parser.ContentType.ToLower().Contains("text/xml")) {
                ProcessInfoMessage(parser, bytes);
                return;
            }
            if (parser.ContentType == "text/html") {
                ProcessText(parser, bytes);
                return;
            }
            if (parser.ContentType != "text/html") {
                ProcessVideoFrame(parser, bytes);
            }
        }

        /// <summary>
        /// A QueryId that is not a Guid drops the message silently. A missing QueryId header
        /// arrives as Guid.Empty, so it still passes.
        /// </summary>
        private void ProcessInfoMessage(MainParser parser, byte[] bytes)
        {
            string text = Encoding.UTF8.GetString(bytes, 0, bytes.Length);

            Guid queryId;
            if (!Guid.TryParse(parser.QueryId, out queryId)) 
                return;
            
            if (InfoReady != null)
                InfoReady(this, new RawChannelInfoEventArgs { XmlInfo = text, QueryId = queryId });
        }
        /// <summary>
        /// new Guid throws on a malformed QueryId. That exception propagates to the worker and
        /// closes the connection. IsArchive is true only when the sub content type is exactly
        /// "archive".
        /// </summary>
        private void ProcessSoundFrame(MainParser parser, byte[] bytes)
        {
            RawHttpDataWorkerResult result = new RawHttpDataWorkerResult
            {
                Data = bytes,
                IsArchive = parser.SubContentType == "archive",
                QueryId = new Guid(parser.QueryId),
                ContentType = parser.ContentType,
                Time = _utils.ParseTimestamp(parser.BinaryTimestamp, parser.ZonedTimeStamp, parser.TimeStamp),
                IsSound = true
            };
            
            if (FrameReady != null)
                FrameReady(this, new FrameReadyEventArgs { Data = result });
        }

        /// <summary>
        /// Same result as for sound, but with IsSound left false.
        /// </summary>
        private void ProcessVideoFrame(MainParser parser, byte[] bytes)
        {
                RawHttpDataWorkerResult result = new RawHttpDataWorkerResult
                {
                    Data = bytes,
                    IsArchive = parser.SubContentType == "archive",
                    QueryId = new Guid(parser.QueryId),
                    ContentType = parser.ContentType,
                    Time = _utils.ParseTimestamp(parser.BinaryTimestamp, parser.ZonedTimeStamp, parser.TimeStamp)
                };

                if (FrameReady != null)
                    FrameReady(this, new FrameReadyEventArgs { Data = result });
        }

        /// <summary>
        /// Only a body containing "End of archive" produces an event. It carries no Data bytes,
        /// with IsArchive and EndOfArchive both true. Other text bodies are ignored, and exceptions
        /// stay inside this method.
        /// </summary>
        private void ProcessText(MainParser parser, byte[] bytes)
        {
            try
            {
                String s = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                if (s.Contains("End of archive"))
                {
                    if (FrameReady != null)
                        FrameReady(this, new FrameReadyEventArgs
                        {
                            Data = new RawHttpDataWorkerResult
                            {
                                IsArchive = true,
                                QueryId = new Guid(parser.QueryId),
                                EndOfArchive = true,
                                ContentType = parser.ContentType,
                                Time = _utils.ParseTimestamp(parser.BinaryTimestamp, parser.ZonedTimeStamp, parser.TimeStamp)
                            }
                        });
                }
            }
            catch (Exception e)
            {
                SLogger.LogException(e);
            }
        }

        /// <summary>
        /// Runs as the BeginGetResponse callback. On any failure the event is never set, so the
        /// worker's wait ends by timeout.
        /// </summary>
        void OnGetResponse(IAsyncResult asyncResult)
        {
            try
            {
                var webr = asyncResult.AsyncState as HttpWebRequest;
                if (webr == null)
                    throw new Exception();
                _response = (HttpWebResponse)webr.EndGetResponse(asyncResult);
                if (_response == null)
                    throw new Exception();
                _gotResponse.Set();
            }
            catch (WebException e)
            {
                SLogger.LogException(e);
                if (e.Status != WebExceptionStatus.RequestCanceled && _response != null)
                    _response.Close();
            }
            catch (Exception e)
            {
                if (_response != null)
                    _response.Close();
                SLogger.LogException(e);
            }
        }
        
        /// <summary>
        /// Runs on its own thread so the worker can return. It closes the connection and pauses
        /// 2000 ms before restarting. Start only runs if Stop has not been called meanwhile;
        /// CloseConnection has already cleared the connection flag, so Start is not skipped.
        /// </summary>
        void TryReconnect()
        {
            SLogger.Log("Lost connection. Trying reconnect.");
            try {
                new Thread(a =>
                {
                    try
                    {
                        _lastTickCount = Environment.TickCount;
                        CloseConnection();
                        Thread.Sleep(2000);
                        if (_frameReceiverActive.StreamActive)
                            Start();
                    }
                    catch (Exception e)
                    {
                        SLogger.LogException(e);
                    }
                }) { IsBackground = true, Name = "Temporary thread" }.Start();
            }
            catch (Exception e) {
                SLogger.LogException(e);
                Console.WriteLine(e);
            }
        }
     }

    public class FrameReadyEventArgs : EventArgs
    {
        public RawHttpDataWorkerResult Data;
    }
    
    /// <summary>
    /// One parsed part as delivered to FrameReady subscribers.
    /// </summary>
    public class RawHttpDataWorkerResult
    {
        public byte[] Data;
        public bool IsArchive;
        public Guid QueryId;
        public DateTime Time;
        public bool EndOfArchive;
        public string ContentType;
        public bool IsSound;

        /// <summary>
        /// True for an exact "image/jpeg" content type or any content type containing "I-frame"
        /// (case-sensitive).
        /// </summary>
        public bool IsIndependantFrame()
        {
            return (ContentType == "image/jpeg" || ContentType.Contains("I-frame"));
        }
    }
    /// <summary>
    /// The decoded UTF-8 XML body of an info part with the query id from its header.
    /// </summary>
    public class RawChannelInfoEventArgs : EventArgs
    {
        public Guid QueryId;
        public string XmlInfo;
    }
}
