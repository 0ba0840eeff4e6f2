/*
 * Creates one view for each screen or dialog type and returns it as an interface, so callers
 * depend only on the view contracts. Most methods take no arguments and return a fresh view of the
 * named kind, covering cards, lists, filters, login, settings, printers, about pages, editors and
 * helpers.
 */
using AldeLin.About;
using AldeLin.Card;
using AldeLin.Card.ModifyControl;
using AldeLin.Card.Signature;
using AldeLin.Controls;
using AldeLin.Controls.CheckList;
using AldeLin.Help;
using AldeLin.Information;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.List.Sort;
using AldeLin.Login;
using AldeLin.Settings;
using AldeLin.Settings.PrinterSettings;
using AldeLin.Shortcut;
using AldeLin.Synchronization;
using AldeLin.Utils;
namespace AldeLin
{
    public interface IViewFactory
    {
        /// <summary>
        /// Card and list views are the only ones created with an index argument;
        /// CreateLookupListView returns the same IListView type without one.
        /// </summary>
        ICardView CreateCardView(int index);
        IListView CreateListView(int index);
        IListView CreateLookupListView();
        ISynchronizationView CreateSynchronizationView();
        /// <summary>
        /// The home view type is written with its full namespace, since no using directive covers
        /// it.
        /// </summary>
        AldeLin.Home.IHomeView CreateHomeView();
        IFilterView CreateFilterView();
        IFilterListView CreateFilterListView();
        ILoginConfigurationListView CreateLoginConfigurationListView();
        ILoginConfigurationView CreateLoginConfigurationView();
        IFilterSaveView CreateFilterSaveView();
        IAboutView CreateAboutView();
        IOpenSourceLicenseView CreateOpenSourceLicenseView();
        ISortView CreateSortView();
        ICheckListView CreateCheckListView();
        IHtmlView CreateHtmlView();
        IPicturesMenuView CreatePicturesMenuView();
        ITextEditorView CreateTextEditorView();
        IDateTimePickerControlView CreateDateTimePickerControlView();
        IBooleanEditorView CreateBooleanEditorView();
        IInformationView CreateInformationView();
        IHelpView CreateHelpView();
        ISettingsView CreateSettingsView();
        ISignatureView CreateSignatureView();
        IButtonPressView CreateButtonPressView();
        IBarcodeConfigurationView CreateBarcodeConfigurationView();
        IShortcutView CreateShortcutView();
        IAboutThisPageView CreateAboutThisPageView();
        IInputView CreateInputView();
        IPrinterSettingsView CreatePrinterSettingsView();
        IPrinterListView CreatePrinterListView();
        ILoginHelp CreateLoginHelpView();
    }
}
