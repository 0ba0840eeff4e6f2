using System;

namespace AldeLin.WebService.Exceptions
{
	/// <summary>
	/// Occur when it found the oData service returned an html(usually an internal server error)
	/// </summary>
	public class HtmlException : Exception
	{
		/// <summary>
		/// The whole HTML body becomes the message text.
		/// </summary>
		public HtmlException(string html)
			: base(html)
		{
		}
	}
}
