/*
 * Static logging helpers stamp each message with the time and managed thread id, e.g.
 * "14:03:07.125: (7): ", and send it by severity number to Debug output and the platform's trace
 * callback. When IsLogToFile is true, messages go to a log file instead. Counters for bytes sent
 * and received are plain static fields kept beside the logging.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Globalization;

namespace AldeLin.Utils
{
	public abstract class Trace
	{
		/// <summary>
		/// Severity numbers run from 1, the most severe, to 5, the least. They are passed to the
		/// platform trace and used as the line prefix in the file.
		/// </summary>
		private const int LOG_TYPE_CRITICAL = 1;
		private const int LOG_TYPE_ERROR = 2;
		private const int LOG_TYPE_WARNING = 3;
		private const int LOG_TYPE_INFO = 4;
		private const int LOG_TYPE_DEBUG = 5;

		/// <summary>
		/// The path is set on the first file write and then kept for the rest of the process,
		/// guarded by __LockObject.
		/// </summary>
		private static string __TraceFilePath;
		private static object __LockObject = new object();

		public static bool TraceDebug = true;

		public static ulong _BytesSent = 0;
		public static ulong _BytesReceived = 0;

		public static void LogToFile(string text)
		{
			lock (__LockObject)
			{
				bool create = false;
				// The first call creates the temp directory if needed, names the file by the
				// current time, e.g. 14_03_07_125.log, and opens it as new; later calls append to
				// it.
				if (__TraceFilePath == null)
				{
					if (!MNPlatform.Inst.SystemFileHelper.IsDirecoryExists(MNPlatform.Inst.FileHelper.GetTempDirectory()))
					{
						MNPlatform.Inst.SystemFileHelper.CreateDirectory(MNPlatform.Inst.FileHelper.GetTempDirectory());
					}
					__TraceFilePath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), DateTime.Now.ToString("HH_mm_ss_fff", CultureInfo.InvariantCulture) + ".log");
					create = true;
				}

				using (var stream = MNPlatform.Inst.SystemFileHelper.OpenFile(__TraceFilePath, create ? MNFileAccess.WriteNew : MNFileAccess.WriteAppend))
				{
					var writer = new StreamWriter(stream, Encoding.UTF8);
					writer.WriteLine(GetTimePrefix() + text);
					// Flush is required because only the stream is disposed, so text still
					// buffered in the writer would otherwise not reach the file.
					writer.Flush();
				}
			}
		}

		public static void LogError(string error)
		{
			WriteLine(LOG_TYPE_ERROR, GetTimePrefix() + error);
		}

		public static void LogCritical(string error)
		{
			WriteLine(LOG_TYPE_CRITICAL, GetTimePrefix() + error);
		}

		public static void LogWarning(string error)
		{
			WriteLine(LOG_TYPE_WARNING, GetTimePrefix() + error);
		}

		public static void LogError(Exception ex)
		{
			WriteLine(LOG_TYPE_ERROR, GetTimePrefix() + "Exception occured:");
			// The exception text is written on its own line, with no time prefix.
			WriteLine(LOG_TYPE_ERROR, ex.ToString());
		}

		public static void LogInfo(string text, params string[] para)
		{
			if (para == null)
			{
				para = new string[] { };
			}
			// String.Format runs only when arguments are given, so text containing braces and
			// passed without arguments is logged as it stands.
			WriteLine(LOG_TYPE_INFO, GetTimePrefix() + (para.Length > 0 ? String.Format(text, para) : text));
		}

		public static void LogDebug(string text, params string[] para)
		{
			if (!TraceDebug)
			{
				return;	
			}
			if (para == null)
			{
				para = new string[] { };
			}
			WriteLine(LOG_TYPE_DEBUG, GetTimePrefix() + (para.Length > 0 ? String.Format(text, para) : text));
		}

		private static string GetTimePrefix()
		{
			return DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + ": " + GetThreadId();
		}

		private static string GetThreadId()
		{
			return String.Format("({0}): ", Environment.CurrentManagedThreadId);
		}

		public static void LogSQL(string text)
		{
			Debug.WriteLine(GetTimePrefix() + text);
		}

		public static void ResetCounters()
		{
			_BytesReceived = 0;
			_BytesSent = 0;
		}

		public static void IncreaseBytesReceived(long bytes)
		{
			_BytesReceived += (ulong)bytes;
		}

		public static void IncreaseBytesSent(long bytes)
		{
			_BytesSent += (ulong)bytes;
		}

		private static void WriteLine(int logType, String logText)
		{
			if (IsLogToFile)
			{
				LogToFile(String.Format("{0}: {1}", logType, logText));
				return;
			}
			Debug.WriteLine(logText);
			if (MNPlatform.Inst != null)
			{
				MNPlatform.Inst.Trace.Invoke(logType, logText);
			}
		}

		/// <summary>
		/// Returning false keeps WriteLine on the Debug and platform-trace path.
		/// </summary>
		private static bool IsLogToFile
		{
			get
			{
				return false;
			}
		}
	}
}
