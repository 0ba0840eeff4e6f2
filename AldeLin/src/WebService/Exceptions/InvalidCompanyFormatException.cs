/*
 * Exception for an invalid company format; without an explicit message it uses the
 * ERROR_LOGIN_INVALID_COMPANY_FORMAT resource text, and an inner exception can be attached.
 */
using System;
using M = AldeLin.Resources.Strings.Strings;

namespace AldeLin.WebService.Exceptions
{
	/// <summary>
	/// Occur when it found that the company format is invalid
	/// </summary>
	public class InvalidCompanyFormatException : Exception
	{
		public InvalidCompanyFormatException()
			: base(_DefaultErrorMessage)
		{
		}

		public InvalidCompanyFormatException(string message)
			: base(message)
		{
		}

		public InvalidCompanyFormatException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public InvalidCompanyFormatException(Exception innerException)
			: base(_DefaultErrorMessage, innerException)
		{
		}

		/// <summary>
		/// Static, so it is assigned before any constructor runs despite being declared last.
		/// </summary>
		private static string _DefaultErrorMessage = M.ERROR_LOGIN_INVALID_COMPANY_FORMAT;
	}
}
