/*
 * Reads the bundled Licences.txt resource to its end and hands the whole text to the licence view,
 * all within the constructor. The view is therefore filled before ShowModalDialog displays it.
 */
using System.IO;
using AldeLin.Utils;
using AldeLin.ViewModelController;

namespace AldeLin.About
{
    public class OpenSourceLicenseController : ControllerBase
    {
        private IOpenSourceLicenseView _View;

        public OpenSourceLicenseController(IOpenSourceLicenseView view)
            : base(view)
        {
            _View = view;
            string strLic;
            // The using block closes the resource stream once ReadToEnd has consumed it.
            using (Stream st = MNPlatform.Inst.SystemFileHelper.OpenResourceFile("Licences.txt"))
            {
                StreamReader sr=new StreamReader(st);
                strLic = sr.ReadToEnd();
            }
            _View.Init(strLic);
        }
    }
}
