/*
 * Exception for a failed license; the parameterless and inner-exception constructors use the
 * LICENSE_FAILED resource text, the others take the caller's message.
 */
using System;
using M = AldeLin.Resources.Strings.Strings;

namespace AldeLin.WebService.Exceptions
{
	public class InvalidLicenseException : Exception
	{
		private static string _DefaultErrorMessage = M.LICENSE_FAILED;

		public InvalidLicenseException()
			: base(_DefaultErrorMessage)
		{
		}

		public InvalidLicenseException(string message)
			: base(message)
		{
		}

		public InvalidLicenseException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public InvalidLicenseException(Exception innerException)
			: base(_DefaultErrorMessage, innerException)
		{
		}
	}
}
