/*
 * Gives view models a CustomToolbarViewModel created in the constructor and a ToolbarCommand that
 * forwards a clicked item to the abstract OnToolBarCommand with a null rect. It also provides
 * helpers to close the toolbar, pass on orientation changes and swap an item's image. Destroy
 * tears down the progress base before the toolbar.
 */
using GalaSoft.MvvmLight.Command;
using AldeLin.Controls.Customtoolbar;
using AldeLin.Pages;
using System.Linq;

namespace AldeLin.ViewModelController
{
    public abstract class ToolbarViewModelBase : ProgressViewModelBase, IToolbarView
    {
        private CustomToolbarViewModel _ToolbarViewModel;

        public abstract void OnToolBarCommand(PageToolbarItemViewModel toolbarItem, MNRect rect);

        public void CloseToolbarIfOpened()
        {
            // Returns quietly once Destroy has cleared the toolbar.
            if (ToolbarViewModel == null) return;

            ToolbarViewModel.CloseToolbarIfOpened();
        }

        public void OnOrientationChanged(MNOrientation orientation)
        {
            if (ToolbarViewModel != null) ToolbarViewModel.OnOrientationChanged(orientation);
        }

        public CustomToolbarViewModel ToolbarViewModel
        {
            get { return _ToolbarViewModel; }
            set
            {
                _ToolbarViewModel = value;
                RaisePropertyChanged("ToolbarViewModel");
            }
        }

        public void SetToolbarItemImage(string id, string imageNameOrPath)
        {
            // Matches the first item with the given id, and an unknown id changes nothing and
            // raises no notification.
            PageToolbarItemViewModel pageToolbarItemViewModel = ToolbarViewModel.Items.Where(x => x.Id == id).FirstOrDefault();
            if (pageToolbarItemViewModel != null)
            {
                pageToolbarItemViewModel.SetImageNameOrPath(imageNameOrPath);
                // Re-raises ToolbarViewModel so that bound views redraw the changed image.
                RaiseToolbarChanged();
            }
        }

        protected void RaiseToolbarChanged()
        {
            RaisePropertyChanged("ToolbarViewModel");
        }

        public RelayCommand<PageToolbarItemViewModel> ToolbarCommand { get; set; }
        private void OnToolBarCommand(PageToolbarItemViewModel toolbarItem)
        {
            OnToolBarCommand(toolbarItem, null);
        }

        public ToolbarViewModelBase()
        {
            ToolbarViewModel = new CustomToolbarViewModel();
            ToolbarCommand = new RelayCommand<PageToolbarItemViewModel>(OnToolBarCommand);
        }

        public override void Destroy()
        {
            base.Destroy();
            // The toolbar is destroyed after the progress base has cleaned up, and the property is
            // then nulled.
            ToolbarViewModel.Destroy();
            ToolbarViewModel = null;
            ToolbarCommand = null;
        }
    }
}
