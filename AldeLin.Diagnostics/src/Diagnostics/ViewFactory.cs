/*
 * Implements IViewFactory for the diagnostics build with every Create method throwing
 * NotImplementedException, so no card, list, filter, settings, login or other view can be built
 * here. Any code path that asks this factory for a view ends in that exception. The using
 * directives bring in the namespaces of the view interfaces, although each return type is also
 * written out in full.
 */
using AldeLin.About;
using AldeLin.Card;
using AldeLin.Card.ModifyControl;
using AldeLin.Home;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.List.Sort;
using AldeLin.Settings;

namespace AldeLin.Diagnostics
{
    class ViewFactory : IViewFactory
    {
        /// <summary>
        /// The index argument is not read before the throw.
        /// </summary>
        public AldeLin.Card.ICardView CreateCardView(int index)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// As with card views, index is ignored.
        /// </summary>
        public AldeLin.List.IListView CreateListView(int index)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Takes no index and throws like the list view.
        /// </summary>
        public AldeLin.List.IListView CreateLookupListView()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Synchronization views throw as well, so any flow opening a sync screen stops here.
        /// </summary>
        public AldeLin.Synchronization.ISynchronizationView CreateSynchronizationView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Home.IHomeView CreateHomeView()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Filter, filter-list and filter-save views each throw.
        /// </summary>
        public AldeLin.List.Filter.IFilterView CreateFilterView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.List.Filter.IFilterListView CreateFilterListView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.List.Filter.IFilterSaveView CreateFilterSaveView()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// About, license and about-this-page views throw too.
        /// </summary>
        public AldeLin.About.IAboutView CreateAboutView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.About.IOpenSourceLicenseView CreateOpenSourceLicenseView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.List.Sort.ISortView CreateSortView()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Check-list, HTML and pictures-menu views also throw.
        /// </summary>
        public AldeLin.Controls.CheckList.ICheckListView CreateCheckListView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Utils.IHtmlView CreateHtmlView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Card.IPicturesMenuView CreatePicturesMenuView()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// None of the card edit-control views (text, date-time or boolean) can be created.
        /// </summary>
        public AldeLin.Card.ModifyControl.ITextEditorView CreateTextEditorView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Card.ModifyControl.IDateTimePickerControlView CreateDateTimePickerControlView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Card.ModifyControl.IBooleanEditorView CreateBooleanEditorView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Information.IInformationView CreateInformationView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Help.IHelpView CreateHelpView()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Settings-related views, including button-press and barcode configuration, throw too.
        /// </summary>
        public AldeLin.Settings.ISettingsView CreateSettingsView()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// The signature view throws as well.
        /// </summary>
        public AldeLin.Card.Signature.ISignatureView CreateSignatureView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Settings.IButtonPressView CreateButtonPressView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Settings.IBarcodeConfigurationView CreateBarcodeConfigurationView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Shortcut.IShortcutView CreateShortcutView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.About.IAboutThisPageView CreateAboutThisPageView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Controls.IInputView CreateInputView()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// Both printer views throw.
        /// </summary>
        public AldeLin.Settings.PrinterSettings.IPrinterSettingsView CreatePrinterSettingsView()
        {
            throw new System.NotImplementedException();
        }
        public AldeLin.Settings.PrinterSettings.IPrinterListView CreatePrinterListView()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// The three login views throw, so a login configuration screen cannot open in this build.
        /// </summary>
        public AldeLin.Login.ILoginConfigurationListView CreateLoginConfigurationListView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Login.ILoginConfigurationView CreateLoginConfigurationView()
        {
            throw new System.NotImplementedException();
        }

        public AldeLin.Login.ILoginHelp CreateLoginHelpView()
        {
            throw new System.NotImplementedException();
        }
    }
}
