using System;
using System.Linq;
using AldeLin.Resources.Strings;

namespace AldeLin.WebService.Exceptions
{
	/// <summary>
	/// Occur when it found the oData service returned an xml with different format from the expected Soap format
	/// </summary>
	public class InvalidSOAPException : Exception
	{
		const String _ErrorMessage = "Invalid SOAP xml";

		public InvalidSOAPException(string message)
			: base(GetMessage(message))
		{
		}

		/// <summary>
		/// Throws NullReferenceException if innerException is null.
		/// </summary>
		public InvalidSOAPException(Exception innerException)
			: base(GetMessage(innerException.Message), innerException)
		{
		}

		private static string GetMessage(string message)
		{
			// For example, "Invalid SOAP xml", a blank line, and then the given detail.
			return String.Format("{0}\n\n{1}", _ErrorMessage, message);
		}
	}
}
