/*
 * Implements IExtraActionHelper with members that each throw NotImplementedException. Any email,
 * dialing, web-site, address, document, picture or HTML action routed here therefore ends in that
 * exception rather than a platform call.
 */
using AldeLin.Utils;

namespace AldeLin.Diagnostics.Utils
{
  class ExtraActionHelper : AldeLin.Utils.IExtraActionHelper
    {
        public void SendEmail(string to)
        {
            throw new global::System.NotImplementedException();
        }

        public void Dial(string number)
        {
            throw new global::System.NotImplementedException();
        }

        public void ShowWebSite(string url)
        {
            throw new global::System.NotImplementedException();
        }

        /// <summary>
        /// The card and frame arguments are not read; the exception is thrown before either is
        /// used.
        /// </summary>
        public void ShowAddress(AldeLin.Card.Card card, object frame)
        {
            throw new global::System.NotImplementedException();
        }

        public void ShowPdfOrExcel(string fileName, bool isPdf, bool isGenerated)
        {
            throw new global::System.NotImplementedException();
        }

        public void DisplayPicture(string title, string filePath, bool isGenerated)
        {
            throw new global::System.NotImplementedException();
        }

        /// <summary>
        /// Returns no formatted number; callers get the exception instead of a string.
        /// </summary>
        public string FormatPhoneNumberForDialing(string phoneNumber)
        {
            throw new global::System.NotImplementedException();
        }

        public void ShowHtml(string filePath, bool isGenerated)
        {
            throw new global::System.NotImplementedException();
        }
    }
}
