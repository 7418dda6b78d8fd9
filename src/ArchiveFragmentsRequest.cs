/*
 * Asks every server in a dictionary for the archive fragments of one channel over a time range,
 * and reports each server's parsed reply to a handler. For each server a GET request is started
 * asynchronously. RespCallback opens the response stream, and ReadCallBack reads it in 50 KB
 * chunks, decoding UTF-8 into a StringBuilder and re-arming itself until a zero-length read.
 * ProcessResp then deserializes the collected text. A RequestState object carries the request,
 * buffers, decoder and handler through these callbacks, so each server's request has its own
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Browser;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using CydaTra.Utils;

namespace CydaTra
{
	public class ArchiveFragmentsRequest
	{
	    #region Constants

	    private const int BufferSize = 50 * 1024;

	    #endregion

	    #region Methods

        /// <summary>
        /// Returns as soon as the requests are started. Each server whose reply parses calls the
        /// handler separately on a callback thread, so the handler may run once per server or not
        /// at all. A failure for one server is logged and does not stop the loop.
        /// </summary>
        public void GetArchiveFragmentsAsync(Dictionary<Guid, string> serverUris, string username, string password, Guid channelId, DateTime fromTime, DateTime toTime,
            GotArchiveFragmentsEventHandler gotArchiveFragmentsHandler, string userType)
		{
			foreach (Guid sid in serverUris.Keys)
			{
				try
				{
					string server = serverUris[sid];
					// A bare host-and-port entry gets the http scheme put in front; any value
					// already starting with "http", https included, is left as is.
					if (!server.StartsWith("http"))
                    {
						server = "http://" + server;
					}

                    WebRequest.RegisterPrefix("http://", WebRequestCreator.ClientHttp);
                    WebRequest.RegisterPrefix("http:", WebRequestCreator.ClientHttp);

			        var request =
                        (HttpWebRequest)WebRequestFactory.Create(new Uri(String.Format("{0}/archivefragments?login={1}&password={2}&channelid={3}&fromtime={4}&totime={5}&usertype={6}",
                                                                                             server, Uri.EscapeDataString(username ?? string.Empty), Uri.EscapeDataString(password ?? string.Empty), channelId,
                                                                                             fromTime.ToString("dd.MM.yyyy H:mm:ss.fff"),
                                                                                             toTime.ToString("dd.MM.yyyy H:mm:ss.fff"), Uri.EscapeDataString(userType ?? string.Empty))));

			        var state = new RequestState {Request = request, GotArchiveFragmentsEvent = gotArchiveFragmentsHandler};
			        if (request != null)
                    {
				        request.BeginGetResponse(RespCallback, state);
			        }
				}
				catch (Exception ex)
				{
					SLogger.LogException(ex);
				}
			}
		}


		private static void RespCallback(IAsyncResult ar)
		{
			RequestState rs = (RequestState)ar.AsyncState;
            try
            {
                Stream responseStream = rs.Request.EndGetResponse(ar).GetResponseStream();
                rs.ResponseStream = responseStream;
                if (responseStream != null)
                {
                    responseStream.BeginRead(rs.BufferRead, 0, BufferSize,
                                             ReadCallBack,
                                             rs);
                }
            }
            catch (Exception ex)
            {
                SLogger.LogException(ex);
            }
		}

	    private static void ReadCallBack(IAsyncResult asyncResult)
		{
			try
			{
				RequestState rs = (RequestState)asyncResult.AsyncState;

				Stream responseStream = rs.ResponseStream;
			    int read = responseStream.EndRead(asyncResult);
			    if (read > 0)
			    {
			        var charBuffer = new Char[BufferSize];
			        int len = 0;
			        if (rs.StreamDecode != null)
			        {
			            // The decoder is kept per request, so a multi-byte UTF-8 character split
			            // across two reads is completed on the next read.
			            len = rs.StreamDecode.GetChars(rs.BufferRead, 0, read, charBuffer, 0);
			        }

			        rs.RequestData.Append(charBuffer, 0, len);
			        if (rs.BufferRead != null)
			        {
			            responseStream.BeginRead(rs.BufferRead, 0, BufferSize, ReadCallBack,
			                                     rs);
			        }
			    }
			    else
			    {
			        // A zero-length read marks the end of the body; the stream is closed, and an
			        // empty body produces no handler call.
			        responseStream.Close();
			        if (rs.RequestData.Length > 0)
			        {
			            ProcessResp(rs);
			        }
			    }
			}
			catch (Exception ex)
			{
				SLogger.LogException(ex);
				Console.WriteLine(ex);
				((RequestState)asyncResult.AsyncState).ResponseStream.Close();
			}
		}

		private static void ProcessResp(RequestState rs)
		{
		    string strContent = rs.RequestData.ToString();
		    var xmlHelper = new XmlHelper(strContent);
		    var ser = new XmlSerializer(typeof(FragmentsList), xmlHelper.NameSpace);

		    
		    // Text before the root element, such as an XML declaration, is cut off. The search
		    // ignores case, and if the element is absent nothing is reported.
		    int idx = strContent.IndexOf("<ArchiveFragmentsList", StringComparison.InvariantCultureIgnoreCase);

		    if (idx < 0)
		    {
		        return;
		    }

		    var r = XmlReader.Create(new StringReader(strContent.Substring(idx)));
		    // The reply must match FragmentsList in the namespace that XmlHelper found; a mismatch
		    // or a null result ends silently.
		    if (ser.CanDeserialize(r))
		    {
		        var fList = ser.Deserialize(r) as FragmentsList;
		        if (fList == null)
		        {
		            return;
		        }
		        if(rs.GotArchiveFragmentsEvent != null)
                {
		            // The sender passed to the handler is the private request state, not this
		            // class.
		            rs.GotArchiveFragmentsEvent(rs, new GotArchiveFragmentsEventArgs { Fragments = fList });
		        }
		    }
		}

		#endregion

	    #region Class - RequestState

        /// <summary>
        /// State shared by the three callbacks for one server request; a new instance is created
        /// per server.
        /// </summary>
        private class RequestState
        {
            #region Properties

            public readonly StringBuilder RequestData;
            public readonly byte[] BufferRead;

            public WebRequest Request;
            public Stream ResponseStream;
            public GotArchiveFragmentsEventHandler GotArchiveFragmentsEvent;
            public readonly Decoder StreamDecode = Encoding.UTF8.GetDecoder();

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
        }

        #endregion
    }
}
