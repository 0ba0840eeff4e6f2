/*
 * Builds SOAP calls to the server's page and codeunit endpoints from a LoginConfiguration and maps
 * their failures to the application's exception types. CallWebServiceReader checks the network,
 * optionally waits for logout, chooses the URL and SOAP action, and calls CallSoapReader.
 * CallSoapReader invokes the platform either directly or through MonitoredTimeoutServiceCaller,
 * and its failures pass through ConvertWebException. Each instance keeps the last success time and
 * an AuthResend suffix between calls.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AldeLin.Login;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;
using AldeLin.WebService.Parser;


namespace AldeLin.WebService.Caller
{
	public class AldeLinServiceCaller
	{
		public const int TIME_OUT_SEC = 120;
		public const int CONNECTIION_AVAILABLE_CHECK_TIME_OUT_SEC = 3;
		private const string ERROR_ALDELIN_FUNCTION = "AldeLinFunctions";
		private const string ERROR_MESSAGE_PART_OTHER_USER_HAS_MODIFIED = "Other user has modified";

		private string _WebServiceURL;
		private NTLMCredential _Credential;
		/// <summary>
		/// Holds a query fragment starting with "&amp;AuthResend", taken from a failed response's
		/// URL. It is appended after the tenant on later calls and cleared on any failure that is
		/// not retried.
		/// </summary>
		private string _AuthResend = string.Empty;
		private string _Tenant = string.Empty;
		private LogoutHandler _LogoutHandler;
		private LoginConfiguration _LoginConfig;

		public O365AuthResult O365AuthResult { get; set; }

        public bool ConnectionStateChangedCallNeeded { get; set; }

		/// <summary>
		/// Holds the time of the last successful call; MinValue forces a network check on the first
		/// call.
		/// </summary>
		private DateTime _LastNetworkCheck = DateTime.MinValue;

		public AldeLinServiceCaller(LoginConfiguration loginConfig, LogoutHandler logoutHandler, O365AuthResult o365AuthResult)
		{
			_WebServiceURL = string.Format("{0}{1}/{2}/WS/{3}/", loginConfig.SSL ? "https://" : "http://", Uri.EscapeUriString(loginConfig.Server), Uri.EscapeUriString(loginConfig.Instance), Uri.EscapeDataString(loginConfig.Company));
			if (!String.IsNullOrEmpty(loginConfig.Tenant))
			{
				_Tenant = string.Format("?Tenant={0}", Uri.EscapeDataString(loginConfig.Tenant));
			}
			_Credential = new NTLMCredential(loginConfig.Username, loginConfig.Password, loginConfig.Domain);
			_LogoutHandler = logoutHandler;
			O365AuthResult = o365AuthResult;
			_LoginConfig = loginConfig;
		}

		public string GetWebServiceURL(string pageName)
		{
			return _WebServiceURL + "Page/" + pageName + _Tenant;
		}

		public string CallWebService(ServiceCallerParam par)
		{
			using (var reader = CallWebServiceReader(par))
			{
				return reader.ReadToEnd();
			}
		}

		public StreamReader CallWebServiceReader(ServiceCallerParam par)
		{
            var now = MNPlatform.Inst.GetNow();
			// The availability probe runs only when more than three seconds have passed since the
			// last success, so calls made close together skip it.
			if ((now - _LastNetworkCheck).TotalSeconds > CONNECTIION_AVAILABLE_CHECK_TIME_OUT_SEC && !MNPlatform.Inst.IsNetworkAvailable())
			{
                if (ConnectionStateChangedCallNeeded)
                {
                    ConnectionStateManager.Inst.OnConnectionStateChanged(false, null);
                }
				throw new WebException(Strings.NO_CONNECTION_TEXT);
			}

			if (par.WaitForLogout)
			{
				_LogoutHandler.WaitForFinish();
			}

			string url;
			string action;
			string pageNameLowercase;
			// With no function name the call is a page ReadMultiple. For "Customer" the action
			// uses "customer" while the URL keeps "Page/Customer". A codeunit action keeps the
			// name's original case.
			if (string.IsNullOrEmpty(par.FunctionName))
			{
				pageNameLowercase = par.PageName.ToLowerInvariant();
				url = _WebServiceURL + "Page/" + par.PageName;
				action = string.Format("urn:microsoft-dynamics-schemas/page/{0}:ReadMultiple", pageNameLowercase);
			}
			else
			{
				url = _WebServiceURL + "Codeunit/" + par.PageName;
				action = string.Format("urn:microsoft-dynamics-schemas/codeunit/{0}:{1}", par.PageName, par.FunctionName);
			}

			try
			{
				StreamReader retVal = CallSoapReader(par, url, action);
                _LastNetworkCheck = now;
				return retVal;
			}
			catch (WebException ex)
			{
				// When the failed response URL is under the same base, differs from what was sent,
				// and contains "&AuthResend", that suffix is stored and the call is retried once.
				if (ex.Response != null)
				{
					string responseUrl = null;
					try
					{
						if (ex.Response.ResponseUri.OriginalString.StartsWith(url) && ex.Response.ResponseUri.OriginalString != (url + _Tenant + _AuthResend))
						{
							responseUrl = ex.Response.ResponseUri.OriginalString;
						}
					}
					catch (InvalidOperationException invalidOperationException)
					{
						Trace.LogError(invalidOperationException);
					}
					if (!string.IsNullOrEmpty(responseUrl) && responseUrl.LastIndexOf("&AuthResend") > -1)
					{
						_AuthResend = responseUrl.Substring(responseUrl.LastIndexOf("&AuthResend"));
						StreamReader retVal = CallSoapReader(par, url, action);
                        _LastNetworkCheck = now;
                        return retVal;
					}
				}
				// A failure that is not retried clears the suffix, so the next call starts from
				// the plain URL.
				_AuthResend = string.Empty;
				throw;
			}
			catch (Exception)
			{
				_AuthResend = string.Empty;
				throw;
			}
		}

		private StreamReader CallSoapReader(ServiceCallerParam par, string url, string action)
		{
			// The lambda reads _Tenant, _AuthResend and O365AuthResult when it runs, which on the
			// monitored path happens through ActionHelper.CallInThread.
			Func<StreamReader> call = () =>
				{
					try
					{
						return MNPlatform.Inst.CallSoapReader(url + _Tenant + _AuthResend, action, par.Envelope, _Credential, par.Timeout, O365AuthResult == null ? null : O365AuthResult.Token);
					}
					catch (Exception ex)
					{
						throw ConvertWebException(ex, _LoginConfig.IsO365Auth);
					}
				};

			if (par.UseConnectionMonitoring)
			{
				return new MonitoredTimeoutServiceCaller().CallSoap(call, par, ConnectionStateChangedCallNeeded);
			}
			else
			{
				return call.Invoke();
			}
		}

		public static Exception ConvertWebException(Exception exception, bool isO365Auth)
		{
			return ConvertWebException(exception, true, isO365Auth);
		}

		private static Exception ConvertWebException(Exception exception, bool convertMessage, bool isO365Auth)
		{
			// Name-resolution and connect failures count as timeouts. A WebException with no
			// response is also a timeout if the network is up; otherwise it becomes a
			// no-connection WebException.
			if (exception is WebException)
			{
				WebException webEx = (WebException)exception;
				if (webEx.Status == WebExceptionStatus.NameResolutionFailure ||
					webEx.Status == WebExceptionStatus.ConnectFailure)
				{
					return new RequestTimeoutException(exception);
				}
				if (webEx.Response == null)
				{
					// Test if there is network connection
					if (MNPlatform.Inst.IsNetworkAvailable())
					{
						return new RequestTimeoutException(exception);
					}
					return new WebException(Strings.NO_CONNECTION_TEXT, webEx);
				}
				// Codes 400, 404 and 503 mean a bad server or instance, with IsBadRequest true
				// only for 400.
				switch (((HttpWebResponse)webEx.Response).StatusCode)
				{
					case HttpStatusCode.BadRequest:
					case HttpStatusCode.NotFound:
					case HttpStatusCode.ServiceUnavailable:
						return new InvalidServerOrInstanceException(webEx) { IsBadRequest = (int)((HttpWebResponse)webEx.Response).StatusCode == 400 };

					case HttpStatusCode.Unauthorized:
						if (isO365Auth)
						{
							return new O365AuthenticationFailedException();
						}
						return new InvalidCredentialsException(webEx);

					case HttpStatusCode.GatewayTimeout:
						return new RequestTimeoutException(exception);
					// Other 4xx codes, e.g. 403, become a plain Exception carrying the status
					// description. 5xx codes, e.g. 500, go on to parsing of the response body.
					default:
						var code = ((HttpWebResponse)webEx.Response).StatusCode;

						// Handle user input errors ( 4XX )
						if (code >= HttpStatusCode.BadRequest && code < HttpStatusCode.InternalServerError)
						{
							return new Exception(((HttpWebResponse)webEx.Response).StatusDescription, webEx);
						}
						return ConvertWebExceptionByResponseString(webEx, convertMessage, isO365Auth);
				}
			}
			// Non-web exceptions are thrown here rather than returned. A RequestTimeoutException
			// keeps its type; any other exception becomes a plain Exception with its message, or
			// with the inner message when the outer one is empty.
			if (exception is RequestTimeoutException)
            {
                throw exception;
            }
            string message = exception.Message;        
            if (exception.InnerException != null && string.IsNullOrEmpty(message))
            {
                message = exception.InnerException.Message;
            }
            throw new Exception(message);
		}

		private static Exception ConvertWebExceptionByResponseString(WebException webException, bool convertMessage, bool isO365Auth)
		{
			string responseText;
			using (var stream = webException.Response.GetResponseStream())
			{
				StreamReader streamReader = new StreamReader(stream, Encoding.UTF8);
				responseText = streamReader.ReadToEnd();
			}
			Trace.LogError("ResponseErrorString: " + responseText);
			// An empty body under O365 login throws O365AuthenticationFailedException when the
			// error header mentions SAML; otherwise the original WebException is returned.
			if (string.IsNullOrEmpty(responseText))
			{
				if (isO365Auth)
				{
					var o365HeaderValue = webException.Response.Headers["NAV-Error"];
					if (o365HeaderValue != null && o365HeaderValue.Contains("SAML"))
					{
						throw new O365AuthenticationFailedException();
					}
				}
				return webException;
			}
			// A fault from AldeLinFunctions means the company is not set up, so it becomes
			// InvalidCompanyException.
			if (convertMessage && responseText.Contains(ERROR_ALDELIN_FUNCTION))
			{
				return new InvalidCompanyException(new AldeLinException(FaultParser.Parse(responseText), webException));
			}
			else
			{
				try
				{
					AldeLinException exception = new AldeLinException(FaultParser.Parse(responseText), webException);
					// The patterns are regexes loaded from login settings, and the not-found check
					// runs before the modified check. In the default "does not exist." the dot
					// matches any character.
					if (convertMessage && CheckExceptionMessage(SessionManager.Instance.SettingsByLogin.LoadSetting("UpMessagePartDoesNotExists", "does not exist."), exception.Message))
					{
						return new CardNotFoundException(new AldeLinException(FaultParser.Parse(responseText), webException));
					}
					if (convertMessage && CheckExceptionMessage(SessionManager.Instance.SettingsByLogin.LoadSetting("UpMessagePartOtherUser", ERROR_MESSAGE_PART_OTHER_USER_HAS_MODIFIED), exception.Message))
					{
						return new CardModifiedException(new AldeLinException(FaultParser.Parse(responseText), webException));
					}
					return exception;
				}
				catch (HtmlException)
				{
					// An HtmlException from parsing propagates unchanged. Any other failure falls
					// back to an AldeLinException carrying the WebException's message.
					throw;
				}
				catch
				{
					return new AldeLinException(webException.Message, webException);
				}
			}
		}

		/// <summary>
		/// The method returns true only for a non-empty match anywhere in the message; a failed
		/// match, or an empty pattern's empty match, returns false.
		/// </summary>
		private static bool CheckExceptionMessage(string regex, string message)
		{
			Regex expression = new Regex(regex);
			Match match = expression.Match(message);
			return (match.Groups.Count > 0 && match.Groups[0].Length > 0);
		}

        /// <summary>
        /// Looks through LoginException and ConfigLoadedException wrappers recursively; e.g. a
        /// LoginException wrapping a ConfigLoadedException that wraps a WebException gives true. A
        /// null inner exception gives false.
        /// </summary>
        public static bool IsDisconnectedException(Exception ex)
        {
            if (IsDisconnectedExceptionReal(ex))
            {
                return true;
            }
            Exception inner = ex;
            if (ex is LoginException)
            {
                inner = ((LoginException)ex).InnerException;
                if (IsDisconnectedException(inner))
                {
                    return true;
                }
            } 
            return inner is ConfigLoadedException && inner.InnerException != null && IsDisconnectedException(inner.InnerException);
        }

        private static bool IsDisconnectedExceptionReal(Exception ex)
        {
            return ex is WebException || ex is RequestTimeoutException || ex is InvalidLicenseException;
        }
	}

	/// <summary>
	/// By default monitoring, logout waiting and O365 retry are on, and the timeout is
	/// TIME_OUT_SEC. ForceCall lets MonitoredTimeoutServiceCaller proceed despite a stored license
	/// or O365 failure.
	/// </summary>
	public class ServiceCallerParam
	{
		public string Envelope { get; set; }
		public string PageName { get; set; }
		public string FunctionName { get; set; }
		public bool WaitForLogout { get; set; }
		public int Timeout { get; set; }
		public bool UseConnectionMonitoring { get; set; }
		public bool ForceCall { get; set; }
		public bool RetryOnO365AuthError { get; set; }
		public Type NotDisplayableExceptionType { get; set; }

		public ServiceCallerParam()
		{
			UseConnectionMonitoring = true;
			WaitForLogout = true;
			Timeout = AldeLinServiceCaller.TIME_OUT_SEC;
			RetryOnO365AuthError = true;
		}
	}
}
