/*
 * Tracks whether the server can be reached by polling it on a platform timer. When the timer
 * expires, a new thread runs a license check and a SOAP connection check, stores the online flag
 * and exception, and notifies ConnectionStateManager. The timer is then re-armed, so it acts as a
 * one-shot restarted after every check. SOAP calls are bracketed by StopBeforeSoapCall and
 * StartAfterSoapCall so polling pauses while they run. An interval of zero or less disables
 * polling, and IsOnline then reports true. ConnectionStateMonitorHelper reads the interval from
 * settings and starts the singleton.
 */
using System;
using OM = AldeLin.Offline;
using MWS = AldeLin.WebService;
using AldeLin.Utils;

namespace AldeLin.WebService
{
	public class ConnectionStateMonitor
	{
		public static readonly int[] INTERVALS = new[] { 5, 10, 30, 60 };			// in seconds

		/// <summary>
		/// Timeout handed to the SOAP connection check in CheckConnectionReal.
		/// </summary>
		public const int TIME_OUT_SEC = 5;
		public const int TIME_OUT_MSEC = TIME_OUT_SEC * 1000;

		#region Singleton

		private static ConnectionStateMonitor __Instance;

		/// <summary>
		/// Created on first access and then shared by every caller.
		/// </summary>
		public static ConnectionStateMonitor Instance
		{
			get
			{
				if (__Instance == null)
				{
					__Instance = new ConnectionStateMonitor();
				}

				return __Instance;
			}
		}

		#endregion

		private object _Lock = new object();
		private ITimer _Timer;
		private bool _IsOnline;
		private Exception _Exception;
		private int _IntervalSecs;
		/// <summary>
		/// Balance of StopBeforeSoapCall and StartAfterSoapCall calls since Start, and the timer
		/// may start only while it is zero or more: two overlapping calls take it 0 to -2, the
		/// first finish to -1 (timer stays off), the second to 0 (timer restarts).
		/// </summary>
		private int _NumberOfSoapCallStopes;
		private bool _IsRunning;

		public bool IsOnline
		{
			get
			{
				lock (_Lock)
				{
					// While polling is disabled the stored flag is ignored and the connection
					// counts as online.
					if (_IntervalSecs <= 0)
					{
						return true;
					}

					return _IsOnline;
				}
			}
			private set
			{
				lock (_Lock)
				{
					_IsOnline = value;
				}
			}
		}

		public Exception Exception
		{
			get
			{
				lock (_Lock)
				{
					return _Exception;
				}
			}
			private set
			{
				lock (_Lock)
				{
					_Exception = value;
				}
			}
		}

		public int IntervalSecs
		{
			get
			{
				lock (_Lock)
				{
					return _IntervalSecs;
				}
			}
			private set
			{
				lock (_Lock)
				{
					_IntervalSecs = value;
				}
			}
		}

		protected ConnectionStateMonitor()
		{
			_IsOnline = true;
		}

		public void Reset()
		{
			// Reports online, clears the exception and notifies the manager; the timer is left
			// untouched.
			SetConnectionState(true, null);
		}

		public void Start(int intervalSecs, Exception ex)
		{
			Trace.LogInfo("ConnectionStateMonitor::Start: (" + intervalSecs + ")");
			lock (_Lock)
			{
				_IntervalSecs = intervalSecs;
				_NumberOfSoapCallStopes = 0;
				_IsRunning = true;
			}

			// Offline is reported before polling begins only when ex is given; otherwise the
			// current state is kept.
			if (ex != null)
			{
				SetConnectionState(false, ex);
			}

			StartTimer();
		}

		public void StartAfterSoapCall(bool afterSuccessfullSoapCall, Exception ex, bool changeState)
		{
			Trace.LogInfo("ConnectionStateMonitor::StartAfterSoapCall: (" + afterSuccessfullSoapCall + ", ex = " + ex + " )");
			if (changeState)
			{
				SetConnectionState(afterSuccessfullSoapCall, ex);
			}

			lock (_Lock)
			{
				_NumberOfSoapCallStopes++;
				// StartTimer takes _Lock again; C# locks are re-entrant on the same thread, so
				// this cannot deadlock.
				StartTimer();				
			}
		}

		private void StartTimer()
		{
			Trace.LogInfo("ConnectionStateMonitor::StartTimer");
			int intervalSecs;
			lock (_Lock)
			{
				if (_NumberOfSoapCallStopes < 0 || !_IsRunning)
				{
					return;
				}

				// Copied under the lock so the queued start uses the value read now, e.g. 30 s
				// becomes 30000 ms.
				intervalSecs = _IntervalSecs;
				if (intervalSecs <= 0)
				{
					return;
				}

                if (_Timer == null)
				{
					_Timer = MNPlatform.Inst.CreateTimer();
				}
			}

			MNPlatform.Inst.BeginInvoke(() =>
			{
				_Timer.Start(OnTimerExpired, intervalSecs * 1000);
			});

			Trace.LogInfo("ConnectionStateMonitor::StartTimer: timer started");
		}

		public void SetInterval(int intervalSecs)
		{
			lock (_Lock)
			{
				if (_IntervalSecs == intervalSecs)
				{
					return;
				}

				Trace.LogInfo("ConnectionStateMonitor::SetInterval: interval changed to " + intervalSecs);
				int oldValue = _IntervalSecs;

				_IntervalSecs = intervalSecs;
                // Disabled to positive starts the timer and positive to disabled stops it; between
                // two positive values, e.g. 10 to 30, the new value applies at the next
                // StartTimer.
                if (oldValue <= 0)
				{
					StartTimer();
				}
				else if (_IntervalSecs <= 0)
				{
					StopTimer();
				}
			}
		}

		public void Stop()
		{
			Trace.LogInfo("ConnectionStateMonitor::Stop");
			lock (_Lock)
			{
				// A zero interval also makes IsOnline report true and a pending OnTimerExpired
				// return without checking.
				_IntervalSecs = 0;
				_IsRunning = false;

				StopTimer();
			}
		}

		public void StopBeforeSoapCall()
		{
			Trace.LogInfo("ConnectionStateMonitor::StopTimer");
			lock (_Lock)
			{
				// Only the outermost pause stops the timer, yet the counter drops on every call.
				if (_NumberOfSoapCallStopes >= 0 && _IsRunning)
				{
					StopTimer();
				}

				_NumberOfSoapCallStopes--;
			}
		}

		/// <summary>
		/// Runs synchronously on the caller's thread; errors reach the caller and stored state is
		/// unchanged.
		/// </summary>
		public static void CheckNow()
		{
			CheckConnectionReal();
		}

		private void StopTimer()
		{
			Trace.LogInfo("ConnectionStateMonitor::StopTimer:");

			if (_Timer == null)
			{
				return;
			}

			MNPlatform.Inst.BeginInvoke(() =>
			{
				_Timer.Stop();
			});
		}

		private void OnTimerExpired()
		{
			Trace.LogInfo("ConnectionStateMonitor::OnTimerExpired");
			lock (_Lock)
			{
				if (_IntervalSecs <= 0)
				{
					Trace.LogInfo("ConnectionStateMonitor::OnTimerExpired: interval = " + _IntervalSecs);
					return;
				}

				// The timer is re-armed in CheckConnection's finally block, not here.
				MNPlatform.Inst.StartThread(() =>
				{
					CheckConnection();
				});
			}
		}

		private void CheckConnection()
		{
			try
			{
				// Any exception from the license or SOAP check marks offline; a normal return,
				// including no session or no SOAP caller, marks online.
				CheckConnectionReal();
				SetConnectionState(true, null);
			}
			catch (Exception ex)
			{
				Trace.LogError(ex);
				SetConnectionState(false, ex);
			}
			finally
			{
				StartTimer();
			}
		}

		private static void CheckConnectionReal()
		{
			SessionManager session = SessionManager.Instance;
			if (session == null)
			{
				return;
			}

			ConfigurationDownloader downloader = new ConfigurationDownloader(null, session.LoginConfiguration, session.O365AuthResult);
			downloader.LicenseHandling(true);
			Caller.SOAPCaller caller = session.SOAPCaller;
			if (caller == null)
			{
				return;
			}

			caller.CheckConnection(TIME_OUT_SEC);
		}

		private void SetConnectionState(bool isOnline, Exception ex)
		{
			lock (_Lock)
			{
				// Flag and exception are set under one hold of _Lock; the manager is told
				// afterwards on every call, even when nothing changed.
				IsOnline = isOnline;
				Exception = ex;
			}

			ConnectionStateManager.Inst.OnConnectionStateChanged(isOnline, ex);
		}
	}

	public static class ConnectionStateMonitorHelper
	{
		public static void Start()
		{
			Start(null);
		}

		public static void Start(Exception ex)
		{
			// Skips starting when ConnectionStateManager reports online calls are impossible.
			if (!ConnectionStateManager.Inst.IsOnlineCallPossible)
			{
				return;
			}

			ConnectionStateMonitor.Instance.Start(GetInterval(), ex);
		}

		public static int GetInterval()
		{
			if (SessionManager.Instance.GeneralSetting.IsConnectionStateMonitoringSetByClient)
			{
				return SessionManager.Instance.SettingsByLogin.LoadSettingInt("ConnMonitoringInterval");
			}

			return SessionManager.Instance.GeneralSetting.ConnectionStateMonitoringInterval;
		}
	}
}
