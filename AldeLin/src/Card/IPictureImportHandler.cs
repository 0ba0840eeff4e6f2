/*
 * Takes or selects a picture and hands it to a callback, saves a resized picture as JPG, and
 * reports whether a picture can be taken and whether a dialog is showing.
 */
using System;
using AldeLin.Utils;

namespace AldeLin.Card
{
    public interface IPictureImportHandler
    {
        void TakePicture(Action<PictureImportInfo> pictureTakenDel);
        void SelectPicture(Action<PictureImportInfo> pictureTakenDel);

        void SavePictureToJpg(PictureResizeInfo info);

        bool CanTakePicture { get; }
        bool IsDialogVisible { get; }
        
    }

}
