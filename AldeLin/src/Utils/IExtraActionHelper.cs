/*
 * Hands contact and content actions (email, dialing, web sites, a card's address, PDF or Excel
 * files, HTML, pictures) to the platform, and reformats phone numbers into strings.
 */
namespace AldeLin.Utils
{

    public interface IExtraActionHelper
    {
        void SendEmail(string to);
        void Dial(string number);
        void ShowWebSite(string url);
        void ShowAddress(AldeLin.Card.Card card, object frame);
        void ShowPdfOrExcel(string fileName, bool isPdf, bool isGenerated);
        void ShowHtml(string filePath, bool isGenerated);
        void DisplayPicture(string title, string filePath, bool isGenerated);

        string FormatPhoneNumberForDialing(string phoneNumber);
    }
}
