/*
 * Exception whose parameterless and inner-exception constructors use the
 * ERROR_LOGIN_INVALID_COMPANY resource text; the others take the caller's message.
 */
using System;
using M = AldeLin.Resources.Strings.Strings;

namespace AldeLin.WebService.Exceptions
{
	public class InvalidCompanyException : Exception
	{
		public InvalidCompanyException()
			: base(_DefaultErrorMessage)
		{
		}

		public InvalidCompanyException(string message)
			: base(message)
		{
		}

		public InvalidCompanyException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public InvalidCompanyException(Exception innerException)
			: base(_DefaultErrorMessage, innerException)
		{
		}

		/// <summary>
		/// A static initializer runs before first use of the type, so the constructors above see it
		/// set.
		/// </summary>
		private static string _DefaultErrorMessage = M.ERROR_LOGIN_INVALID_COMPANY;
	}
}
