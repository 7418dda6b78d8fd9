/*
 * Sends PTZ commands for one camera channel as HTTP GET requests to the server's /ptz endpoint,
 * with escaped credentials in the query string. On construction it fetches capabilities and then
 * presets, raising GotPtzCaps and then GotPtzPresets; empty or "timeout" replies are retried every
 * 2 s. One-shot commands send a single request. Continuous commands run a pool-thread loop that
 * repeats the request until Stop or the next continuous command, then sends "stop". Move, Zoom and
 * MoveTo do nothing until capabilities are known.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using System.Xml;
using CydaTra.ConfigObjects;
using CydaTra.Utils;

namespace CydaTra.PTZ
{
    public class PtzRequester
    {
        public PtzCapabilities PtzCapabilities { get; private set; }

        /// <summary>
        /// State of the current continuous loop; replacing it and setting Aborted on the old
        /// instance is how a running loop is ended.
        /// </summary>
        private RequestState _state = new RequestState();

        private readonly string _serverUri;
        private readonly string _login;
        private readonly string _password;
        private readonly Guid _channelId;
        private readonly string _userType;

        protected int Height { get; private set; }
        protected int Width { get; private set; }

        public string[] Presets { get; private set; }

        public event EventHandler<EventArgs> GotPtzCaps;
        public event EventHandler<EventArgs> GotPtzPresets;

        protected virtual void OnGotPtzPresets()
        {
            EventHandler<EventArgs> handler = GotPtzPresets;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected virtual void OnGotPtzCaps()
        {
            EventHandler<EventArgs> handler = GotPtzCaps;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Escapes the credentials once and stores them for every URL; the server URI is used as
        /// given.
        /// </summary>
        public PtzRequester(string serverUri, string login, string password, Guid channelId, string userType)
        {
            _channelId = channelId;
            _userType = Uri.EscapeDataString(userType ?? string.Empty);
            _serverUri = serverUri;
            _login = Uri.EscapeDataString(login ?? string.Empty);
            _password = Uri.EscapeDataString(password ?? string.Empty);
            GetCaps();
        }

        private void GetCaps()
        {
            // The random GUID makes every URL distinct, so a cached reply is not reused.
            string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=getcapabilities&random="+Guid.NewGuid();
            var wc = WebRequestFactory.CreateWebClient();
            wc.DownloadStringCompleted += wc_DownloadCapsStringCompleted;
            wc.DownloadStringAsync(new Uri(requestUri));
        }

        /// <summary>
        /// A transport error ends the chain: no caps event and no presets request. Empty or
        /// "timeout" text (any case) is retried after 2 s. Otherwise, even when parsing fails, the
        /// event is raised and presets are requested; PtzCapabilities may then still be null.
        /// </summary>
        void wc_DownloadCapsStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if(e.Error != null) return;
            if (string.IsNullOrEmpty(e.Result) ||
                e.Result.ToLower().Contains("timeout"))
            {
                ThreadPool.QueueUserWorkItem(a => { Thread.Sleep(2000); GetCaps(); });
                return;
            }
            try
            {
                XmlHelper helper = new XmlHelper(e.Result);
                // The serializer uses the namespace XmlHelper reads from the reply, so documents
                // in that namespace deserialize.
                var cameraCapsSerialiser = new XmlSerializer(typeof(CameraCapabilities), helper.NameSpace);
                var reader = XmlReader.Create(new StringReader(e.Result));
                if (cameraCapsSerialiser.CanDeserialize(reader))
                {
                    var cc = cameraCapsSerialiser.Deserialize(reader) as CameraCapabilities;
                    if (cc !=null)
                    {
                        PtzCapabilities = cc.PtzCapabilities;
                        if (cc.Resolution !=null)
                        {
                            Width = cc.Resolution.Width;
                            Height = cc.Resolution.Height;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                SLogger.LogException(exc);
            }
            OnGotPtzCaps();
            GetPresets();
        }

        private void GetPresets()
        {
            string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=getpresets&random=" + Guid.NewGuid();
            var wc = WebRequestFactory.CreateWebClient();
            wc.DownloadStringCompleted += wc_DownloadPresetsStringCompleted;
            wc.DownloadStringAsync(new Uri(requestUri));
        }

        /// <summary>
        /// Follows the same rules as the capabilities handler. Presets stays null if the reply does
        /// not deserialize as a string array, but the event is still raised.
        /// </summary>
        void wc_DownloadPresetsStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error != null) return;
            if (string.IsNullOrEmpty(e.Result) ||
                e.Result.ToLower().Contains("timeout"))
            {
                ThreadPool.QueueUserWorkItem(a => { Thread.Sleep(2000); GetPresets(); });
                return;
            }
            try
            {
                XmlHelper helper = new XmlHelper(e.Result);
                var presetsSerialiser = new XmlSerializer(typeof(string[]), helper.NameSpace);
                var reader = XmlReader.Create(new StringReader(e.Result));
                if (presetsSerialiser.CanDeserialize(reader))
                {
                    Presets = presetsSerialiser.Deserialize(reader) as string[];
                }
            }
            catch (Exception exc)
            {
                SLogger.LogException(exc);
            }
            OnGotPtzPresets();
        }

        /// <summary>
        /// Continuous pan/tilt that runs until Stop or another continuous command.
        /// </summary>
        private void StartMove(int tiltSpeed, int panSpeed)
        {
            string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=startmove&tiltspeed=" + tiltSpeed + "&panspeed=" + panSpeed;
            StartNewContiniousRequest(requestUri, _channelId);
        }

        /// <summary>
        /// One step move: a single request with no stop command.
        /// </summary>
        private void StepMove(int tiltStep, int panStep)
        {
            string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=move&tiltstep=" + tiltStep + "&panstep=" + panStep;
            WebRequest req = WebRequestFactory.Create(requestUri);
            req.BeginGetResponse(OnGetResponse, req);
        }

        /// <summary>
        /// Uses continuous zoom when supported; otherwise speed is sent as one zoom step.
        /// </summary>
        public void Zoom(int speed)
        {
            if (PtzCapabilities == null) return;
            if (PtzCapabilities.ContiniousZoomSupports)
            {
                string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=startzoom&speed=" + speed;
                StartNewContiniousRequest(requestUri, _channelId);
            }
            else
            {
                string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=zoom&zoomstep=" + speed;
                WebRequest req = WebRequestFactory.Create(requestUri);
                req.BeginGetResponse(OnGetResponse, req);
            }
        }

        public void StartChangeFocus(int speed)
        {
            string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=startchangefocus&speed=" + speed;
            StartNewContiniousRequest(requestUri, _channelId);
        }

        /// <summary>
        /// Marks the previous loop aborted, so it finishes its in-flight request and sends its own
        /// stop. The new command then gets a fresh state and loop.
        /// </summary>
        private void StartNewContiniousRequest(string uri, Guid channelId)
        {
            _state.Aborted = true;
            _state = new RequestState() { Uri = uri, StopUri = GetStopUri(_serverUri, _login, _password, channelId, _userType) };
            ThreadPool.QueueUserWorkItem(PtzLoop, _state);
        }

        private static string GetStopUri(string serverUri, string login, string password, Guid channelId, string userType)
        {
            return serverUri + "/ptz?login=" + login + "&password=" + password + "&usertype=" + userType + "&channelid=" + channelId + "&command=stop";
        }

        /// <summary>
        /// Repeats the command: it sends a request, waits for OnGetResponse to signal, pauses 100
        /// ms, and checks Aborted. After the loop ends it sends the stop URI once.
        /// </summary>
        private static void PtzLoop(object state)
        {
            var rState = state as RequestState;
            while (rState!=null && (!rState.Aborted))
            {
                WebRequest req = WebRequestFactory.Create(rState.Uri);
                rState.Request = req;
                rState.GotResponse.Reset();
                req.BeginGetResponse(OnGetResponse, rState);
                rState.GotResponse.WaitOne();
                Thread.Sleep(100);
            }
            if (rState != null)
            {
                WebRequest stopReq = WebRequestFactory.Create(rState.StopUri);
                stopReq.BeginGetResponse(OnGetResponse, stopReq);
            }
        }

        /// <summary>
        /// AsyncState is a RequestState for loop requests and the WebRequest itself for one-shot
        /// ones. GotResponse is set even when EndGetResponse throws, so the loop does not wait
        /// forever on a failed request.
        /// </summary>
        private static void OnGetResponse(IAsyncResult ar)
        {
            var state = ar.AsyncState as RequestState;
            try
            {
                var req = state != null ? state.Request : (WebRequest)ar.AsyncState;
                req.EndGetResponse(ar).Close();
            }
            catch (Exception exc)
            {
                SLogger.LogException(exc);
            }
            if (state != null)
            {
                state.GotResponse.Set();
            }
        }

        /// <summary>
        /// The running loop exits after its current request and then sends the stop command.
        /// </summary>
        public void Stop()
        {
            _state.Aborted = true;
        }

        public void MoveTo(double pX, double pY)
        {
            if (PtzCapabilities == null) return;
            if (!PtzCapabilities.MoveToSupports) return;

            // pX and pY are fractions of the frame, scaled to pixels; for example, 0.5 with Width
            // 1920 gives x = 960. If no resolution was received, Width and Height stay 0 and both
            // coordinates are 0.
            int x = (int)(pX * Width);
            int y = (int)(pY * Height);
            
            string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=moveto&x=" + x + "&y=" + y + "&width=" + Width + "&height=" + Height;
            WebRequest req = WebRequestFactory.Create(requestUri);
            req.BeginGetResponse(OnGetResponse, req);
        }

        public void SetAutoFocus()
        {
            string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=setautofocus";
            WebRequest req = WebRequestFactory.Create(requestUri);
            req.BeginGetResponse(OnGetResponse, req);
        }

        public void GoHome()
        {
            string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=gohome";
            WebRequest req = WebRequestFactory.Create(requestUri);
            req.BeginGetResponse(OnGetResponse, req);
        }

        public void GoToPreset(int presetIndex)
        {
            // Callers pass a zero-based index and the server gets one-based: 0 is sent as index=1.
            string requestUri = _serverUri + "/ptz?login=" + _login + "&password=" + _password + "&usertype=" + _userType + "&channelid=" + _channelId + "&command=gotopreset&index=" + (presetIndex+1);
            WebRequest req = WebRequestFactory.Create(requestUri);
            req.BeginGetResponse(OnGetResponse, req);
        }

        /// <summary>
        /// Cameras with no continuous directions get a single step; the others get a continuous
        /// move.
        /// </summary>
        public void Move(int tilt, int pan)
        {
            if (PtzCapabilities == null) return;
            if (PtzCapabilities.SupportedContiniousMoveDirections == PanTiltDirection.None)
                StepMove(tilt, pan);
            else
                StartMove(tilt, pan);

        }

        private class RequestState
        {
            public bool Aborted = false;
            public string Uri;
            public string StopUri;
            public WebRequest Request;
            /// <summary>
            /// Reset before each loop request and set by OnGetResponse; PtzLoop waits on it.
            /// </summary>
            public readonly ManualResetEvent GotResponse = new ManualResetEvent(false);
        }
    }
}
