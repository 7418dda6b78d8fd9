/*
 * Sends an update to the server's data endpoint as an asynchronous POST. Start builds the URL with
 * escaped login, password, session and user type, and then begins getting the request stream. The
 * stream callback writes the query parameter string as the body and begins getting the response,
 * which is closed unread. Callback errors are logged and not rethrown; Start returns before
 * anything is sent, and no result reaches the caller.
 */
namespace CydaTra
{
    using System;
    using System.IO;
    using System.Net;
    using Utils;

    public class UpdateRequest
    {
        #region Nested types

        private class RequestState
        {
            public string QueryParamsString;

            public WebRequest Request;
        }

        #endregion

        public void Start(string serverUri, string username, string password, Guid sessionId, string queryParamsString, string userType)
        {
            if (!serverUri.StartsWith("http"))
            {
                serverUri = "http://" + serverUri;
            }
            // Null login, password or user type become empty strings before escaping.
            var webreq = (HttpWebRequest)WebRequestFactory.Create(new Uri(string.Format("{0}/data?login={1}&password={2}&update=1&session={3}&usertype={4}",
                                                                                 serverUri, Uri.EscapeDataString(username ?? string.Empty), Uri.EscapeDataString(password ?? string.Empty),
                                                                                 sessionId, Uri.EscapeDataString(userType ?? string.Empty))));
            webreq.Method = "POST";
            var state = new RequestState { Request = webreq, QueryParamsString = queryParamsString };
            webreq.BeginGetRequestStream(OngetUpdateRequestStream, state);
        }

        private static void OngetUpdateRequestStream(IAsyncResult result)
        {
            try
            {
                // Any other async state ends the callback without doing anything.
                if (!(result.AsyncState is RequestState))
                    return;
                var state = result.AsyncState as RequestState;
                WebRequest webRequest = state.Request;
                // Closing the writer also closes the request stream, which must happen before the
                // response is requested.
                var writer = new StreamWriter(webRequest.EndGetRequestStream(result));

                writer.Write(state.QueryParamsString);
                writer.Flush();
                writer.Close();
                webRequest.BeginGetResponse(UpdateResponseReady, webRequest);
            }
            catch (Exception e)
            {
                SLogger.LogException(e);
            }
        }

        /// <summary>
        /// Only the response's success matters; it is closed at once so the connection is released.
        /// </summary>
        private static void UpdateResponseReady(IAsyncResult asyncResult)
        {
            try
            {
                ((WebRequest)asyncResult.AsyncState).EndGetResponse(asyncResult).Close();
            }
            catch (Exception e)
            {
                SLogger.LogException(e);
            }
        }
    }
}
