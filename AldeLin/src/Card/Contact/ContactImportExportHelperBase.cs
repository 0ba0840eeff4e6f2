/*
 * Copies values between a card's fields and a contact record in both directions. Import checks the
 * page, asks the subclass to show a contact selector and, once a contact is picked, writes its
 * values into matching card items before calling onCompleted. Export collects the values from the
 * card, formats the phone numbers for dialing, checks for a name and at least one phone number,
 * and hands the result to the subclass. Subclasses supply ShowContactSelector and ExportContact
 * and may override the two possibility checks.
 */
using AldeLin.Model.Configuration;
using AldeLin.Utils;

namespace AldeLin.Card.Contact
{
	/// <summary>
	/// Plain holder that ShowContactSelector passes to StoreContactInfo on import and that Export
	/// builds for ExportContact.
	/// </summary>
	public class ContactInfo
	{
		public string Name { get; set; }

		public string PhoneNumber { get; set; }

		public string PhoneNumberMobile { get; set; }

		public string Email { get; set; }

		public string AddressCity { get; set; }

		public string AddressCountry { get; set; }

		public string AddressStreet { get; set; }

		public string AddressZipCode { get; set; }

		public string HomePage { get; set; }
	}	

	/// <summary>
	/// Thrown by Export when no contact-name field yields a non-empty value.
	/// </summary>
	public class EmptyContactNameException : System.Exception
	{
	}

	/// <summary>
	/// Thrown by Export when both phone numbers end up null or empty.
	/// </summary>
	public class EmptyPhoneNumberException : System.Exception
	{
	}

	public abstract class ContactImportExportHelperBase
	{
		public virtual bool IsExportPossible(Card card)
		{
			return card.Page.IsExportable;
		}

		public virtual bool IsImportPossible(Card card)
		{
			return card.Page.IsImportable;
		}

		public void Import(Card card, System.Action onCompleted)
		{
			// When import is not possible, the method returns without calling onCompleted.
			if (!IsImportPossible(card))
			{
				return;
			}

			ShowContactSelector((contact) => {
				StoreContactInfo(card, contact);
				onCompleted();
			});
		}

		abstract protected void ShowContactSelector(System.Action<ContactInfo> onContactSelected);

		private void StoreContactInfo(Card card, ContactInfo contact)
		{
			// Each item takes the first kind it matches in this chain, and items that match none
			// are left unchanged. Several items of the same kind all receive the same value.
			foreach (var cardItem in card.Items)
			{
				if (cardItem.Field.IsContactName)
				{
					cardItem.SaveTextField(contact.Name);
				}
				else
				if (cardItem.Field.MobileType == MobileType.PhoneNumber)
				{
					cardItem.SaveTextField(contact.PhoneNumber);
				}
				else
				if (cardItem.Field.MobileType == MobileType.PhoneNumberMobile)
				{
					cardItem.SaveTextField(contact.PhoneNumberMobile);
				}
				else
				if (cardItem.Field.MobileType == MobileType.Email)
				{
					cardItem.SaveTextField(contact.Email);
				}
				else
				if (cardItem.Field.IsAddressCity)
				{
					cardItem.SaveTextField(contact.AddressCity);
				}
				else
				if (cardItem.Field.IsAddressCountry)
				{
					cardItem.SaveTextField(contact.AddressCountry);
				}
				else
				if (cardItem.Field.IsAddress1)
				{
					cardItem.SaveTextField(contact.AddressStreet);
				}
				else
				if (cardItem.Field.IsAddressPostCode)
				{
					cardItem.SaveTextField(contact.AddressZipCode);
				}
				else
				if (cardItem.Field.MobileType == MobileType.Hyperlink)
				{
					cardItem.SaveTextField(contact.HomePage);
				}
			}
		}

		public void Export(Card card, System.Action onCompleted)
		{
			var contact = new ContactInfo();

			foreach (var cardItem in card.Items)
			{
				if (cardItem.Field.IsContactName)
				{
					contact.Name = cardItem.ValueModified.GetReal();
				}
				else
				if (cardItem.Field.MobileType == MobileType.PhoneNumber)
				{
					contact.PhoneNumber = MNPlatform.Inst.ExtraActionHelper.FormatPhoneNumberForDialing(cardItem.ValueModified.GetReal());
				}
				else
				if (cardItem.Field.MobileType == MobileType.PhoneNumberMobile)
				{
					contact.PhoneNumberMobile = MNPlatform.Inst.ExtraActionHelper.FormatPhoneNumberForDialing(cardItem.ValueModified.GetReal());
				}
				else
				if (cardItem.Field.MobileType == MobileType.Email)
				{
					contact.Email = cardItem.ValueModified.GetReal();
				}
				else
				if (cardItem.Field.IsAddressCity)
				{
					contact.AddressCity = cardItem.ValueModified.GetReal();
				}
				else
				if (cardItem.Field.IsAddressCountry)
				{
					contact.AddressCountry = cardItem.ValueModified.GetReal();
				}
				else
				if (cardItem.Field.IsAddress1 || (cardItem.Field.IsAddress2 && string.IsNullOrEmpty(contact.AddressStreet)))
				{
					contact.AddressStreet = cardItem.ValueModified.GetReal();
				}
				else
				if (cardItem.Field.IsAddressPostCode)
				{
					contact.AddressZipCode = cardItem.ValueModified.GetReal();
				}
				else
				if (cardItem.Field.MobileType == MobileType.Hyperlink)
				{
					contact.HomePage = cardItem.ValueModified.GetReal();
				}
			}

			// These checks throw before ExportContact runs, so onCompleted is not called. Either
			// phone number on its own is enough.
			if (string.IsNullOrEmpty(contact.Name))
			{
				throw new EmptyContactNameException();
			}
			if (string.IsNullOrEmpty(contact.PhoneNumber) && string.IsNullOrEmpty(contact.PhoneNumberMobile))
			{
				throw new EmptyPhoneNumberException();
			}

			// onCompleted runs only when the subclass reports the contact as exported.
			ExportContact(contact, (exported) => {
				if (exported)
					onCompleted();
			});
		}

		abstract protected void ExportContact(ContactInfo contact, System.Action<bool> onContactExported);
	}
}
