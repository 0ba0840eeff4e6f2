/*
 * Exception for rejected credentials; when no message is passed, the ERROR_LOGIN_AUTHENTICATION
 * resource text is used, with or without an inner exception.
 */
using System;
using M = AldeLin.Resources.Strings.Strings;

namespace AldeLin.WebService.Exceptions
{
	/// <summary>
	/// Exception thrown when user supplies invalid username/credentials
	/// </summary>
	public class InvalidCredentialsException : Exception
	{
		public InvalidCredentialsException()
			: base(_DefaultErrorMessage)
		{
		}

		public InvalidCredentialsException(String message)
			: base(message)
		{
		}

		public InvalidCredentialsException(String message, Exception innerException)
			: base(message, innerException)
		{
		}

		public InvalidCredentialsException(Exception innerException)
			: base(_DefaultErrorMessage, innerException)
		{
		}

		/// <summary>
		/// Static, so it is assigned before any constructor runs despite being declared last.
		/// </summary>
		private static String _DefaultErrorMessage = M.ERROR_LOGIN_AUTHENTICATION;
	}
}
