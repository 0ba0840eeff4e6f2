/*
 * Provides helpers that turn contact data into text for outside actions: a dialable phone number,
 * a URL with a scheme, and a single-line address built from a card's items. GetAddressText gathers
 * the six address fields from the card and joins them through AppendAddressText, which skips null
 * parts. The class holds no state besides a constant map URL format.
 */
using System;
using System.Linq;
using System.Text;
using AldeLin.Card;

namespace AldeLin.Utils
{
    public class ExtraActionHelperBase
    {
        /// <summary>
        /// One placeholder, placed after the q query parameter; the text carries no scheme.
        /// </summary>
        protected const string MAP_URL_FORMAT = "maps.google.com/maps?q={0}";

        public string FormatPhoneNumberForDialing(string phoneNumber)
        {
            if (phoneNumber == null) return string.Empty;

            // Trim drops any whitespace at the ends, while Replace removes only space characters
            // inside. So " +34 600 11 22 " becomes "+346001122", but a tab in the middle stays.
            var currentNumber  = phoneNumber.Trim();
            return currentNumber.Replace(" ", "");
        }

        protected static string AddHttpPrefixToUrl(string url)
        {
            if (!url.ToLower().StartsWith("http://") && !url.ToLower().StartsWith("https://"))
            {
                url =  "http://" + url;
            }
            return url;
        }

        protected static void AppendAddressText(ref StringBuilder addressText, string textToAdd)
        {
            // Null parts are skipped, but an empty string still adds its trailing space, so gaps
            // can show as double spaces.
            if (textToAdd == null)
            {
                return;
            }
            
            addressText.Append(textToAdd);
            addressText.Append(" ");
        }

        protected static string GetAddressText(Card.Card card)
        {
            string addressCountry = null, addressRegion = null, addressCity = null, addressPostCode = null,
                address1 = null, address2 = null;

            bool emptyAddress = true;

            // When a field kind occurs more than once, the last item wins. emptyAddress, however,
            // stays false once any earlier value was non-empty, even if a later one is empty.
            foreach (CardItem item in card.Items)
            {
                if (item.Field.IsAddressCountry)
                {
                    addressCountry = item.ValueModified.GetReal();
                    if (emptyAddress && !String.IsNullOrEmpty(addressCountry))
                    {
                        emptyAddress = false;
                    }
                }
                else if (item.Field.IsAddressRegion)
                {
                    addressRegion = item.ValueModified.GetReal();
                    if (emptyAddress && !String.IsNullOrEmpty(addressRegion))
                    {
                        emptyAddress = false;
                    }
                }
                else if (item.Field.IsAddressCity)
                {
                    addressCity = item.ValueModified.GetReal();
                    if (emptyAddress && !String.IsNullOrEmpty(addressCity))
                    {
                        emptyAddress = false;
                    }
                }
                else if (item.Field.IsAddressPostCode)
                {
                    addressPostCode = item.ValueModified.GetReal();
                    if (emptyAddress && !String.IsNullOrEmpty(addressPostCode))
                    {
                        emptyAddress = false;
                    }
                }
                else if (item.Field.IsAddress1)
                {
                    address1 = item.ValueModified.GetReal();
                    if (emptyAddress && !String.IsNullOrEmpty(address1))
                    {
                        emptyAddress = false;
                    }
                }
                else if (item.Field.IsAddress2)
                {
                    address2 = item.ValueModified.GetReal();
                    if (emptyAddress && !String.IsNullOrEmpty(address2))
                    {
                        emptyAddress = false;
                    }                    
                }
            }

            if (emptyAddress)
            {
                return null;
            }

            // The text starts with a space and every part ends with one, in the order country,
            // region, post code, city, address 1, address 2. Country "Spain" and city "Madrid"
            // alone give " Spain Madrid ".
            StringBuilder addressText = new StringBuilder(" ");
            AppendAddressText(ref addressText, addressCountry);
            AppendAddressText(ref addressText, addressRegion);
            AppendAddressText(ref addressText, addressPostCode);
            AppendAddressText(ref addressText, addressCity);
            AppendAddressText(ref addressText, address1);
            AppendAddressText(ref addressText, address2);

            return addressText.ToString();
        }
    }
}
