/*
 * Exception for an invalid instance format; when no message is passed, the
 * ERROR_LOGIN_INVALID_INSTANCE_FORMAT resource text is used, with or without an inner exception.
 */
using System;
using M = AldeLin.Resources.Strings.Strings;

namespace AldeLin.WebService.Exceptions
{
	/// <summary>
	/// Occur when it found that the instance format is invalid
	/// </summary>
	public class InvalidInstanceFormatException : Exception
	{
		public InvalidInstanceFormatException()
			: base(_DefaultErrorMessage)
		{
		}

		public InvalidInstanceFormatException(string message)
			: base(message)
		{
		}

		public InvalidInstanceFormatException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public InvalidInstanceFormatException(Exception innerException)
			: base(_DefaultErrorMessage, innerException)
		{
		}

		/// <summary>
		/// Static, so it is assigned before any constructor runs despite being declared last.
		/// </summary>
		private static string _DefaultErrorMessage = M.ERROR_LOGIN_INVALID_INSTANCE_FORMAT;
	}
}
