/*
 * Runs a SOAP call on a worker thread while watching the shared ConnectionStateMonitor, so a
 * failed connection check can end the wait before the call returns. A stored offline state fails
 * the call at once, unless ForceCall overrides a license or O365 failure. If the call is still
 * pending after the first wait, a connection check runs alongside it and repeats every
 * IntervalSecs. When connectionStateChangedCallNeeded is set, the monitor is stopped before the
 * call and restarted afterwards with the outcome.
 */
using System;
using System.IO;
using AldeLin.Utils;
using AldeLin.WebService.Caller;
using AldeLin.WebService.Exceptions;
using AldeLin.Login;

namespace AldeLin.WebService
{
	public class MonitoredTimeoutServiceCaller
	{
		public StreamReader CallSoap(Func<StreamReader> f, ServiceCallerParam par, bool connectionStateChangedCallNeeded)
		{
			Trace.LogInfo("MonitoredTimeoutSoapCaller: called");
			bool onlineIgnored = false;
			var monitor = ConnectionStateMonitor.Instance;
            // When offline, a stored InvalidLicenseException or O365AuthenticationFailedException
            // is rethrown unless ForceCall is set. Any other stored error, or none, becomes a
            // RequestTimeoutException.
            if (monitor != null && !monitor.IsOnline)
            {
                Trace.LogInfo("MonitoredTimeoutSoapCaller: monitored connection error");
                if (monitor.Exception != null)
				{
                    if (monitor.Exception is InvalidLicenseException || monitor.Exception is O365AuthenticationFailedException)
                    {
                        if (!par.ForceCall)
                        {
                            throw monitor.Exception;
                        }
						// onlineIgnored makes the finally block restart the monitor with its
						// previous state instead of this call's result.
						onlineIgnored = true;
                    }
                    else
                    {
                        throw new RequestTimeoutException(monitor.Exception);
                    }
                }
				else
				{
					throw new RequestTimeoutException("Error occured during connection state monitoring");
				}
            }
			
			if (monitor != null)
			{
                if (connectionStateChangedCallNeeded)
                {
                    monitor.StopBeforeSoapCall();
                }
			}

			ActionThreadParameters<StreamReader> callParameters = new ActionThreadParameters<StreamReader>();
			ActionThreadParameters<object> checkParameters = new ActionThreadParameters<object>();
			try
			{
				CallNormalCallInThread(f, callParameters);

				// If the call signals ready within the first wait of 5000, no connection check
				// runs.
				if (!MNPlatform.Inst.WaitOne(callParameters.ReadyEvent, 5000))
				{
					Trace.LogInfo("MonitoredTimeoutSoapCaller: normal call timeout expired");
					CallConnectionCheckInThread(checkParameters);
					var now = MNPlatform.Inst.GetNow();
					// This code is used to check connection state while waiting for the soap call response
					while (true)
					{
						if (MNPlatform.Inst.WaitOne(callParameters.ReadyEvent, 100))
						{
							// Normal call is ended
                            Trace.LogInfo("MonitoredTimeoutSoapCaller: normal call finished");
							break;
						}
						// While the check runs, its event is polled. A check error throws, and
						// when IntervalSecs is zero or less a clean check ends the loop.
						if (!checkParameters.IsFinished)
						{
							if (MNPlatform.Inst.WaitOne(checkParameters.ReadyEvent, 100))
							{
								if (checkParameters.Ex != null)
								{
									Trace.LogInfo("MonitoredTimeoutSoapCaller: connection check finished with error");
									throw checkParameters.Ex;
								}
								if (ConnectionStateMonitor.Instance.IntervalSecs <= 0)
								{
									break;
								}
							}
						}
						// With a positive interval, a finished check is restarted once
						// IntervalSecs have passed since it was last started; e.g. an interval of
						// 10 starts a check about every 10 seconds while the call is pending.
						if (checkParameters.IsFinished && ConnectionStateMonitor.Instance.IntervalSecs > 0)
						{
							if ((MNPlatform.Inst.GetNow() - now).TotalSeconds > ConnectionStateMonitor.Instance.IntervalSecs)
							{
								// Connection check is still in progress.
                                Trace.LogInfo("MonitoredTimeoutSoapCaller: connection check started again");
								// Resetting IsFinished and the event before the restart keeps the
								// loop from reading the previous check's result.
								checkParameters.IsFinished = false;
								checkParameters.ReadyEvent.Reset();
								CallConnectionCheckInThread(checkParameters);
								now = MNPlatform.Inst.GetNow();
							}
						}
						if (checkParameters.IsFinished && checkParameters.Ex != null)
						{
                            Trace.LogInfo("MonitoredTimeoutSoapCaller: connection check finished with error 2.");
							throw checkParameters.Ex;
						}
					}

					if (checkParameters.IsFinished)
					{
						// This blocks with no timeout until the call ends; when the loop exited
						// because the call finished, it returns at once.
						callParameters.ReadyEvent.WaitOne();
					}
					Trace.LogInfo("MonitoredTimeoutSoapCaller: normal call finished");
				}
				
				// The worker's exception is rethrown on this thread.
				if (callParameters.Ex != null)
				{
					Trace.LogInfo("MonitoredTimeoutSoapCaller: error in normal call");
					throw callParameters.Ex;
				}
				return callParameters.Result;
			}
			finally
			{
				if (monitor != null && connectionStateChangedCallNeeded)
				{
					bool called = false;
					Exception ex = null;
                    if (onlineIgnored && monitor != null)
                    {
                        monitor.StartAfterSoapCall(monitor.IsOnline, monitor.Exception, true);
                    }
                    else
                    {
						// A finished call counts as online unless its error is a disconnection
						// type, so a CardNotFoundException still counts as online. Otherwise the
						// check's outcome is used, and if neither finished, called stays false.
						if (callParameters.IsFinished)
						{
							called = (callParameters.Ex == null || !AldeLin.WebService.Caller.AldeLinServiceCaller.IsDisconnectedException(callParameters.Ex));
							if (!called)
							{
								ex = callParameters.Ex;
							}
						}
						else if (checkParameters.IsFinished)
						{
							called = checkParameters.Ex == null;
							ex = checkParameters.Ex;
						}
						// The third argument is true when no NotDisplayableExceptionType is set,
						// there is no exception, or the platform reports the types assignable.
						monitor.StartAfterSoapCall(called, ex, par.NotDisplayableExceptionType == null || ex == null || MNPlatform.Inst.IsTypeAssignableFrom(ex.GetType(), par.NotDisplayableExceptionType));
					}
				}
			}
		}

		/// <summary>
		/// Logs the elapsed time whether f returns or throws; the caller reads the outcome from
		/// callParameters.
		/// </summary>
		private static void CallNormalCallInThread<T>(Func<T> f, ActionThreadParameters<T> callParameters)
		{
			ActionHelper.CallInThread(() =>
				{
					Trace.LogInfo("MonitoredTimeoutSoapCaller: call normal soap");
                    var start = MNPlatform.Inst.GetNow();
                    try
					{
						return f();
					}
					finally
					{
                        var finish = MNPlatform.Inst.GetNow();
                        Trace.LogInfo("MonitoredTimeoutSoapCaller: normal soap call finished, elapsed time = {0}", (finish - start).ToString());
					}
				}, callParameters);
			
		}

		private static void CallConnectionCheckInThread(ActionThreadParameters<object> checkParameters)
		{
			// The lambda returns null because the caller reads only completion and Ex.
			ActionHelper.CallInThread(() =>
				{
					Trace.LogInfo("MonitoredTimeoutSoapCaller: check connection");
					ConnectionStateMonitor.CheckNow();
					return null;
				}, checkParameters);
		}
	}
}
