/*
 * View model holding an HTML string, which is set through Init and readable from outside only via
 * Html.
 */
using AldeLin.Common.ViewModelController;

namespace AldeLin.Utils
{
    public class HtmlViewModel : MNViewModelBase, IHtmlView
    {
        public string Html {
            get;
            private set; 
        }

        public void Init(string html)
        {
            Html = html;
        }

        public override void Destroy()
        {
            base.Destroy();
        }
    }
}
