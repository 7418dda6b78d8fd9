/*
 * Connects a client to one or more video servers and routes the frames and info messages they
 * stream to per-channel FrameChannel objects. GetConfigAsync loads the server configuration; when
 * it arrives, ConfigLoader_ConfigLoaded stores ServerConfig, forwards the event and creates PTZ
 * requesters in the background. Callers register channels with GetFrameChannel and then call
 * UpdateCameras, which serializes the wanted channels into an XML DataQueryParams string and posts
 * it on the FrameReceiver's session. FrameChannels is the shared state and is locked by the query
 * builders and both receiver handlers. The factories pick either the single-receiver manager or
 * the subclass that keeps one receiver per server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using CydaTra.ConfigObjects;
using CydaTra.PTZ;
using CydaTra.Utils;

namespace CydaTra.BrirarelManagerFiles
{
    /// <summary>
    /// Hands out the base manager, which streams through a single FrameReceiver on the main server
    /// URI.
    /// </summary>
    internal class OneServerBrirarelManagerFactory:IBrirarelManagerFactory
    {
        #region Implementation of IBrirarelManagerFactory

        public BrirarelManager GetBrirarelManager()
        {
            return new BrirarelManager();
        }

        #endregion
    }

    /// <summary>
    /// Returns the multi-server subclass typed as BrirarelManager, so callers use the same API and
    /// the virtual UpdateCameras picks the per-server behaviour.
    /// </summary>
    internal class MultyServerBrirarelManagerFactory : IBrirarelManagerFactory
    {
        #region Implementation of IBrirarelManagerFactory

        public BrirarelManager GetBrirarelManager()
        {
            return new BrirarelMultyServerManager();
        }

        #endregion
    }
    /// <summary>
    /// Replaces the single receiver with one FrameReceiver per server, each one sent only the
    /// channels attached to that server.
    /// </summary>
    public class BrirarelMultyServerManager : BrirarelManager
    {
        /// <summary>
        /// Latest per-server query strings. Each receiver's Started handler reads this when its
        /// session opens, so it is assigned before UpdateFrameReceivers starts any receiver.
        /// </summary>
        private Dictionary<Guid, string> _serverToParamsDict;

        #region Overrides of BrirarelManager

        public override void UpdateCameras()
        {
            UpdateCamerasOnMultyServers();
        }

        private void UpdateCamerasOnMultyServers()
        {
            // CreateQueryParamsForMultipleServers takes this same lock again, which works because
            // Monitor locks are reentrant on one thread. Holding it across the receiver update
            // keeps two concurrent UpdateCameras calls from changing FrameReceivers at once.
            lock (FrameChannels)
            {
                Dictionary<Guid, string> serverToParamsDict = CreateQueryParamsForMultipleServers();
                _serverToParamsDict = serverToParamsDict;
                UpdateFrameReceivers(serverToParamsDict);
            }
        }

        /// <summary>
        /// Groups the queried channels of active channels by the server each is attached to, then
        /// serializes one XML query per server. A server whose channels are all inactive gets no
        /// entry, so UpdateFrameReceivers stops its receiver. Example: A and B active on S1, C
        /// inactive on S2, giving one entry, S1, whose XML lists the queried channels of A and B.
        /// </summary>
        private Dictionary<Guid, string> CreateQueryParamsForMultipleServers()
        {
            Dictionary<Guid, List<DataQueryChannelParams>> serverToChannelList = new Dictionary<Guid, List<DataQueryChannelParams>>();
            lock(FrameChannels)
            {
                foreach (var channel in FrameChannels.Values)
                {
                    if (channel.IsActive())
                    {
                        var serverId = channel.Description.AttachedToServer;
                        if (!serverToChannelList.ContainsKey(serverId))
                        {
                            serverToChannelList.Add(serverId, new List<DataQueryChannelParams>());
                        }
                        serverToChannelList[serverId].AddRange(channel.GetQueriedChannels());
                    }
                }
            }
            Dictionary<Guid, string> result = new Dictionary<Guid, string>();
            foreach (var sId in serverToChannelList.Keys)
            {
                var query = new DataQueryParams() { QueryCameras = serverToChannelList[sId] };
                var serializer = new XmlSerializer(typeof(DataQueryParams));
                using (var stringWriter = new StringWriter())
                {
                    serializer.Serialize(stringWriter, query);
                    result.Add(sId, stringWriter.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Reconciles FrameReceivers with the new query map. It stops and removes receivers of
        /// servers that are no longer present and starts a receiver for each new server. Servers
        /// that already have a receiver get the new query on their existing session.
        /// </summary>
        private void UpdateFrameReceivers(Dictionary<Guid, string> serverToParamsDict)
        {
            var newKeys = serverToParamsDict.Keys;
            // ToList copies the keys to remove first, because removing from a Dictionary while
            // enumerating its Keys throws InvalidOperationException.
            foreach (var guid in FrameReceivers.Keys.Where(guid => !newKeys.Contains(guid)).ToList())
            {
                FrameReceivers[guid].Stop();
                FrameReceivers.Remove(guid);
            }
            
            foreach (var serverId in newKeys)
            {
                if (!FrameReceivers.ContainsKey(serverId))
                {
                    var receiver = new FrameReceiver();
                    receiver.FrameReady += frameReceiver_FrameReady;
                    // The query can only be sent once the receiver has a session id, so it is
                    // posted from Started. It reads _serverToParamsDict at that moment, which
                    // gives the newest query rather than the one current when the receiver was
                    // created.
                    receiver.Started += (obj, args) =>
                                            {
                                                var request = new UpdateRequest();
                                                FrameReceiver recvr = obj as FrameReceiver;
                                                if (recvr == null) return;
                                                var serverUrl = GetServerUrlByServerId(recvr.ServerId);
                                                var queryPrms = _serverToParamsDict[recvr.ServerId];
                                                request.Start(serverUrl, Username, Password, recvr.SessionId, queryPrms, UserType);
                                            };
                    receiver.InfoReady += frameReceiver_InfoReady;
                    receiver.ServerId = serverId;
                    // Credentials and user type are URL-escaped, and nulls become empty strings so
                    // EscapeDataString gets no null.
                    receiver.Source = new Uri(string.Format("{0}/data?login={1}&password={2}&usertype={3}", GetServerUrlByServerId(serverId), Uri.EscapeDataString(Username ?? string.Empty), Uri.EscapeDataString(Password ?? string.Empty), Uri.EscapeDataString(UserType ?? string.Empty)));
                    FrameReceivers.Add(serverId, receiver);
                    receiver.Start();
                }
                else
                {
                    // A running receiver keeps its connection; only its query is replaced through
                    // an UpdateRequest on the same session id.
                    var request = new UpdateRequest();
                    var receiver = FrameReceivers[serverId];
                    request.Start(GetServerUrlByServerId(serverId), Username, Password, receiver.SessionId, serverToParamsDict[serverId], UserType);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Base manager. It streams from one server through _frameReceiver and also serves
    /// configuration loading, archive fragment requests, PTZ requesters and user session calls.
    /// </summary>
    public class BrirarelManager
    {
        private string _serverUri;
        private string _queryParamsString;
        /// <summary>
        /// Kept so AbortLastConfigRequest can cancel the pending load; it stays null until
        /// GetConfigAsync runs.
        /// </summary>
        private HttpWebRequest _configLoadWebReq;
        private CydaTra.UserSession.UserSessionHelper _sessionHelper;
        /// <summary>
        /// Single-server receiver. Null means none has been created yet, and UpdateCameras uses
        /// that to decide between creating a receiver and sending a query.
        /// </summary>
        private FrameReceiver _frameReceiver;


        protected string Username;
        protected string Password;
        protected string UserType;
        public ServerConfig ServerConfig { get; private set; }

        public event EventHandler<ConfigLoadedEventArgs> ConfigLoadedEvent;
        protected readonly Dictionary<Guid, FrameChannel> FrameChannels = new Dictionary<Guid, FrameChannel>();
        private readonly Dictionary<Guid, PtzRequester> _ptzRequesters = new Dictionary<Guid, PtzRequester>();
        /// <summary>
        /// One id per manager instance, passed to both the config loader and the session helper so
        /// they refer to the same user session.
        /// </summary>
        private readonly Guid _userSessionId = Guid.NewGuid();
        /// <summary>
        /// Milliseconds handed to each FrameChannel when GetFrameChannel creates it.
        /// ChangeBufferSize therefore affects only channels created afterwards.
        /// </summary>
        public const int DefaultBufferSizeMs = 700;
        private int _bufferSize = DefaultBufferSizeMs;

        /// <summary>
        /// Ключ - id сервера
        /// </summary>
        protected readonly Dictionary<Guid, FrameReceiver> FrameReceivers = new Dictionary<Guid, FrameReceiver>();
        
        /// <summary>
        /// Debounce timer for UpdateCamerasWithDelay; created with no due time, so it is idle until
        /// Change is called.
        /// </summary>
        private readonly System.Threading.Timer _delayedUpdateTimer;
        private Action _getArchiveFragmentsAsync;
        /// <summary>
        /// Debounces archive fragment requests for 500 ms on the dispatcher thread.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _delayedArchiveFragmentsRequestTimer = new System.Windows.Threading.DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 0, 500) };
        private readonly IUtils _utils;

        public BrirarelManager()
        {
            _utils = PlatformDependentCreator.Instance.GetUtils();
            // The callback first sets the timer to Infinite, so the 300 ms period set by
            // UpdateCamerasWithDelay fires only once. Exceptions are logged because an unhandled
            // exception on a timer thread ends the process.
            _delayedUpdateTimer = new System.Threading.Timer(a =>
                                                                 {
                                                                     _delayedUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                                                     try
                                                                     {
                                                                         UpdateCameras();
                                                                     }
                                                                     catch (Exception exc)
                                                                     {
                                                                         SLogger.LogException(exc);
                                                                     }
                                                                 });
            // Runs only the most recently stored request and then stops. Several
            // GetArchiveFragments calls within 500 ms therefore produce one request.
            _delayedArchiveFragmentsRequestTimer.Tick += (o, e) =>
            {
                _getArchiveFragmentsAsync();
                _delayedArchiveFragmentsRequestTimer.Stop(); 
            };
        }

        /// <summary>
        /// Runs on a pool thread: it waits 4 s, then creates a requester for each PTZ-enabled
        /// channel 3 s apart. Each PtzRequester constructor sends a capabilities request, so with
        /// three PTZ channels the requests go out at about 4, 7 and 10 s.
        /// </summary>
        protected void CreatePtzRequesters()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(a =>
            {
                Thread.Sleep(4000);
                foreach (var channel in ServerConfig.AvailableChannels.Where(channel => channel.IsPtzOn))
                {
                    GetPtzRequester(channel.Id);
                    Thread.Sleep(3000);
                }
            });
        }

        public void GetConfigAsync(string serveraddress, string port, string username, string company, string password, int networkId, string scheme = "http", string userType = "internal")
        {
            Username = username;
            Password = password;
            UserType = userType;
            _serverUri = string.Format("{2}://{0}:{1}", serveraddress, port, scheme);
            _sessionHelper = new CydaTra.UserSession.UserSessionHelper(_serverUri, Username, Password, _userSessionId);
            var configLoader = PlatformDependentCreator.Instance.GetConfigLoader();
            // The handler unsubscribes itself on the first ConfigLoaded, so each loader reports to
            // this manager once.
            configLoader.ConfigLoaded += ConfigLoader_ConfigLoaded;
            _configLoadWebReq = configLoader.GetConfigAsync(serveraddress, port, username, company, password, scheme, _userSessionId, networkId, userType);
        }

        /// <summary>
        /// Relies on GetConfigAsync having stored the request.
        /// </summary>
        public void AbortLastConfigRequest()
        {
            _configLoadWebReq.Abort();
        }

        public void ChangeBufferSize(int bufferSize)
        {
            _bufferSize = bufferSize;
        }

        /// <summary>
        /// Returns the registered channel, or builds one from its ServerConfig description; it
        /// returns null for an id not in AvailableChannels. It needs ServerConfig to be loaded. A
        /// new channel reaches the server only with the next query, so an UpdateCameras call must
        /// follow.
        /// </summary>
        public FrameChannel GetFrameChannel(Guid channelId)
        {
            lock (FrameChannels)
            {
                if (FrameChannels.ContainsKey(channelId))
                    return FrameChannels[channelId];
                var channelDescription = ServerConfig.AvailableChannels.FirstOrDefault(chd => channelId == chd.Id);
                if (channelDescription == null) return null;
                var result = new FrameChannel(channelDescription, _bufferSize);
                result.VideoNotSupported += frCh_VideoNotSupported;
                FrameChannels.Add(channelId, result);
                return result;
            }
        }

        /// <summary>
        /// A channel reporting unsupported video triggers a debounced query resend.
        /// </summary>
        void frCh_VideoNotSupported(object sender, EventArgs e)
        {
            //Update connection
            UpdateCamerasWithDelay();
        }

        /// <summary>
        /// A source that is not an IConfigLoader is ignored entirely, and the config is not stored.
        /// ServerConfig may be set to null; the event is still forwarded, but PTZ requesters are
        /// created only for a non-null config.
        /// </summary>
        void ConfigLoader_ConfigLoaded(object source, ConfigLoadedEventArgs arg)
        {
            var configLoader =source as IConfigLoader;
            if (configLoader == null) return;
            configLoader.ConfigLoaded -= ConfigLoader_ConfigLoaded;
            ServerConfig = arg.ServerConfig;
            if (ConfigLoadedEvent !=null) ConfigLoadedEvent(source, arg);
            if (ServerConfig!= null)
            CreatePtzRequesters();
        }

        /// <summary>
        /// Single-server query: it includes the queried channels of every registered channel, not
        /// only active ones as in the multi-server version.
        /// </summary>
        private string CreateQueryParams()
        {
            var queryCameras = new List<DataQueryChannelParams>();
            lock (FrameChannels)
            {
                foreach (var channel in FrameChannels.Values)
                {
                    queryCameras.AddRange(channel.GetQueriedChannels());
                }
            }
            var query = new DataQueryParams
                            {
                                QueryCameras = queryCameras,
                            };
            var serializer = new XmlSerializer(typeof(DataQueryParams));
            var stringWriter = new StringWriter();
            serializer.Serialize(stringWriter, query);
            return stringWriter.ToString();
        }

        /// <summary>
        /// The first call only creates and starts the receiver. Its Started event calls
        /// UpdateCameras again, and that call posts the XML query with the receiver's session id.
        /// Failures are logged, not thrown.
        /// </summary>
        public virtual void UpdateCameras()
        {
            try
            {
                if (_frameReceiver == null)
                {
                    CreateFrameReciever();
                    return;
                }
                _queryParamsString = CreateQueryParams();
                var request = new UpdateRequest();

                request.Start(_serverUri, Username, Password, _frameReceiver.SessionId, _queryParamsString, UserType);
            }
            catch (Exception exc)
            {
                SLogger.LogException(exc);
            }
        }

        /// <summary>
        /// First fire after 300 ms, after which the callback disables the timer. A call made before
        /// the timer fires pushes it back, so a burst of calls yields one update.
        /// </summary>
        public void UpdateCamerasWithDelay()
        {
            _delayedUpdateTimer.Change(300, 300);
        }

        private void frameReceiver_Started(object sender, EventArgs args)
        {
            UpdateCameras();
        }

        private void CreateFrameReciever()
        {
            _frameReceiver = new FrameReceiver();
            _frameReceiver.FrameReady += frameReceiver_FrameReady;
            _frameReceiver.Started += frameReceiver_Started;
            _frameReceiver.InfoReady += frameReceiver_InfoReady;
            _frameReceiver.Source = new Uri(string.Format("{0}/data?login={1}&password={2}&usertype={3}", _serverUri, Uri.EscapeDataString(Username ?? string.Empty), Uri.EscapeDataString(Password ?? string.Empty), Uri.EscapeDataString(UserType ?? string.Empty)));
            _frameReceiver.Start();
        }

        /// <summary>
        /// Stops and drops the receiver; the next UpdateCameras creates a new one and resends the
        /// query.
        /// </summary>
        public void ClearFrameReciever()
        {
            if (_frameReceiver != null)
            {
                _frameReceiver.Stop();
                _frameReceiver.FrameReady -= frameReceiver_FrameReady;
                _frameReceiver.Started -= frameReceiver_Started;
                _frameReceiver = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// Falls back to the main server URI when the channel is not in ServerConfig.
        /// </summary>
        protected virtual string GetServerUrlByChannel(Guid channelId)
        {
            var cd = ServerConfig.AvailableChannels.FirstOrDefault(c => c.Id == channelId);
            if (cd != null)
                return GetServerUrlByServerId(cd.AttachedToServer);
            return _serverUri;
        }

        protected virtual string GetServerUrlByServerId(Guid serverId)
        {
            var sUri = (!ServerConfig.Servers.ContainsKey(serverId) || string.IsNullOrEmpty(ServerConfig.Servers[serverId].ConnectionUrl)) ? _serverUri : ServerConfig.Servers[serverId].ConnectionUrl;
            if (!sUri.StartsWith("http"))
                sUri = "http://" + sUri;
            return sUri;
        }

        /// <summary>
        /// Collects URLs for every server, not just the channel's, and stores the request as a
        /// closure for the debounce timer. A later call within 500 ms replaces the closure, so the
        /// earlier caller's handler is never invoked. A running timer keeps its schedule.
        /// </summary>
        public void GetArchiveFragments(Guid channelId, GotArchiveFragmentsEventHandler gotArchiveFragmentsEventHandler, DateTime fromTime, DateTime toTime)
        {
            var serversUrls = new Dictionary<Guid, string>();
            foreach (var serverId in ServerConfig.Servers.Keys)
            {
                var url = GetServerUrlByServerId(serverId);
                serversUrls[serverId] = url;
            }
            var req = new ArchiveFragmentsRequest();
            _getArchiveFragmentsAsync = () => req.GetArchiveFragmentsAsync(serversUrls, Username, Password, channelId, fromTime,
                                                               toTime, gotArchiveFragmentsEventHandler, UserType);
            if (!_delayedArchiveFragmentsRequestTimer.IsEnabled)
                _delayedArchiveFragmentsRequestTimer.Start();
        }

        /// <summary>
        /// Sets the rate on every channel, then sends a debounced query so the server learns the
        /// new rates.
        /// </summary>
        public void UpdateFpsOnAllCamers(int fps)
        {
            try
            {
                lock (FrameChannels)
                {
                    foreach (var channel in FrameChannels.Values)
                    {
                        channel.UpdateFps(fps);
                    }
                }
                UpdateCamerasWithDelay();
            }
            catch (Exception exc)
            {
                SLogger.LogException(exc);
            }
        }

        /// <summary>
        /// Delivers the frame to each channel whose real-time, archive or advanced query id
        /// matches, so more than one channel can receive it. It runs under the FrameChannels lock,
        /// and exceptions are logged.
        /// </summary>
        protected void frameReceiver_FrameReady(object sender, FrameReadyEventArgs args)
        {
            try
            {
                lock (FrameChannels)
                {
                    foreach (var channel in FrameChannels.Values)
                    {
                        if (channel.RealTimeQueryId != args.Data.QueryId && channel.ArchiveQueryId != args.Data.QueryId && channel.AdvancedQueryId != args.Data.QueryId)
                            continue;
                        if (args.Data.IsSound)
                        {
                            AudioCodec codec;
                            // Parses the text after "audio/" as an AudioCodec name. A failed parse
                            // gives Unknown, and a content type shorter than the prefix throws,
                            // which the catch logs.
                            if (!_utils.TryParseEnum(args.Data.ContentType.Substring("audio/".Length), out codec))
                                codec = AudioCodec.Unknown;
                            channel.SetSoundFrame(new SoundFrameInfo()
                                                      {
                                                          IsArchive = args.Data.IsArchive,
                                                          Frame = args.Data.Data,
                                                          TimeStamp = args.Data.Time,
                                                          ContentType = args.Data.ContentType,
                                                          SoundFormat = codec
                                                      });
                        }
                        else
                        {
                            channel.SetVideoFrame(GetFrameInfo(args.Data));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                SLogger.LogException(exc);
            }
        }

        /// <summary>
        /// Copies the result's fields; Received keeps its default of the current UTC time.
        /// </summary>
        private static FrameInfo GetFrameInfo(RawHttpDataWorkerResult data)
        {
            return new FrameInfo()
            {
                IsArchive = data.IsArchive,
                Frame = data.Data,
                TimeStamp = data.Time,
                ContentType = data.ContentType,
                EndOfArchive = data.EndOfArchive,
                QueryId = data.QueryId
            };
        }

        /// <summary>
        /// Sends the info message to the first channel whose InfoQueryId matches, and drops it if
        /// none does. Only the lookup is locked; SetInfoMessage runs outside the lock.
        /// </summary>
        protected void frameReceiver_InfoReady(object source, RawChannelInfoEventArgs args)
        {
            FrameChannel channel;
            lock (FrameChannels)
            {
                channel = FrameChannels.FirstOrDefault(c => c.Value.InfoQueryId == args.QueryId).Value;
            }
            if (channel == null) return;
            channel.SetInfoMessage(args.XmlInfo);
        }

        /// <summary>
        /// Keeps one requester per channel, created lazily under a lock. Creating one immediately
        /// sends its capabilities request.
        /// </summary>
        public PtzRequester GetPtzRequester(Guid channelId)
        {
            PtzRequester requester;
            lock (_ptzRequesters)
            {
                if (!_ptzRequesters.TryGetValue(channelId, out requester))
                {
                    requester = new PtzRequester(GetServerUrlByChannel(channelId), Username, Password, channelId, UserType);
                    _ptzRequesters[channelId] = requester;
                }
            }
            return requester;
        }

        /// <summary>
        /// Needs GetConfigAsync to have created the session helper.
        /// </summary>
        public void SendDeleteUserSession()
        {
            _sessionHelper.DeleteUserSession();
        }

        public void StartKeepAliveSessionTimer()
        {
            _sessionHelper.StartKeepAliveSessionTimer();
        }
    }
}
