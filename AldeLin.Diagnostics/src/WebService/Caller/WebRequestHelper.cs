/*
 * Sends a SOAP envelope as a UTF-8 POST and waits a bounded time for the reply. The static factory
 * builds the configured request. CallWebRequestReader clears shared state, starts the asynchronous
 * write, and blocks until the callback chain signals the event or the timeout in seconds runs out.
 * The two callbacks run in turn, writing the body and then reading the response, and store either
 * a reader or an exception in the shared fields before setting the event.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Caller
{
    public class WebRequestHelper : IDisposable
    {
        private HttpWebRequest _Request;
        private Exception _Exception;
        private StreamReader _ResultReader;
        /// <summary>
        /// Starts unset and is set by a callback once a reader or an exception is stored, so the
        /// caller reads those fields only after it fires.
        /// </summary>
        private readonly ManualResetEvent _Event = new ManualResetEvent(false);

        public static WebRequestHelper CreateWebRequest(string url, string action, NetworkCredential credential, string o365Token)
        {
            Trace.LogDebug("Url: " + url);

            var webRequestHelper = new WebRequestHelper();
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (credential != null)
                request.Credentials = credential;
            request.Headers["SOAPAction"] = action;
            if (!String.IsNullOrEmpty(o365Token))
                request.Headers[HttpRequestHeader.Authorization] = o365Token;
            request.ContentType = "text/xml;charset=\"utf-8\"";
            request.Accept = "text/xml";
            request.Method = "POST";

            webRequestHelper._Request = request;
            return webRequestHelper;
        }

        public static WebRequestHelper CreateWebRequest(string url, string action)
        {
            return CreateWebRequest(url, action, null, null);
        }

        /// <summary>
        /// The timeout is in seconds; the reader is disposed in the finally block even when reading
        /// the body throws.
        /// </summary>
        public string CallWebRequest(string envelope, int timeout)
        {
            CallWebRequestReader(envelope, timeout);

            try
            {
                string result = _ResultReader.ReadToEnd();
                Trace.LogDebug("SOAP received: " + result);

                return result;
            }
            finally
            {
                _ResultReader.Dispose();
            }
        }

        public StreamReader CallWebRequestReader(string envelope, int timeout)
        {
            // Clearing the results and the signal lets one helper be reused; a leftover set event
            // would make the next wait pass at once.
            _ResultReader = null;
            _Exception = null;
            _Event.Reset();

            // Finishes when either the sending task sees the event or the delay ends, for example
            // timeout 30 gives 30000 ms; this wait alone does not say which one won.
            Task.WhenAny(
                Task.Run(() =>
                {
                    _Request.BeginGetRequestStream(GetRequestStreamCallback, envelope);
                    Trace.LogDebug("Soap sent: " + envelope);
                    _Event.WaitOne();
                }),

                Task.Delay(timeout * 1000)
            ).Wait();

            // A 1 ms check of the event tells whether the callbacks finished; if they did not, the
            // call counts as timed out.
            if (!_Event.WaitOne(1))
            {
                // Aborting releases the connection and ends the pending callback at once; waiting
                // for it to set the event keeps it from running once the helper is disposed.
                _Request.Abort();
                _Event.WaitOne(timeout * 1000);
                _Exception = new RequestTimeoutException();
            }

            if (_Exception != null)
            {
                Trace.LogError(_Exception);
                throw _Exception;
            }

            return _ResultReader;
        }

        private void GetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                // This is the envelope passed as state to BeginGetRequestStream.
                string envelope = (string)asynchronousResult.AsyncState;
                using (Stream stream = _Request.EndGetRequestStream(asynchronousResult))
                {
                    byte[] byteArray = Encoding.UTF8.GetBytes(envelope);
                    stream.Write(byteArray, 0, byteArray.Length);
                    Trace.IncreaseBytesSent(byteArray.Length);
                }

                // On success the event stays unset here; GetResponseCallback sets it.
                _Request.BeginGetResponse(GetResponseCallback, null);
            }
            catch (Exception ex)
            {
                // A failure while writing ends the chain, so the event must be set here or the
                // caller waits the full timeout.
                _Exception = ex;
                _Event.Set();
            }
        }

        private void GetResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                WebResponse webResponse = _Request.EndGetResponse(asynchronousResult);
                _ResultReader = new StreamReader(webResponse.GetResponseStream());
                Trace.IncreaseBytesReceived(webResponse.ContentLength);
            }
            catch (Exception ex)
            {
                _Exception = ex;
            }
            finally
            {
                // Set in finally so the caller is released on both success and error.
                _Event.Set();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the event is disposed here; the request and any reader are not.
            _Event.Dispose();
        }
    }
}
