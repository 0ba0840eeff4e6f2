// The console host's stand-ins for showing the results of the card actions: toasts (passing notices, printed on standard
// error so that the screens printed on standard output stay as they are), and the files the core opens to view (a
// report, a function's file), printed with their path and contents.
using System;
using AldeLin.Card;
using AldeLin.Utils;

namespace ConsoleHost
{
    class Toasts : IToastHelper
    {
        public void Show(string text) { Console.Error.WriteLine("~ " + text); }
        public void Show(string text, int interval) { Show(text); }
        public void Show(string text, bool withSound) { Show(text); }
        public void Show(string text, int interval, bool withSound) { Show(text); }
        public void ShowWithForce(string text) { Show(text); }
    }

    class Viewer : ExtraActionHelperBase, IExtraActionHelper
    {
        static void Open(string path)
        {
            var files = MNPlatform.Inst.SystemFileHelper;
            Console.WriteLine("-- Opened " + files.GetFullPath(path) + ":");
            foreach (string line in files.ReadFileContentInUTF8(path).TrimEnd().Split('\n'))
                Console.WriteLine("   " + line.TrimEnd('\r'));
        }

        public void ShowPdfOrExcel(string fileName, bool isPdf, bool isGenerated) { Open(fileName); }
        public void ShowHtml(string filePath, bool isGenerated) { Open(filePath); }
        public void DisplayPicture(string title, string filePath, bool isGenerated) { Open(filePath); }
        public void SendEmail(string to) { throw new NotSupportedException("The console host sends no e-mail."); }
        public void Dial(string number) { throw new NotSupportedException("The console host dials no number."); }
        public void ShowWebSite(string url) { throw new NotSupportedException("The console host opens no web site."); }
        public void ShowAddress(Card card, object frame) { throw new NotSupportedException("The console host shows no map."); }
    }
}
