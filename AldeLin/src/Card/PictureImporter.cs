/*
 * Gets a picture from the camera or a file picker through the platform handler, lets the user
 * shrink it to one of three preset boxes or keep the original, saves it as a JPEG in the temp
 * directory, and passes the new path and a title to the caller's delegate. Control runs from
 * TakePicture or SelectPicture to OnImageReady, which works out which presets are smaller than the
 * image. Then either the image is saved unchanged, or ShowMenu applies a remembered choice or
 * opens the size dialog. Both paths lead through CallResizeImage and ResizeImage to SavePicture.
 * The size lists are parallel and indexed by the integer value of PictureSize.
 */
using System;
using System.Collections.Generic;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;

namespace AldeLin.Card
{
    /// <summary>
    /// Carries the source image and the target width, height and path that the platform's JPEG save
    /// reads.
    /// </summary>
    public class PictureResizeInfo
    {
        public object ImageAsStream { get; protected set; }
        public string OriginalFilePath { get; set; }

        public int NewWidth { get; set; }
        public int NewHeight { get; set; }
        public string NewFilePath { get; set; }

        public PictureResizeInfo(object imageAsStream)
        {
            ImageAsStream = imageAsStream;
        }
    }

    public class PictureImportInfo : PictureResizeInfo
    {
        public object ImageAsBitmap { get; private set; }
        public int OriginalWidth { get; private set; }
        public int OriginalHeight { get; private set; }

        public PictureImportInfo(object imageAsStream, object imageAsBitmap, int originalWidth, int originalHeight, string originalFilePath)
            : base(imageAsStream)
        {
            this.ImageAsStream = imageAsStream;
            this.ImageAsBitmap = imageAsBitmap;
            this.OriginalWidth = originalWidth;
            this.OriginalHeight = originalHeight;
            this.OriginalFilePath = originalFilePath;
        }

        /// <summary>
        /// A square image is not landscape, so its LongSize is taken from the height. Both sizes
        /// are equal in that case anyway.
        /// </summary>
        public bool IsLandscape
        {
            get
            {
                return OriginalWidth > OriginalHeight;
            }
        }

        public int LongSize
        {
            get
            {
                return IsLandscape ? OriginalWidth : OriginalHeight;
            }
        }

        public int ShortSize
        {
            get
            {
                return IsLandscape ? OriginalHeight : OriginalWidth;
            }
        }
    }

    public class PictureImporter
    {
        private const int PICTURE_SMALL_SHORT = 240;
        private const int PICTURE_SMALL_LONG = 320;
        private const int PICTURE_MEDIUM_SHORT = 480;
        private const int PICTURE_MEDIUM_LONG = 640;
        private const int PICTURE_LARGE_SHORT = 960;
        private const int PICTURE_LARGE_LONG = 1280;

        private const int DEFAULT_SIZE_ID_NOT_SET = 0;
        private const int DEFAULT_SIZE_ID_SMALL = 1;
        private const int DEFAULT_SIZE_ID_MEDIUM = 2;
        private const int DEFAULT_SIZE_ID_LARGE = 3;
        private const int DEFAULT_SIZE_ID_ORIGINAL = 4;

        private const string IMAGE_SMALL = "IMAGE_SMALL";
        private const string IMAGE_MEDIUM = "IMAGE_MEDIUM";
        private const string IMAGE_LARGE = "IMAGE_LARGE";
        private const string IMAGE_ORIGINAL = "IMAGE_ORIGINAL";

        /// <summary>
        /// These lists share one index: 0 is small, 1 is medium and 2 is large. ResizeImage uses
        /// (int)PictureSize as the index into them.
        /// </summary>
        private List<int> _LongImageSizes;
        private List<int> _ShortImageSizes;
        private List<string> _ImageSizeNames;
        private List<string> _ImageSizeIds;

        public PictureImporter()
        {
            this._LongImageSizes = new List<int>();
            this._LongImageSizes.Add(PICTURE_SMALL_LONG);
            this._LongImageSizes.Add(PICTURE_MEDIUM_LONG);
            this._LongImageSizes.Add(PICTURE_LARGE_LONG);

            this._ShortImageSizes = new List<int>();
            this._ShortImageSizes.Add(PICTURE_SMALL_SHORT);
            this._ShortImageSizes.Add(PICTURE_MEDIUM_SHORT);
            this._ShortImageSizes.Add(PICTURE_LARGE_SHORT);

            this._ImageSizeNames = new List<string>();
            this._ImageSizeNames.Add(Strings.IMAGE_SIZE_SMALL);
            this._ImageSizeNames.Add(Strings.IMAGE_SIZE_MEDIUM);
            this._ImageSizeNames.Add(Strings.IMAGE_SIZE_LARGE);

            this._ImageSizeIds = new List<string>();
            this._ImageSizeIds.Add(IMAGE_SMALL);
            this._ImageSizeIds.Add(IMAGE_MEDIUM);
            this._ImageSizeIds.Add(IMAGE_LARGE);
        }

        public void TakePicture(Action<string, string> pictureTakenDel, AldeLin.Model.Configuration.Page page, AldeLin.Model.Configuration.Field field)
        {
            // The remembered size choice is keyed by page and field, so each picture field keeps
            // its own setting.
            var rememberId = DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.ResizePicture, page, field);

            MNPlatform.Inst.PictureImportHandler.TakePicture(info =>
            {
                OnImageReady(info, rememberId, pictureTakenDel);
            });
        }

        public void SelectPicture(Action<string, string> pictureTakenDel, AldeLin.Model.Configuration.Page page, AldeLin.Model.Configuration.Field field)
        {
            var rememberId = DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.ResizePicture, page, field);

            MNPlatform.Inst.PictureImportHandler.SelectPicture(info =>
            {
                OnImageReady(info, rememberId, pictureTakenDel);
            });
        }

        private void OnImageReady(PictureImportInfo info, string rememberId, Action<string, string> pictureTakenDel)
        {
            try
            {
                // An empty list means the image already fits the small box, so it is saved at its
                // original size without asking.
                var availableSizes = this.GetAvailableSizes(info.LongSize, info.ShortSize);
                if (availableSizes.Count == 0)
                {
                    info.NewHeight = info.OriginalHeight;
                    info.NewWidth = info.OriginalWidth;
                    this.SavePicture(info, pictureTakenDel);
                    return;
                }

                // Declared before the lambda because the lambda captures them. They are read only
                // when a button is pressed, after ShowMenu has assigned them.
                ICloseableDialog resizeDialog = null;
                IPicturesMenuView picturesMenuViewModel = null;

                Action<PictureSize> menuButtonPressed = (id) =>
                {
                    if (picturesMenuViewModel.IsChecked)
                    {
                        // The stored value is the enum value plus one, so 0 keeps meaning "not
                        // set". ShowMenu reverses this mapping.
                        SessionManager.Instance.SettingsByLogin.SaveSetting(rememberId, (int) id + 1);
                    }

                    this.CallResizeImage(info, resizeDialog, id, pictureTakenDel);
                };

                resizeDialog = ShowMenu(availableSizes.Count, info, menuButtonPressed, rememberId, pictureTakenDel, out picturesMenuViewModel);
            }
            catch (OutOfMemoryException oom)
            {
                Utils.Trace.LogError(oom);
                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_BLOB_TOO_BIG_FILE, null);
            }
            catch (Exception exc)
            {
                Utils.Trace.LogError(exc);
                ErrorHelper.ShowError(exc, null);
            }
        }

        private void CallResizeImage(PictureImportInfo info, ICloseableDialog resizeDialog, PictureSize id, Action<string, string> pictureTakenDel)
        {
            // The dialog can be null when a remembered choice skips the menu, so closing is
            // guarded.
            Action closeDialog = () =>
                {
                    if (resizeDialog != null)
                    {
                        resizeDialog.CloseDialog();
                    }
                };

            try
            {
                this.ResizeImage(info, id, pictureTakenDel);
                closeDialog();
            }
            catch (OutOfMemoryException oom)
            {
                Utils.Trace.LogError(oom);
                // closeDialog is handed to the message box instead of being called here, so the
                // dialog is not closed at this point in the error path.
                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_BLOB_TOO_BIG_FILE, closeDialog, resizeDialog);
            }
            catch (Exception exc)
            {
                Utils.Trace.LogError(exc);
                // An out-of-memory error wrapped inside another exception gets the same "file too
                // big" message.
                if (exc.InnerException != null && exc.InnerException is OutOfMemoryException)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_BLOB_TOO_BIG_FILE, closeDialog, resizeDialog);
                }
                else
                {
                    ErrorHelper.ShowError(exc, closeDialog, resizeDialog);
                }
            }
        }

        private void ResizeImage(PictureImportInfo info, PictureSize id, Action<string, string> pictureTakenDel)
        {
            switch (id)
            {
                case PictureSize.Image_Small:
                case PictureSize.Image_Medium:
                case PictureSize.Image_Large:
                    int sizeIndex = (int) id;
                    var newLongSize = this._LongImageSizes[sizeIndex];
                    var newShortSize = this._ShortImageSizes[sizeIndex];
                    // The image is first scaled so its long side fills the box; if the short side
                    // then comes out too big, it is scaled by the short side instead. For example,
                    // 4000x2000 to Small (320x240): scale 0.08 gives a short side of 160, which is
                    // under 240, so the result is 320x160. For 3000x2900: 290 is not under 240, so
                    // the scale becomes 240/2900, giving 248x240. The casts truncate.
                    var scale = (float) newLongSize / (float) info.LongSize;
                    var temporeryNewShortSize = info.ShortSize * scale;
                    if (temporeryNewShortSize < newShortSize)
                    {
                        if (info.IsLandscape)
                        {
                            info.NewWidth = newLongSize;
                            info.NewHeight = (int) temporeryNewShortSize;
                        }
                        else
                        {
                            info.NewWidth = (int) temporeryNewShortSize;
                            info.NewHeight = newLongSize;
                        }
                    }
                    else
                    {
                        scale = (float) newShortSize / (float) info.ShortSize;
                        var temporeryNewLongSize = info.LongSize * scale;
                        if (info.IsLandscape)
                        {
                            info.NewWidth = (int) temporeryNewLongSize;
                            info.NewHeight = newShortSize;
                        }
                        else
                        {
                            info.NewWidth = newShortSize;
                            info.NewHeight = (int) temporeryNewLongSize;
                        }
                    }
                    this.SavePicture(info, pictureTakenDel);
                    break;
                case PictureSize.Image_Original:
                    info.NewHeight = info.OriginalHeight;
                    info.NewWidth = info.OriginalWidth;
                    this.SavePicture(info, pictureTakenDel);
                    break;
                default:
                    // Only the four PictureSize cases are handled; any other value throws here.
                    throw new ArgumentException("Invalid ImageSize value!");
            }
        }

        private void SavePicture(PictureImportInfo info, Action<string, string> pictureTakenDel)
        {
            // A fresh GUID name keeps each save from overwriting an earlier file in the temp
            // directory.
            info.NewFilePath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), Guid.NewGuid().ToString() + ".jpg");

            MNPlatform.Inst.PictureImportHandler.SavePictureToJpg(info);

            string title = MNPlatform.Inst.SystemFileHelper.GetFileName(info.OriginalFilePath);
            // Cuts the part GetFileExtension reports from the original file name and appends "jpg"
            // without adding a dot of its own.
            title = title.Substring(0, title.Length - MNPlatform.Inst.SystemFileHelper.GetFileExtension(title).Length);
            title = title + "jpg";

            pictureTakenDel(info.NewFilePath, title);
        }

        /// <summary>
        /// The sizes are checked smallest first. The loop stops at the first box the image already
        /// fits, so the list holds only the boxes the image exceeds. For example, 1000x700 exceeds
        /// 320x240 and 640x480 but fits 1280x960, giving two sizes. Only the count is used by
        /// callers.
        /// </summary>
        private List<string> GetAvailableSizes(int longSize, int shortSize)
        {
            List<string> result = new List<string>();
            for (int i = 0; i < _LongImageSizes.Count; i++)
            {
                if (longSize <= _LongImageSizes[i] && shortSize <= this._ShortImageSizes[i])
                {
                    break;
                }
                result.Add(this._ImageSizeNames[i]);
            }
            return result;
        }

        private ICloseableDialog ShowMenu(int availableSizeCount, PictureImportInfo info, Action<PictureSize> menuButtonPressed, string rememberId, Action <string, string> pictureTakenDel, out IPicturesMenuView viewModel)
        {
            // A stored value above zero applies the earlier choice without showing the menu.
            var rememberResizeImageId = SessionManager.Instance.SettingsByLogin.LoadSettingInt(rememberId);
            if (rememberResizeImageId > 0)
            {
                if (rememberResizeImageId == DEFAULT_SIZE_ID_ORIGINAL)
                {
                    // The stored 4 (Original) becomes 3, which is the value cast to
                    // PictureSize.Image_Original below.
                    rememberResizeImageId = 3;
                }
                else
                {
                    // A remembered size larger than the image allows is lowered to the largest
                    // available one. For example, a stored 3 (Large) with two sizes available
                    // becomes 2, then 1 after the decrement, which is Medium.
                    if (rememberResizeImageId > availableSizeCount)
                    {
                        rememberResizeImageId = availableSizeCount;
                    }
                    --rememberResizeImageId;
                }

                // Passes a null dialog, so nothing needs closing. The out parameter and the return
                // value are both null on this path.
                this.CallResizeImage(info, null, (PictureSize)rememberResizeImageId, pictureTakenDel);

                viewModel = null;
                return null;
            }
            else
            {
                viewModel = MNPlatform.Inst.ViewFactory.CreatePicturesMenuView();

                // The first availableSizeCount size buttons are shown. The Original command has no
                // visibility flag here.
                viewModel.Init(availableSizeCount > 0, availableSizeCount > 1, availableSizeCount > 2, menuButtonPressed);

                ControllerBase controller = new ControllerWithViewBase(viewModel);

                return MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.MENU_BLOB_UPLOAD, controller, ModalDialogButtonListHelper.GetCancelButton(), ModalDialogSize.Normal, ModalDialogStyle.AldeLinBlue);
            }
        }
    }
}
