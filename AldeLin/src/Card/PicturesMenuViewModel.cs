/*
 * Backs the picture size menu. Four relay commands each forward a fixed PictureSize value to the
 * callback passed to Init. Init sets the visibility of the small, medium and large buttons, and it
 * must run before any command executes, because the callback starts out null. IsChecked holds the
 * "remember this choice" state, which PictureImporter reads when a button is pressed. It raises
 * PropertyChanged so the bound view stays in step. Destroy drops the commands and the callback
 * after the base cleanup.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using AldeLin.Common.ViewModelController;

namespace AldeLin.Card
{
    public class PicturesMenuViewModel:MNViewModelBase, IPicturesMenuView
    {
        public bool IsSmallPictureVisible { get; private set; }
        public bool IsMediumPictureVisible { get; private set; }
        public bool IsLargePictureVisible { get; private set; }

        private bool _IsChecked;
        public bool IsChecked
        {
            // Read by the importer's button handler to decide whether the chosen size is saved as
            // a setting.
            get { return _IsChecked; }
            set
            {
                _IsChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }

        private Action<PictureSize> _PictureButtonPressed;

        public PicturesMenuViewModel()
        {
            ResizeSmallPictureCommand = new RelayCommand(OnSmallPictureResizeMenuButtonPressed);
            ResizeMediumPictureCommand = new RelayCommand(OnMediumPictureResizeMenuButtonPressed);
            ResizeLargePictureCommand = new RelayCommand(OnLargePictureResizeMenuButtonPressed);
            OriginalPictureCommand = new RelayCommand(OnOriginalPictureResizeMenuButtonPressed);
        }
        
        public void Init(bool smallPictureVisible, bool mediumPictureVisible, bool largePicturevisible, Action<PictureSize> menuButtonPressed)
        {
            this.IsSmallPictureVisible = smallPictureVisible;
            this.IsMediumPictureVisible = mediumPictureVisible;
            this.IsLargePictureVisible = largePicturevisible;
            // Each later button press invokes this delegate.
            this._PictureButtonPressed = menuButtonPressed;
        }

        
        public RelayCommand ResizeSmallPictureCommand { get; set; }
        private void OnSmallPictureResizeMenuButtonPressed()
        {
            // The commands have no CanExecute check. Visibility is the only thing limiting which
            // sizes are offered.
            this._PictureButtonPressed(PictureSize.Image_Small);
        }

        
        public RelayCommand ResizeMediumPictureCommand { get; set; }
        private void OnMediumPictureResizeMenuButtonPressed()
        {
            this._PictureButtonPressed(PictureSize.Image_Medium);
        }

        public RelayCommand ResizeLargePictureCommand { get; set; }
        private void OnLargePictureResizeMenuButtonPressed()
        {
            this._PictureButtonPressed(PictureSize.Image_Large);
        }

        public RelayCommand OriginalPictureCommand { get; set; }
        private void OnOriginalPictureResizeMenuButtonPressed()
        {
            this._PictureButtonPressed(PictureSize.Image_Original);
        }

        public override void Destroy()
        {
            base.Destroy();

            this.ResizeSmallPictureCommand = null;
            this.ResizeMediumPictureCommand = null;
            this.ResizeLargePictureCommand = null;
            this.OriginalPictureCommand = null;
            
            // After Destroy, a command that still fires would hit a null delegate, so Destroy must
            // come last.
            this._PictureButtonPressed = null;
        }
    }
}
