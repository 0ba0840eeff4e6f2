/*
 * Derives from TimeoutException, so handlers catching TimeoutException also receive it; without a
 * message it uses the ERROR_REQUEST_TIMED_OUT resource text.
 */
using System;
using M = AldeLin.Resources.Strings.Strings;

namespace AldeLin.WebService.Exceptions
{
	/// <summary>
	/// Exception thrown when the server timed-out
	/// </summary>
	public class RequestTimeoutException : TimeoutException
	{
		public RequestTimeoutException()
			: base(_DefaultErrorMessage)
		{
		}

		public RequestTimeoutException(String message)
			: base(message)
		{
		}

		public RequestTimeoutException(String message, Exception innerException)
			: base(message, innerException)
		{
		}

		public RequestTimeoutException(Exception innerException)
			: base(_DefaultErrorMessage, innerException)
		{
		}

		private static String _DefaultErrorMessage = M.ERROR_REQUEST_TIMED_OUT;
	}
}
