/*
 * Opens a full-width modal signature dialog whose OK button saves the drawing to the given path
 * and then runs the supplied callback.
 */
using System;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.Modal;

namespace AldeLin.Card.Signature
{
    public class ModalSignatureHandler : ISignatureHandler
    {
        public bool CreateSignature(string path, Action savedCallback)
        {
            var svm = MNPlatform.Inst.ViewFactory.CreateSignatureView();
            var controller = new SignatureController(svm);

            // Saving happens only when OK is pressed; Cancel leaves no file.
            Action okDelegate = () =>
            {
                svm.SaveSignature(path, savedCallback);
            };

            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.SIGNATURE_VIEW_TITLE, controller, ModalDialogButtonListHelper.GetOKCancelButtons(okDelegate), ModalDialogSize.FullWidth, ModalDialogStyle.AldeLinBlue);
            
            // The method returns false as soon as the dialog is shown. Completion is reported only
            // through savedCallback.
            return false;
        }
    }
}
