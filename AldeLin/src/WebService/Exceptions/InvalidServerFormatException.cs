/*
 * Exception for an invalid server format; when no message is passed, the
 * ERROR_LOGIN_INVALID_SERVER_FORMAT resource text is used, with or without an inner exception.
 */
using System;
using M = AldeLin.Resources.Strings.Strings;

namespace AldeLin.WebService.Exceptions
{
	/// <summary>
	/// Occur when it found that the server format is invalid
	/// </summary>
	public class InvalidServerFormatException : Exception
	{
		public InvalidServerFormatException()
			: base(_DefaultErrorMessage)
		{
		}

		public InvalidServerFormatException(string message)
			: base(message)
		{
		}

		public InvalidServerFormatException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public InvalidServerFormatException(Exception innerException)
			: base(_DefaultErrorMessage, innerException)
		{
		}

		/// <summary>
		/// Static, so it is assigned before any constructor runs despite being declared last.
		/// </summary>
		private static string _DefaultErrorMessage = M.ERROR_LOGIN_INVALID_SERVER_FORMAT;
	}
}
