/*
 * Runs a server logout either on the calling thread or on a new thread. A manual-reset event marks
 * whether a logout is running, so each start first waits for the previous one and callers can wait
 * for the current one to end.
 */
using System;
using System.Threading;
using AldeLin.Utils;
using AldeLin.WebService.Caller;

namespace AldeLin.Login
{
    public class LogoutHandler
    {
        public SOAPCaller SoapCaller { get; set; }
        /// <summary>
        /// Signaled means no logout is running; it is created signaled so the first wait returns at
        /// once.
        /// </summary>
        private readonly ManualResetEvent _InProgressEvent = new ManualResetEvent(true);
        
        public void WaitForFinish()
        {
             Trace.LogDebug("Wait for Logout");
            MNPlatform.Inst.WaitOne(_InProgressEvent, 120000);
            Trace.LogDebug("Waiting for Logout finished");
        }

        public void StartAsync()
        {
            WaitForFinish();
            // Reset before the thread starts, so a WaitForFinish called right after StartAsync
            // blocks until the new thread signals.
            _InProgressEvent.Reset();
            MNPlatform.Inst.StartThread(() => Logout());
        }

        public void StartSync()
        {
            WaitForFinish();
            Logout();
        }

        private void Logout()
        {
            Trace.LogInfo("Logout started");
            _InProgressEvent.Reset();
            try
            {
                SoapCaller.Logout();
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
            }
            // Set after the catch so waiters are released even when the SOAP call throws.
            _InProgressEvent.Set();
            Trace.LogInfo("Logout finished");
        }
    }
}
