/*
 * Defines an exception for failed O365 authentication, whose default and wrapping messages start
 * with a localized relogin error, and a result that holds a token and a user.
 */
using System;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.WebService;

namespace AldeLin.Login
{
	internal class O365AuthenticationFailedException : Exception
	{
		public O365AuthenticationFailedException()
			: base(Strings.ERROR_O365_AUTH_FAILED_RELOGIN)
		{
		}

		public O365AuthenticationFailedException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Appends the inner message on a new line after the localized text and keeps ex as
		/// InnerException.
		/// </summary>
		public O365AuthenticationFailedException(Exception ex)
			: base(Strings.ERROR_O365_AUTH_FAILED_RELOGIN + "\n" + ex.Message, ex)
		{
		}
	}

	public class O365AuthResult
	{
		public O365AuthResult(string token, string user)
		{
			Token = token;
			User = user;
		}

		public string Token { get; set; }
		/// <summary>
		/// User is fixed at construction; Token can be replaced later.
		/// </summary>
		public string User { get; private set; }
	}
}
