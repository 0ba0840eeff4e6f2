/*
 * Supplies the platform hooks of ModalDialogHandlerBase for the diagnostics build. Each override
 * throws NotImplementedException, so presenting, re-showing, resizing or toggling the group view
 * of a modal dialog ends in that exception.
 */
using AldeLin.Utils.Modal;


namespace AldeLin.Diagnostics.Utils.Modal
{
    class ModalDialogHandler : ModalDialogHandlerBase
    {
        protected override ICloseableDialog PresentModalDialog(DialogInfo dialogInfo, ModalDialogSize modalDialogSize, ModalDialogStyle modalDialogStyle, bool isMessageBox)
        {
            throw new System.NotImplementedException();
        }

        public override void ShowHideGroupView(bool show)
        {
            throw new System.NotImplementedException();
        }

        public override void ReShow()
        {
            throw new System.NotImplementedException();
        }

        public override void Resize()
        {
            throw new System.NotImplementedException();
        }
    }
}	
