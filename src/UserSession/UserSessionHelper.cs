/*
 * Maintains a server-side user session through HTTP GET calls. DeleteUserSession and the
 * timer-driven keep-alive both build a URL carrying the escaped login and password, a fresh GUID
 * and the session id, and hand it to SendRequest. SendRequest runs on a thread-pool thread and
 * receives the reply through callbacks, so neither caller waits for or sees the server's answer;
 * exceptions are passed to SLogger.LogException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Browser;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CydaTra.Utils;
namespace CydaTra.UserSession {
	public class UserSessionHelper {
		private class RequestState {
			public readonly byte[] BufferRead;
			public WebRequest Request;
			public Stream ResponseStream;
			public RequestState() {
				BufferRead = new byte[BufferSize];
				Request = null;
				ResponseStream = null;
			}
		}
		private const int BufferSize = 51200;
		/// <summary>
		/// Ticks every 2 minutes 30 seconds on the dispatcher thread once
		/// StartKeepAliveSessionTimer has run.
		/// </summary>
		private readonly System.Windows.Threading.DispatcherTimer _keepAliveTimer = new System.Windows.Threading.DispatcherTimer {
			Interval = new TimeSpan(0, 0, 2, 30)
		};
		private readonly string _password;
		private readonly string _serverUrl;
		private readonly Guid _userSessionId;
		private readonly string _username;
		public UserSessionHelper(string serverUrl, string username, string password, Guid userSessionId) {
			_username = username;
			_password = password;
			_serverUrl = serverUrl;
			_userSessionId = userSessionId;
		}
		public void DeleteUserSession() {
			// The new GUID in random makes each URL different, even for repeated calls on the same
			// session.
			var requestUrl = string.Format("{0}/delete_session?login={1}&password={2}&random={3}&sessionid={4}", _serverUrl, Uri.EscapeDataString(_username ?? string.Empty), Uri.EscapeDataString(_password ?? string.Empty), Guid.NewGuid(), _userSessionId);
			SendRequest(requestUrl);
			// Keep-alives stop only after the delete has been queued, so the delete request itself
			// may still be in flight.
			_keepAliveTimer.Stop();
		}
		private void UpdateUserSession() {
			var requestUrl = string.Format("{0}/session_keep_alive?login={1}&password={2}&random={3}&sessionid={4}", _serverUrl, Uri.EscapeDataString(_username ?? string.Empty), Uri.EscapeDataString(_password ?? string.Empty), Guid.NewGuid(), _userSessionId);
			SendRequest(requestUrl);
		}
		private void SendRequest(string requestUrl) {
			ThreadPool.QueueUserWorkItem(_ => {
				try {
					// Routes http and https through the client HTTP stack before WebRequestFactory
					// creates the request, which adds the RelayState cookie when one is set.
					WebRequest.RegisterPrefix("http://", WebRequestCreator.ClientHttp);
					WebRequest.RegisterPrefix("http:", WebRequestCreator.ClientHttp);
					WebRequest.RegisterPrefix("https://", WebRequestCreator.ClientHttp);
					WebRequest.RegisterPrefix("https:", WebRequestCreator.ClientHttp);
					var httpWebRequest = (HttpWebRequest)WebRequestFactory.Create(new Uri(requestUrl));
					var requestState = new RequestState {
						Request = httpWebRequest
					};
					if (httpWebRequest != null) {
						httpWebRequest.BeginGetResponse(SessionRespCallback, requestState);
					}
				} catch (Exception ex) {
					SLogger.LogException(ex);
				}
			});
		}
		private static void SessionRespCallback(IAsyncResult ar) {
			var requestState = (RequestState)ar.AsyncState;
			try {
				var responseStream = requestState.Request.EndGetResponse(ar).GetResponseStream();
				requestState.ResponseStream = responseStream;
				if (responseStream != null) {
					// читаем ответ сервера
					responseStream.BeginRead(requestState.BufferRead, 0, BufferSize, result => {
						try {
							responseStream.EndRead(result);
						} catch (Exception ex) {
							SLogger.LogException(ex);
						}
						responseStream.Close();
					}, requestState);
				}
			} catch (Exception ex) {
				SLogger.LogException(ex);
			}
		}
		public void StartKeepAliveSessionTimer() {
			// Each call subscribes another handler, so calling it twice sends two keep-alive
			// requests per tick.
			_keepAliveTimer.Tick += (sender, args) => UpdateUserSession();
			_keepAliveTimer.Start();
		}
	}
}
