/*
 * Provides shared helpers: timestamp and enum parsing for each platform behind IUtils, queues of
 * frames passed between threads, an isolated-storage log store, a factory for web requests that
 * carry an optional RelayState cookie, and reading the root namespace of XML text. Each
 * IUtilsFactory returns a new utils object. WebSlUtils also accepts a binary timestamp, while
 * WinPhoneUtils parses only the string forms. FrameQueue pairs its queue with a ManualResetEvent
 * that stays signalled while items wait, and VideoSoundQueue replaces the size limit with a rule
 * based on key frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Browser;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using CydaTra.ConfigObjects;
using CydaTra.BrirarelManagerFiles;
namespace CydaTra.Utils {
	internal abstract class BaseUtils : IUtils {
		public abstract bool TryParseEnum<TEnum>(string value, out TEnum result) where TEnum : struct;
		public abstract DateTime ParseTimestamp(string binaryTimestamp, string zonedTimeStamp, string timestamp);
		/// <summary>
		/// Tries the format with milliseconds first, then the one with seconds only, both read as
		/// UTC; if both strings are empty or fail to parse, the current UTC time is returned and
		/// callers never see an exception.
		/// </summary>
		protected static DateTime ParseStringTimestamp(string zonedTimeStamp, string timestamp) {
			var res = false;
			var dt = DateTime.UtcNow;
			if (string.IsNullOrEmpty(zonedTimeStamp) == false) {
				try {
					dt = DateTime.ParseExact(zonedTimeStamp, "dd.MM.yyyy H:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
					res = true;
				} catch (Exception ex1) {
					SLogger.LogException(ex1);
				}
			}
			if (res == false && string.IsNullOrEmpty(timestamp) == false) {
				try {
					dt = DateTime.ParseExact(timestamp, "dd.MM.yyyy H:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
					res = true;
				} catch (Exception ex1) {
					SLogger.LogException(ex1);
				}
			}
			if (res == false) {
				dt = DateTime.UtcNow;
			}
			return dt;
		}
	}
	public class FrameQueue<T> {
		public FrameQueue(int maxItemNumber = 10) {
			MaxItemsNumber = maxItemNumber;
		}
		protected readonly int MaxItemsNumber;
		protected readonly Queue<T> Queue = new Queue<T>();
		protected readonly object QueueLocker = new object();
		/// <summary>
		/// Set by Enqueue and reset when Dequeue or Clear empties the queue, so a consumer can
		/// block until a frame arrives.
		/// </summary>
		public virtual WaitHandle GetWaitHandle() {
			return _wh;
		}
		/// <summary>
		/// Trimming runs before the new frame goes in, so with the default limit of 10 the queue
		/// can hold 11 frames after this call.
		/// </summary>
		public virtual void Enqueue(T frame) {
			lock (QueueLocker) {
				ShrinkQueue();
				Queue.Enqueue(frame);
				_wh.Set();
			}
		}
		/// <summary>
		/// Returns default(T) when the queue is empty instead of throwing.
		/// </summary>
		public virtual T Dequeue() {
			lock (QueueLocker) {
				var res = default(T);
				if (Queue.Count > 0) {
					res = Queue.Dequeue();
				}
				if (Queue.Count == 0) {
					_wh.Reset();
				}
				return res;
			}
		}
		/// <summary>
		/// Removes the head only if condition accepts it; otherwise frame holds the head that
		/// stayed in the queue, or default when the queue is empty.
		/// </summary>
		public virtual bool TryDequeue(Predicate<T> condition, out T frame) {
			frame = default(T);
			lock (QueueLocker) {
				if (Queue.Count <= 0) {
					return false;
				}
				frame = Queue.Peek();
				if (condition(frame) == false) {
					return false;
				}
				frame = Queue.Dequeue();
			}
			return true;
		}
		/// <summary>
		/// Drops the oldest frames until at most MaxItemsNumber remain and reports whether any were
		/// dropped.
		/// </summary>
		protected virtual bool ShrinkQueue() {
			var res = false;
			while (Queue.Count > MaxItemsNumber) {
				lock (QueueLocker) {
					Queue.Dequeue();
				}
				res = true;
			}
			return res;
		}
		public int Count {
			get {
				return Queue.Count;
			}
		}
		private readonly ManualResetEvent _wh = new ManualResetEvent(false);
		public void Clear() {
			lock (QueueLocker) {
				Queue.Clear();
				_wh.Reset();
			}
		}
	}
	public class VideoSoundQueue: FrameQueue<BrirarelManagerFiles.FrameInfo> {
		private int CountIndependentFrames() {
			lock (QueueLocker) {
				return Queue.Count(fi => fi.IsIndependantFrame());
			}
		}
		/// <summary>
		/// Ignores MaxItemsNumber: once two or more key frames are queued, everything before the
		/// newest key frame is removed, e.g. N K N K N becomes K N; with one key frame or none,
		/// nothing is dropped.
		/// </summary>
		protected override bool ShrinkQueue() {
			var res = false;
			//Считаем количество ключевых кадров
			var countIndependentFrames = CountIndependentFrames();
			var canClear = countIndependentFrames > 1;
			lock (QueueLocker) {
				while (canClear) {
					// проверяем первый элемент в очереди
					var fi = Queue.Peek();
					if (fi.IsIndependantFrame() == false) {
						// если не ключевой кадр - уничтожаем
						Queue.Dequeue();
						res = true;
					} else // это ключевой кадр
					  {
						// остається только один ключевой кадр - прерываем очистку
						// сразу уменьшим колличество ключевых кадров, чтобы не выполнять упрощенный подсчет
						if ((--countIndependentFrames) < 1) {
							canClear = false;
						} else {
							// уничтожаем его
							Queue.Dequeue();
							res = true;
						}
					}
				}
				return res;
			}
		}
		public VideoSoundQueue()
			: base(10)
			 {
		}
	}
	public class SLogger {
		#region SLogger Store
		private static readonly object LockObject = new object();
		private static string _logFileName;
		#endregion SLogger Store
		#region SLogger implementation
		/// <summary>
		/// Creates a log file in isolated storage, named by the local date and time, and writes the
		/// current time into it.
		/// </summary>
		private static void LoadLog() {
			try {
				using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {
					_logFileName = DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss") + ".txt";
					using (var isfs = store.CreateFile(_logFileName)) {
						var fileW = new StreamWriter(isfs);
						fileW.Write(DateTime.Now);
						fileW.Close();
					}
				}
			} catch (Exception e) {
				Console.WriteLine(e);
			}
		}
		public static void LogDebug(string msg) {
		}
		public static void Log(string msg) {
		}
		public static void LogException(Exception ex) {
		}
		/// <summary>
		/// Keeps at least 100 KB free. It first asks for a quota at which free space becomes
		/// IntialQuota, because the new quota minus the used space works out to exactly 1000 KB. If
		/// the request is refused, it deletes files until there is enough space, and any exception
		/// is swallowed.
		/// </summary>
		private static void CheckStore() {
			try {
				using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {
					const int MinFreeSpace = 100*1024;
					// если ничего не изменить, то выделяется 1МБ
					const int IntialQuota = 1000*1024;
					if (store.AvailableFreeSpace < MinFreeSpace) {
						if (store.IncreaseQuotaTo(store.Quota + IntialQuota - store.AvailableFreeSpace) == false) {
							var files = store.GetFileNames();
							while (store.AvailableFreeSpace < MinFreeSpace) {
								// не получилось увеличить место на диске
								// удаляем самые старые файлы, но оставляем одни из всострых 
								if (files.Length < 3) {
									return;
								}
								// Names made by LoadLog sort in time order; the first file is kept
								// and the second removed, and the loop stops once fewer than three
								// files remain.
								Array.Sort(files);
								store.DeleteFile(files[1]);
								files = store.GetFileNames();
							}
						}
					}
				}
			} catch (Exception) {
			}
		}
		#endregion SLogger implementation
	}
	public static class WebRequestFactory {
		public static String RelayState { get; set; }
		public static WebRequest Create(string uriString) {
			return Create(new Uri(uriString));
		}
		/// <summary>
		/// The cast requires an HTTP request; when RelayState is set, a new CookieContainer carries
		/// a RelayState cookie scoped to this URI.
		/// </summary>
		public static WebRequest Create(Uri uri) {
			var res = (HttpWebRequest)WebRequest.Create(uri);
			if (string.IsNullOrEmpty(RelayState)) {
				return res;
			}
			res.CookieContainer = new CookieContainer();
			var cookie = new Cookie("RelayState", RelayState);
			res.CookieContainer.Add(uri, cookie);
			return res;
		}
		public static WebClient CreateWebClient() {
			return new FactoryWebClient();
		}
		/// <summary>
		/// Makes WebClient requests go through Create so that they carry the RelayState cookie too.
		/// </summary>
		private class FactoryWebClient : WebClient {
			protected override WebRequest GetWebRequest(Uri address) {
				return Create(address);
			}
		}
	}
	internal class WebSlUtils : BaseUtils {
		public override bool TryParseEnum<TEnum>(string value, out TEnum result) {
			// Case-insensitive, and returns false instead of throwing on an unknown name.
			return Enum.TryParse(value, true, out result);
		}
		public override DateTime ParseTimestamp(string binaryTimestamp, string zonedTimeStamp, string timestamp) {
			var dt = DateTime.UtcNow;
			// если это возможно получаем один из вариантов дат, если нет - то текущее время
			// приоритет: 1. binaryTimestamp, 2. zonedTimeStamp, 3. timestamp
			if (TryParseBinaryTimestamp(binaryTimestamp, ref dt)) {
				return dt;
			}
			return ParseStringTimestamp(zonedTimeStamp, timestamp);
		}
		protected bool TryParseBinaryTimestamp(string binaryTimestamp, ref DateTime res) {
			if (string.IsNullOrEmpty(binaryTimestamp) == false) {
				try {
					// Expects the long produced by DateTime.ToBinary; a bad string is logged and
					// the string formats are tried next.
					res = DateTime.FromBinary(long.Parse(binaryTimestamp));
					return true;
				} catch (Exception ex1) {
					SLogger.LogException(ex1);
				}
			}
			return false;
		}
	}
	internal class WebSlUtilsFactory : IUtilsFactory {
		#region Implementation of IUtilsFactory
		public IUtils GetUtils() {
			return new WebSlUtils();
		}
		#endregion Implementation of IUtilsFactory
	}
	internal class WinPhoneUtils : BaseUtils {
		public override bool TryParseEnum<TEnum>(string value, out TEnum result) {
			result = default(TEnum);
			try {
				// Case-insensitive; any exception, including one for an unknown name, turns into
				// false with result left at default.
				result = (TEnum)Enum.Parse(typeof(TEnum), value, true);
			} catch (Exception) {
				return false;
			}
			return true;
		}
		public override DateTime ParseTimestamp(string binaryTimestamp, string zonedTimeStamp, string timestamp) {
			// The binary timestamp is ignored here.
			return ParseStringTimestamp(zonedTimeStamp, timestamp);
		}
	}
	internal class WinPhoneUtilsFactory : IUtilsFactory {
		#region Implementation of IUtilsFactory
		public IUtils GetUtils() {
			return new WinPhoneUtils();
		}
		#endregion Implementation of IUtilsFactory
	}
	public class XmlHelper {
		/// <summary>
		/// XDocument.Parse throws on malformed text, so construction fails instead of producing a
		/// helper.
		/// </summary>
		public XmlHelper(string xmlText) {
			_xDocument = XDocument.Parse(xmlText);
			_nameSpace = ParseXmlNamespace();
		}
		private readonly XDocument _xDocument;
		private readonly string _nameSpace;
		public string NameSpace {
			get {
				return _nameSpace;
			}
		}
		/// <summary>
		/// Reads only the root's literal xmlns attribute and gives an empty string when there is no
		/// root or no default namespace.
		/// </summary>
		private string ParseXmlNamespace() {
			if (_xDocument.Root == null) {
				return string.Empty;
			}
			var res = _xDocument.Root.Attribute("xmlns");
			if (res != null) {
				return res.Value;
			}
			return string.Empty;
		}
	}
}
