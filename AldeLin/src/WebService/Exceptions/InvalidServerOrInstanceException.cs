/*
 * Exception for an invalid server or instance; without a message it uses the
 * ERROR_LOGIN_INVALID_SERVER_OR_INSTANCE resource text.
 */
using System;
using M = AldeLin.Resources.Strings.Strings;

namespace AldeLin.WebService.Exceptions
{
	public class InvalidServerOrInstanceException : Exception
	{
		/// <summary>
		/// No constructor sets this, so it stays false unless the thrower assigns it.
		/// </summary>
		public bool IsBadRequest { get; set; }

		public InvalidServerOrInstanceException()
			: base(_DefaultErrorMessage)
		{
		}

		public InvalidServerOrInstanceException(String message)
			: base(message)
		{
		}

		public InvalidServerOrInstanceException(String message, Exception innerException)
			: base(message, innerException)
		{
		}

		public InvalidServerOrInstanceException(Exception innerException)
			: base(_DefaultErrorMessage, innerException)
		{
		}

		private static String _DefaultErrorMessage = M.ERROR_LOGIN_INVALID_SERVER_OR_INSTANCE;
	}
}
