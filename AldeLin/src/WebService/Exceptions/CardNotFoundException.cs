using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Model;
using M = AldeLin.Resources.Strings.Strings;

namespace AldeLin.WebService.Exceptions
{
	/// <summary>
	/// Occur when it found the card no longer exists
	/// </summary>
	public class CardNotFoundException : Exception
	{
		public String PageName { get; private set; }
		public OfflineCardId CardId { get; private set; }
		public String Key { get; private set; }

		private String _MessageWithIdentifier = null;
		private bool _DoesBelongToCard = false;

		/// <summary>
		/// Resolution order is the identifier message first, then inner-exception text, then the
		/// base message. The combined form is used only after DoesBelongToCard returned true.
		/// </summary>
		public override String Message 
		{ 
			get 
			{
				// for backward compatibility pass the identifier to the Message
				if(!String.IsNullOrEmpty(_MessageWithIdentifier))
					return _MessageWithIdentifier;
				
				if (InnerException != null) 
				{
					if (_DoesBelongToCard)
						return base.Message + " (" + InnerException.Message + ")";
					
					return InnerException.Message;
				}
				else
					return base.Message;
			}
		}

		public CardNotFoundException()
			: base(M.ERROR_NO_CARD_IN_GETCARD)
		{
		}

		/// <summary>
		/// Private, so every public path uses either the default text or an identifier message.
		/// </summary>
		private CardNotFoundException(String message)
			: base(message)
		{
		}

		/// <summary>
		/// For Offline Pages
		/// </summary>
		/// <param name="pageName"></param>
		/// <param name="cardId"></param>
		/// <param name="innerException"></param>
		public CardNotFoundException(String pageName, OfflineCardId cardId, Exception innerException)
			: this(innerException)
		{
			PageName = pageName;
			CardId = cardId;

			// Message then reads "<deleted text> (Page, 42)". A null cardId gives "(Page, )".
			_MessageWithIdentifier = CreateMessageWithIdentifier(CreateIdentifierMessage(pageName, cardId));
		}

		/// <summary>
		/// For Online or Hybrid Pages - Filtering by FilterCriteria
		/// </summary>
		/// <param name="pageName"></param>
		/// <param name="filters"></param>
		/// <param name="innerException"></param>
		public CardNotFoundException(String pageName, IList<FilterCriteria> filters, Exception innerException)
			: this(innerException)
		{
			PageName = pageName;

			_MessageWithIdentifier = CreateMessageWithIdentifier(CreateIdentifierMessage(pageName, filters));
		}

		/// <summary>
		/// For Online or Hybrid Pages - Filtering by Common Filter
		/// </summary>
		/// <param name="pageName"></param>
		/// <param name="filters"></param>
		/// <param name="innerException"></param>
		public CardNotFoundException(String pageName, IList<FilterCriteriaCommon> filters, Exception innerException)
			: this(innerException)
		{
			PageName = pageName;

			_MessageWithIdentifier = CreateMessageWithIdentifier(CreateIdentifierMessage(pageName, filters));
		}

		/// <summary>
		/// For Online Pages - Filtering by Key
		/// </summary>
		/// <param name="pageName"></param>
		/// <param name="key"></param>
		/// <param name="innerException"></param>
		public CardNotFoundException(String pageName, String key, Exception innerException)
			: this(innerException)
		{
			PageName = pageName;
			Key = key;

			_MessageWithIdentifier = CreateMessageWithIdentifier(CreateIdentifierMessage(pageName, key));
		}

		private CardNotFoundException(String message, Exception innerException)
			: base(message, innerException)
		{
		}
		
		public CardNotFoundException(Exception innerException)
			: base(M.ERROR_NO_CARD_IN_GETCARD, innerException)
		{
		}

		private static String CreateIdentifierMessage(String pageName, OfflineCardId cardId)
		{
			return String.Format("({0}, {1})",
				pageName,
				cardId == null ? String.Empty : cardId.Value.ToString());
		}

		private static String CreateIdentifierMessage(String pageName, IList<FilterCriteria> filters)
		{
			String filterMessage = String.Empty;
			if(filters != null)
			{
				foreach(FilterCriteria f in filters)
				{
					// One filter renders as No='10000', and several are joined with ", ". The
					// Last() comparison is by reference, so an earlier duplicate of the last
					// element also drops its separator.
					filterMessage += String.Format("{0}{1}'{2}'", 
						f.Field,
						GetFilterOperatorString(f.SearchType),
						f.FieldValue.GetEditable());

					if(f != filters.Last())
						filterMessage += ", ";
				}
			}

			return String.Format("({0}, {1})",
				pageName,
				filterMessage);
		}

		private static String CreateIdentifierMessage(String pageName, IList<FilterCriteriaCommon> filters)
		{
			String filterMessage = String.Empty;
			if(filters != null)
			{
				foreach(FilterCriteriaCommon f in filters)
				{
					filterMessage += String.Format("{0}{1}'{2}'", 
						f.FieldName,
						GetFilterOperatorString(f.SearchType),
						f.Value);

					if(f != filters.Last())
						filterMessage += ", ";
				}
			}

			return String.Format("({0}, {1})",
				pageName,
				filterMessage);
		}

		private static String CreateIdentifierMessage(String pageName, String key)
		{
			return String.Format("({0}, {1})",
				pageName,
				key ?? String.Empty);
		}

		private static String CreateMessageWithIdentifier(String idPart)
		{
			return String.Format("{0} {1}",
				M.ERROR_CARD_HAS_DELETED_BY_OTHER_USER,
				idPart);
		}

		/// <summary>
		/// Verify if the given card belongs to this exception.
		/// 
		/// Caller can use this to decide whether to delete the card from the dashboard.
		/// </summary>
		/// <param name="card"></param>
		/// <returns></returns>
		public bool DoesBelongToCard(Card.Card card)
		{
			// Called for each candidate card, and it also decides how Message is formatted
			// afterwards, because it sets _DoesBelongToCard.
			if (card.Page.IsOffline)
			{
				// Need to have PageName and CardId, otherwise likely to be a false deletion
				
				if (PageName == null)
				{
					// Assume that it belongs... "first come, first served"
					_DoesBelongToCard = true;
					return _DoesBelongToCard;
				}

				if (card.Page.Name != PageName)
				{
					_DoesBelongToCard = false;
					return _DoesBelongToCard;
				}

				// Note: Sometimes code will not be able to pass in CardId...
				//
				// If this case is hit, hopefully it's because they are both null rather
				// than a false null.
				if (card.OfflineCardId == null && CardId == null)
				{
					_DoesBelongToCard = true;
					return _DoesBelongToCard;
				}

				if (card.OfflineCardId != null && CardId != null && card.OfflineCardId.Value == CardId.Value)
				{
					_DoesBelongToCard = true;
					return _DoesBelongToCard;
				}
			}
			else
			{
				// Delete Pages by Keys/Filters
				// Need to be able to pass or parse keys from the innerException, otherwise likely to be a false deletion
	
				// A card with no non-empty key value cannot be identified, so it never matches.
				var keys = card.GetKeys().Where(key => !String.IsNullOrEmpty(key)).ToList();
				if (!keys.Any())
				{
					_DoesBelongToCard = false;
					return _DoesBelongToCard;
				}

				// For Generic Get Card Exception
				if(InnerException != null)
				{
					// The keys are matched as whole tokens of the inner message.
					_DoesBelongToCard = keys.All(key => ContainsWholeKey(InnerException.Message, key));
					return _DoesBelongToCard;
				}

				// Message here may already contain the page and key from CreateIdentifierMessage,
				// which is why key matching works without an inner exception.
				_DoesBelongToCard = keys.All(key => ContainsWholeKey(Message, key));
				return _DoesBelongToCard;
			}

			// Reached only for offline cards whose page matched but whose ids differ, or where
			// only one of the two ids is null.
			_DoesBelongToCard = false;
			return _DoesBelongToCard;
		}

		private static bool ContainsWholeKey(String text, String key)
		{
			if (String.IsNullOrEmpty(text) || String.IsNullOrEmpty(key))
				return false;

			int index = text.IndexOf(key, StringComparison.Ordinal);
			while (index >= 0)
			{
				int end = index + key.Length;
				bool startOk = index == 0 || !Char.IsLetterOrDigit(text[index - 1]);
				bool endOk = end == text.Length || !Char.IsLetterOrDigit(text[end]);
				if (startOk && endOk)
					return true;
				index = text.IndexOf(key, index + 1, StringComparison.Ordinal);
			}
			return false;
		}

		private static String GetFilterOperatorString(FilterSearchType filterSearchType)
		{
			switch (filterSearchType)
			{
				case FilterSearchType.BeginMatch:
				// Both match types render as LIKE, so a begin match cannot be told apart from an
				// any match in the message.
				case FilterSearchType.AnyMatch:
					return "LIKE";
				case FilterSearchType.Equal:
					return "=";
				case FilterSearchType.NotEqual:
					return "<>";
				case FilterSearchType.Greater:
					return ">";
				case FilterSearchType.GreaterOrEqual:
					return ">=";
				case FilterSearchType.Less:
					return "<";
				case FilterSearchType.LessOrEqual:
					return "<=";
				default:
					// Unknown search types display as "=".
					return "=";
			}
		}
	}
}
