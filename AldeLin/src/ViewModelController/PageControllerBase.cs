/*
 * Base class for page controllers that links a page view to its controller. The constructor
 * registers the main menu, menu item and close callbacks on the view, and Destroy unregisters them
 * and drops the view. Subclasses supply the menu items, title and image, and override the barcode,
 * focus, selection and navigation hooks, which do nothing here.
 */
using System.Collections.Generic;

namespace AldeLin.ViewModelController
{
    using AldeLin.Barcode;
    using AldeLin.Help;
    using AldeLin.Pages;

    public abstract class PageControllerBase :
        ControllerBase,
        IBarcodeListener
    {
        private IPageView _ViewBase;
        protected bool _IsDestroyed;
        protected bool _HasPageFocus = false;
        protected int _FocusedRowIndex = 0;

        public abstract List<MNMenuItem> GetMainMenuItems();
        public abstract void OnMainMenuItemClicked(string id);

        public abstract string GetTitle();
        public abstract string GetPageImagePath();

        public PageControllerBase(IPageView view)
            : base(view)
        {
            _ViewBase = view;
            // The menu callback is a private wrapper around GetMainMenuItems, so the subclass
            // builds the item list when the view asks for it.
            view.SetMainMenuClicked(OnMainMenuClicked);
            view.SetMainMenuItemClicked(OnMainMenuItemClicked);
            view.SetCloseClicked(OnCloseClicked);
        }

        public HelpType GetHelpType()
        {
            return _HelpType;
        }

        internal void OnOrientationChanged(MNOrientation pageOrientation)
        {
            // If this controller has a toolbar view
            if (_ViewBase is IToolbarView)
            {
                ((IToolbarView)_ViewBase).OnOrientationChanged(pageOrientation);
            }
            // Scrolling runs for every view after an orientation change, even when the view is not
            // an IToolbarView.
            ScrollToSelectedItem();
        }

        public virtual void OnNavigatedToAgain(MNNavigationMode mode)
        { }

        public virtual void OnSelected()
        {
        }

        public virtual void OnDeselected()
        {
        }

        private List<MNMenuItem> OnMainMenuClicked()
        {		
            return GetMainMenuItems();
        }

        protected virtual void OnCloseClicked()
        { }

        public void SetBarcodeFocus()
        {
            // The parameterless overload passes false for justOpened.
            SetBarcodeFocus(false);
        }

        public virtual void SetBarcodeFocus(bool justOpened)
        { }
        
        public virtual void RemoveBarcodeFocus()
        { }

        public virtual bool CanBarcodeFocus
        {
            // Defaults to false; a subclass that takes barcode focus overrides this.
            get { return false; }
        }

        public virtual void OnBarcodeScannedByCamera(string barcode)
        { }

        public virtual void OnBarcodeScannedByDevice(string barcode, string originalCharacters)
        { }

        public virtual void SetPageFocus()
        {
            _HasPageFocus = true;
        }

        public virtual void RemovePageFocus()
        {
            _HasPageFocus = false;
        }

        public virtual void ScrollToSelectedItem()
        { }

        // Clean up
        public override void Destroy()
        {
            // The base cleanup runs first. The null check makes a second Destroy call skip the
            // unhooking, and clearing the callbacks stops the view from calling back into this
            // controller.
            base.Destroy();
            if (_ViewBase != null)
            {
                _ViewBase.SetMainMenuClicked(null);
                _ViewBase.SetMainMenuItemClicked(null);
                _ViewBase.SetCloseClicked(null);
                _ViewBase = null;
            }
            _IsDestroyed = true;
        }
    }
}
