// The console host's screens of the device dialogs: the picture size menu and the signature pad (see Screens.cs).
using AldeLin.Card;
using AldeLin.Resources.Strings;

namespace ConsoleHost
{
    static partial class Screens
    {
        /// <summary>
        /// Small, medium and large entries appear only when their visible flags are set, and
        /// original is always offered. Each command runs with a null parameter, and the remember
        /// box is bound to IsChecked.
        /// </summary>
        static void Show(PicturesMenuViewModel view, Screen screen)
        {
            screen.Line(Strings.ASK_IMAGE_SIZE);
            if (view.IsSmallPictureVisible)
                screen.Entry(Strings.IMAGE_SIZE_SMALL, () => view.ResizeSmallPictureCommand.Execute(null));
            if (view.IsMediumPictureVisible)
                screen.Entry(Strings.IMAGE_SIZE_MEDIUM, () => view.ResizeMediumPictureCommand.Execute(null));
            if (view.IsLargePictureVisible)
                screen.Entry(Strings.IMAGE_SIZE_LARGE, () => view.ResizeLargePictureCommand.Execute(null));
            screen.Entry(Strings.IMAGE_SIZE_ORIGINAL, () => view.OriginalPictureCommand.Execute(null));
            screen.Check(Strings.QUESTION_DIALOG_REMEMBER, view.IsChecked, v => view.IsChecked = v);
        }

        static void Show(SignatureView view, Screen screen)
        {
            // Only the signer's name can be entered on a console.
            screen.Ask(Strings.SIGNATURE_VIEW_TITLE, view.Name, v => view.Name = v);
        }
    }
}
