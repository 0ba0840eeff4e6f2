using System;
using AldeLin.Resources.Strings;

namespace AldeLin.WebService.Exceptions
{
	/// <summary>
	/// Occur when it found the card is changed by other user
	/// </summary>
	public class CardModifiedException : Exception
	{
		/// <summary>
		/// Lets a handler mark the conflict as already dealt with, so later handlers can skip it.
		/// </summary>
		public bool Handled { get; set; }

		public CardModifiedException()
			: base(Strings.ERROR_CARD_HAS_MODIFIED_BY_OTHER_USER)
		{
		}

		public CardModifiedException(String message)
			: base(message)
		{
		}

		public CardModifiedException(String message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Keeps the standard "modified by other user" text and wraps the underlying cause.
		/// </summary>
		public CardModifiedException(Exception innerException)
			: base(Strings.ERROR_CARD_HAS_MODIFIED_BY_OTHER_USER, innerException)
		{
		}
	}
}
