/*
 * Loads a user's server configuration over HTTP, turns the XML reply into a ServerConfig and
 * reports the outcome through the ConfigLoaded event. GetConfigAsync builds the configex URL,
 * copies the current ConfigLoaded subscribers into a RequestState and starts the request.
 * ConfigRespCallback and ConfigReadCallBack then read the body in 50 KB chunks into that state.
 * ProcessConfigResp either maps known error texts to a status, or parses servers, channels, the
 * security object tree and the user group, in that order, from one forward-only reader. Subclasses
 * only supply the client-type string sent as whoami, and the two factories choose between them.
 */
using CydaTra.ConfigObjects;
using CydaTra.Utils;

namespace CydaTra
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Browser;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// The loader keeps no per-request fields of its own; everything a request needs travels in its
    /// RequestState, so several requests can run at once.
    /// </summary>
    internal abstract class ConfigLoader : IConfigLoader
    {
        #region Fields

        private const int BufferSize = 50 * 1024;

        #endregion

        #region Properties

        protected abstract string GetWhoAmI();

        #endregion

        #region Events

        public event EventHandler<ConfigLoadedEventArgs> ConfigLoaded;

        #endregion

        #region Methods

        /// <summary>
        /// Returns the created request, or null if creating it threw. Any exception here is only
        /// logged and raises no event. Subscribers are copied into the state at this point, so
        /// handlers added to ConfigLoaded later do not hear about this request.
        /// </summary>
        public HttpWebRequest GetConfigAsync(string serveraddress, string port, string username, string company,
                                             string password, string scheme, Guid userSessionId, int networkId, string userType)
        {
            HttpWebRequest request = null;
            try
            {
                WebRequest.RegisterPrefix("http://", WebRequestCreator.ClientHttp);
                WebRequest.RegisterPrefix("http:", WebRequestCreator.ClientHttp);
                WebRequest.RegisterPrefix("https://", WebRequestCreator.ClientHttp);
                WebRequest.RegisterPrefix("https:", WebRequestCreator.ClientHttp);
                request =
                    (HttpWebRequest)
                    WebRequestFactory.Create(new Uri(GetConfigRequestUrl(serveraddress, port, username, company, password, scheme, userSessionId, networkId, userType)));

                // Object becomes the sender of the event, so handlers receive this loader as
                // sender.
                var state = new RequestState { Object = this, Request = request };
                state.ConfigLoadedEvent += ConfigLoaded;
                
                if (request != null)
                {
                    request.BeginGetResponse(ConfigRespCallback, state);
                }
            }
            catch (Exception ex)
            {
                SLogger.LogException(ex);
            }
            return request;
        }

        protected string GetConfigRequestUrl(string serveraddress, string port, string username, string company, string password, string scheme, Guid userSessionId, int networkId, string userType)
        {
            string serverUri = String.Format("{2}://{0}:{1}", serveraddress, port, scheme);
            // The random parameter is a fresh Guid on each call, so two otherwise identical
            // requests never share a URL.
            string mainPage = String.Format("{0}/configex?login={1}&password={2}&random={3}&whoami={4}&sessionid={5}&networkid={6}&usertype={7}",
                                               serverUri, Uri.EscapeDataString(username ?? string.Empty), Uri.EscapeDataString(password ?? string.Empty), Guid.NewGuid(), GetWhoAmI(), userSessionId, networkId, Uri.EscapeDataString(userType ?? string.Empty));
            return mainPage;
        }

        private static void ConfigRespCallback(IAsyncResult ar)
        {
            var rs = (RequestState) ar.AsyncState;
            try
            {
                Stream responseStream = rs.Request.EndGetResponse(ar).GetResponseStream();
                rs.ResponseStream = responseStream;
                if (responseStream != null)
                {
                    responseStream.BeginRead(rs.BufferRead, 0, BufferSize,
                                             ConfigReadCallBack,
                                             rs);
                }
            }
            catch (Exception ex)
            {
                // A failed response, such as an HTTP error status raised by EndGetResponse, is
                // reported as Fail.
                var cle = new ConfigLoadedEventArgs {Result = ConfigLoadedEventArgs.StatusResult.Fail};
                rs.FireConfigLoadedEvent(cle);

                SLogger.LogException(ex);
            }
        }

        private static void ConfigReadCallBack(IAsyncResult asyncResult)
        {
            try
            {
                var rs = (RequestState) asyncResult.AsyncState;
                Stream responseStream = rs.ResponseStream;
                int read = responseStream.EndRead(asyncResult);
                if (read > 0)
                {
                    var charBuffer = new Char[BufferSize];
                    int len = 0;
                    if (rs.StreamDecode != null)
                    {
                        // The per-request decoder carries an incomplete UTF-8 sequence over to the
                        // next chunk.
                        len = rs.StreamDecode.GetChars(rs.BufferRead, 0, read, charBuffer, 0);
                    }

                    rs.RequestData.Append(charBuffer, 0, len);
                    if (rs.BufferRead != null)
                    {
                        responseStream.BeginRead(rs.BufferRead, 0, BufferSize, ConfigReadCallBack,
                                                 rs);
                    }
                }
                else
                {
                    // At the end of the body the text is parsed, or reported as Fail if it is
                    // empty; in both cases the stream is closed afterwards.
                    if (rs.RequestData.Length > 0)
                    {
                        ProcessConfigResp(rs);
                    }
                    else
                    {
                        rs.FireConfigLoadedEvent(new ConfigLoadedEventArgs { Result = ConfigLoadedEventArgs.StatusResult.Fail });
                    }

                    responseStream.Close();
                }
            }
            catch (Exception ex)
            {
                SLogger.LogException(ex);
                Console.WriteLine(ex);
                var rs = (RequestState) asyncResult.AsyncState;
                // The flag stops a second event when the failure came after a result was already
                // reported, for example when a handler threw or closing the stream failed.
                if (!rs.ConfigLoadedEventFired)
                {
                    rs.FireConfigLoadedEvent(new ConfigLoadedEventArgs { Result = ConfigLoadedEventArgs.StatusResult.Fail });
                }
                rs.ResponseStream.Close();
            }
        }

        private static void ProcessConfigResp(RequestState rs)
        {
            try
            {
                var cle = new ConfigLoadedEventArgs { Result = ConfigLoadedEventArgs.StatusResult.Ok };

                string strContent = rs.RequestData.ToString();

                // Without a Configuration element the reply is treated as an error text. The
                // checks run in sequence and each match replaces the one before, so the last
                // matching phrase wins: a text with both "Incorrect login" and "at the moment"
                // yields SessionTimePeriodBan. With no match the result stays Fail.
                int idx = strContent.IndexOf("<Configuration", StringComparison.InvariantCultureIgnoreCase);
                if (idx < 0)
                {
                    var failArgs = new ConfigLoadedEventArgs {Result = ConfigLoadedEventArgs.StatusResult.Fail};
                    if (strContent.IndexOf("Incorrect login", StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        failArgs = new ConfigLoadedEventArgs { Result = ConfigLoadedEventArgs.StatusResult.IncorrectLogin };
                    }

                    if (strContent.IndexOf("Access denied", StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        failArgs = new ConfigLoadedEventArgs { Result = ConfigLoadedEventArgs.StatusResult.MobileDenied };
                    }

                    if(strContent.IndexOf("limit of simultaneous connections", StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        failArgs = new ConfigLoadedEventArgs { Result = ConfigLoadedEventArgs.StatusResult.SessionLimitExcess };
                    }

                    if(strContent.IndexOf("at the moment", StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        failArgs = new ConfigLoadedEventArgs { Result = ConfigLoadedEventArgs.StatusResult.SessionTimePeriodBan };
                    }

                    rs.FireConfigLoadedEvent(failArgs);
                    return;
                }

                string strContentConfiguration = strContent.Substring(idx);
                var confReader = XmlReader.Create(new StringReader(strContentConfiguration));
                var serverConfig = new ServerConfig();
                var xmlHelper = new XmlHelper(strContentConfiguration);

                // These four reads share one forward-only reader and must stay in this order.
                // Servers and channels are found with ReadToFollowing, but the root security
                // object and the user group are found with ReadToNextSibling, so they are only
                // picked up when they follow the element before them at the same level.
                ReadServers(confReader, serverConfig.Servers, xmlHelper.NameSpace);
                ReadChannels(confReader, serverConfig.AvailableChannels);
                ReadSecObjects(confReader, serverConfig.RootSecObject);
                serverConfig.UserGroup = ReadUserGroup(confReader, xmlHelper.NameSpace);

                // A null permission counts as allowed; only an explicit false stops loading, with
                // MobileDenied and no ServerConfig.
                if (!(serverConfig.UserGroup.CanGetTranscodedVideoFromMobileServer ?? true))
                {
                    rs.FireConfigLoadedEvent(new ConfigLoadedEventArgs
                                                  {
                                                      Result = ConfigLoadedEventArgs.StatusResult.MobileDenied
                                                  });
                    return;
                }
                
                confReader.Close();
                cle.ServerConfig = serverConfig;
                
                // Only this path delivers a ServerConfig, and its status is Ok.
                rs.FireConfigLoadedEvent(cle);
            }
            catch (Exception ex)
            {
                // Any parse error, such as a malformed Guid or Base64 value in a channel, ends
                // here and is reported as Fail unless a result was already fired.
                SLogger.LogException(ex);
                if (!rs.ConfigLoadedEventFired)
                {
                    rs.FireConfigLoadedEvent(new ConfigLoadedEventArgs { Result = ConfigLoadedEventArgs.StatusResult.Fail });
                }
            }
        }

        /// <summary>
        /// ReadOuterXml copies the whole Servers element and moves the main reader past it, so the
        /// later reads continue after it. Each ServerInfo is deserialized on its own: entries that
        /// fail to deserialize are skipped, and for a repeated Id the first entry is kept.
        /// </summary>
        private static void ReadServers(XmlReader confReader, Dictionary<Guid, XmlServerInfo> servers, string nameSpace)
        {
            if (!confReader.ReadToFollowing("Servers"))
            {
                return;
            }

            // Read all servers.
            var serversReader = XmlReader.Create(new StringReader(confReader.ReadOuterXml().Trim(new[] { ' ', '\n' })));
            while (serversReader.ReadToFollowing("ServerInfo"))
            {
                string strContentServerInfo = serversReader.ReadOuterXml();
                var serSrvInfo = new XmlSerializer(typeof(XmlServerInfo), nameSpace);
                var serverInfoReader = XmlReader.Create(new StringReader(strContentServerInfo));
                if (serSrvInfo.CanDeserialize(serverInfoReader))
                {
                    var serverInfo = serSrvInfo.Deserialize(serverInfoReader) as XmlServerInfo;
                    if (serverInfo != null && !servers.ContainsKey(serverInfo.Id))
                    {
                        servers.Add(serverInfo.Id, serverInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the security object tree without recursion, using two stacks kept in step: the XML
        /// text of a node and the object it fills are pushed and popped together. Starting from
        /// rootSecObject, each pass handles one node and pushes that node's children, so the tree
        /// is filled depth-first until both stacks are empty.
        /// </summary>
        private static void ReadSecObjects(XmlReader confReader, XmlSecObjectInfo rootSecObject)
        {
            if (rootSecObject == null)
            {
                rootSecObject = new XmlSecObjectInfo();
            }

            if (!confReader.ReadToNextSibling("RootSecurityObject"))
            {
                return;
            }

            var strRootSecObject = confReader.ReadOuterXml().Trim(new[] { ' ', '\n' });

            var strSecObjectInfosStack = new Stack<string>();
            strSecObjectInfosStack.Push(strRootSecObject); // strings stack
            var secObjectInfosStack = new Stack<XmlSecObjectInfo>();
            secObjectInfosStack.Push(rootSecObject); // object stack

            while (strSecObjectInfosStack.Count > 0)
            {
                ReadNextSecObject(strSecObjectInfosStack, secObjectInfosStack);
            }
        }

        private static void ReadNextSecObject(Stack<string> strInfos, Stack<XmlSecObjectInfo> objects)
        {
            // Both stacks must be popped together; popping only one would pair a node's XML with
            // the wrong object.
            XmlSecObjectInfo rso = objects.Pop();
            var strInfo = strInfos.Pop();
            var infoReader = XmlReader.Create(new StringReader(strInfo));
            
            if (infoReader.ReadToFollowing("ChildSecurityObjects"))
            {
                var childObjectsReader = XmlReader.Create(new StringReader(infoReader.ReadOuterXml().Trim(new[] { ' ', '\n' })));

                while (childObjectsReader.ReadToFollowing("SecObjectInfo"))
                {
                    var secObjInfo = new XmlSecObjectInfo();
                    rso.ChildSecObjects.Add(secObjInfo);

                    secObjInfo.Name = childObjectsReader.GetAttribute("Name");
                    Guid secObjId;
                    // An Id that does not parse leaves Guid.Empty.
                    Guid.TryParse(childObjectsReader.GetAttribute("Id"), out secObjId);
                    secObjInfo.Id = secObjId;

                    // ReadOuterXml consumes the child's whole subtree, so nested SecObjectInfo
                    // elements are not visited here; they are found later, when the child's own
                    // text is popped. Children are attached to the parent in document order,
                    // although the stack handles them last-first.
                    string strSecObject = childObjectsReader.ReadOuterXml();
                    objects.Push(secObjInfo); // object stack
                    strInfos.Push(strSecObject); // strings stack
                }
            }

            // The search continues after the consumed ChildSecurityObjects element. Each ChannelId
            // is added, with Guid.Empty for text that does not parse.
            if (infoReader.ReadToFollowing("ChildChannels"))
            {
                var childChannelsReader = XmlReader.Create(new StringReader(infoReader.ReadOuterXml().Trim(new[] {' ', '\n'})));

                while (childChannelsReader.ReadToFollowing("ChannelId"))
                {
                    Guid channelId;
                    Guid.TryParse(childChannelsReader.ReadElementContentAsString(), out channelId);
                    rso.ChildChannels.Add(channelId);
                }
            }
        }

        /// <summary>
        /// A missing UserGroup element yields a new group with a random Id and all rights set; a
        /// present one that fails to deserialize yields null.
        /// </summary>
        private static UserGroup ReadUserGroup(XmlReader confReader, string nameSpace)
        {
            UserGroup ret = null;
            
            if (confReader.ReadToNextSibling("UserGroup"))
            {
                string strAllowedRights = confReader.ReadOuterXml().Trim(new[] { ' ', '\n' });

                var serUserGroup = new XmlSerializer(typeof(UserGroup), nameSpace);
                var userGroupReader = XmlReader.Create(new StringReader(strAllowedRights));
                
                if (serUserGroup.CanDeserialize(userGroupReader))
                {
                    ret = serUserGroup.Deserialize(userGroupReader) as UserGroup;
                }
            }
            else
            {
                ret = new UserGroup { Id = Guid.NewGuid() };
                ret.SetAllRights();
            }
            return ret;
        }

        private static void ReadChannels(XmlReader confReader, List<ChannelDescription> availableChannels)
        {
            // Read all channels.
            if (!confReader.ReadToFollowing("Channels"))
            {
                return;
            }

            IUtils utils = PlatformDependentCreator.Instance.GetUtils();
            var channelsReader = XmlReader.Create(new StringReader(confReader.ReadOuterXml().Replace("\r", "\r\n")));
            while (channelsReader.ReadToFollowing("ChannelInfo"))
            {
                //не показываем отключенные камеры в списке камер
                if (channelsReader.GetAttribute("IsDisabled") != "false")
                {
                    // Only the exact value "false" keeps a channel, so a missing or differently
                    // cased attribute also skips it.
                    continue;
                }

                string strId = channelsReader.GetAttribute("Id");
                
                // Guid.Parse throws on a missing or malformed Id or AttachedToServer, which aborts
                // the whole configuration with Fail. Each flag is true only for the exact text
                // "true".
                var channel = new ChannelDescription
                {
                    Id = Guid.Parse(strId),
                    Name = channelsReader.GetAttribute("Name"),
                    Description = UnescapeString(channelsReader.GetAttribute("Description")),
                    DeviceInfo = channelsReader.GetAttribute("DeviceInfo"),
                    AttachedToServer = Guid.Parse(channelsReader.GetAttribute("AttachedToServer")),
                    AllowedArchive = channelsReader.GetAttribute("AllowedArchive") == "true",
                    IsArchivingEnabled = channelsReader.GetAttribute("IsArchivingEnabled") == "true",
                    IsSoundOn = channelsReader.GetAttribute("IsSoundOn") == "true",
                    IsSoundArchivingEnabled = channelsReader.GetAttribute("IsSoundArchivingEnabled") == "true",
                    IsPtzOn = channelsReader.GetAttribute("IsPtzOn") == "true",
                };
                
                // ReadInnerXml takes this channel's child elements and moves the channel reader
                // past the element.
                var xmlStreamInfo = XmlReader.Create(new StringReader(channelsReader.ReadInnerXml().Trim(new[] { ' ', '\n' })));
                while (xmlStreamInfo.ReadToFollowing("StreamInfo"))
                {
                    VideoStreamFormats streamFormat;
                    string strType = xmlStreamInfo.GetAttribute("StreamType");
                    string strFormat = xmlStreamInfo.GetAttribute("StreamFormat");
                    if (utils.TryParseEnum(strFormat, out streamFormat))
                    {
                        // A StreamType of "Main" sets the main stream; any other value, a missing
                        // one included, sets the alternative stream. A later StreamInfo of the
                        // same type overwrites an earlier one, and a format or rotation mode that
                        // does not parse leaves the field unchanged.
                        if (strType == "Main")
                        {
                            channel.MainStreamFormat = streamFormat;
                        }
                        else
                        {
                            channel.AlternativeStreamFormat = streamFormat;
                        }
                    }

                    RotationModes rMode;
                    string strRotationMode = xmlStreamInfo.GetAttribute("RotationMode");
                    if (utils.TryParseEnum(strRotationMode, out rMode))
                    {
                        if (strType == "Main")
                        {
                            channel.MainStreamRotationMode = rMode;
                        }
                        else
                        {
                            channel.AltStreamRotationMode = rMode;
                        }
                    }
                }
                availableChannels.Add(channel);
            }
        }

        /// <summary>
        /// Decodes Base64 text into a UTF-8 string. Null or empty input gives an empty string, and
        /// malformed Base64 throws.
        /// </summary>
        private static string UnescapeString(string str)
        {
            if(!string.IsNullOrEmpty(str))
            {
                byte[] bytes = Convert.FromBase64String(str);
                return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }
            return string.Empty;
        }

        #endregion

        #region Class - RequestState

        /// <summary>
        /// State for one config request, passed between the callbacks. Its event holds the loader's
        /// subscribers as they were when the request started.
        /// </summary>
        private class RequestState
        {
            #region Properties

            public object Object;
            public readonly StringBuilder RequestData;
            public readonly byte[] BufferRead;

            public WebRequest Request;
            public Stream ResponseStream;
            public readonly Decoder StreamDecode = Encoding.UTF8.GetDecoder();
            public bool ConfigLoadedEventFired;

            #endregion

            #region Events

            public event EventHandler<ConfigLoadedEventArgs> ConfigLoadedEvent;

            #endregion

            #region Constructors and Destructors

            public RequestState()
            {
                BufferRead = new byte[BufferSize];
                RequestData = new StringBuilder(string.Empty);
                Request = null;
                ResponseStream = null;
            }

            #endregion

            #region Methods

            /// <summary>
            /// The flag is set before handlers run, so a handler that throws still counts as
            /// reported.
            /// </summary>
            public void FireConfigLoadedEvent(ConfigLoadedEventArgs args)
            {
                ConfigLoadedEventFired = true;
                if (ConfigLoadedEvent != null)
                {
                    ConfigLoadedEvent(Object, args);
                }
            }

            #endregion
        }

        #endregion
    }

    internal class WebClientConfigLoader : ConfigLoader
    {
        #region Fields

        private const string ClientType = "webclient";

        #endregion

        #region Methods

        protected override string GetWhoAmI()
        {
            return ClientType;
        }

        #endregion
    }

    internal class WinPhoneConfigLoader : ConfigLoader
    {
        #region Fields

        private const string ClientType = "winphone";

        #endregion

        #region Methods

        protected override string GetWhoAmI()
        {
            return ClientType;
        }

        #endregion
    }

    internal class ConfigLoaderFactory : IConfigLoaderFactory
    {
        #region Methods

        public IConfigLoader GetConfigLoader()
        {
            return new WebClientConfigLoader();
        }

        #endregion
    }

    internal class WinPhoneConfigLoaderFactory : IConfigLoaderFactory
    {
        #region Methods

        public IConfigLoader GetConfigLoader()
        {
            return new WinPhoneConfigLoader();
        }

        #endregion
    }


    public class ConfigLoadedEventArgs : EventArgs
    {
        /// <summary>
        /// Ok comes only with a parsed ServerConfig. The other values come from error texts in the
        /// reply; MobileDenied also comes from an explicit user-group denial, and Fail covers every
        /// other error.
        /// </summary>
        public enum StatusResult
        {
            Ok,
            Fail,
            IncorrectLogin,
            MobileDenied,
            SessionTimePeriodBan,
            SessionLimitExcess,
        }

        #region Properties

        public StatusResult Result;
        public ServerConfig ServerConfig;

        #endregion
    }
}
