using AldeLin.Utils;

namespace AldeLin.Diagnostics.Utils
{
  class ExtraActionHelper : ExtraActionHelperBase, AldeLin.Utils.IExtraActionHelper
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

        public void ShowHtml(string filePath, bool isGenerated)
        {
            throw new global::System.NotImplementedException();
        }
    }
}
