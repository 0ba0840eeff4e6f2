// The console host's platform part: the views the core asks for, its modal dialogs, menus and message boxes.
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin;
using AldeLin.About;
using AldeLin.Card;
using AldeLin.Card.ModifyControl;
using AldeLin.Card.Signature;
using AldeLin.Controls;
using AldeLin.Controls.CheckList;
using AldeLin.Help;
using AldeLin.Home;
using AldeLin.Information;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.List.Sort;
using AldeLin.Login;
using AldeLin.Resources.Strings;
using AldeLin.Settings;
using AldeLin.Settings.PrinterSettings;
using AldeLin.Shortcut;
using AldeLin.State;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.Utils.ModalMenu;
using AldeLin.ViewModelController;

namespace ConsoleHost
{
    /// <summary>The core's own view models; the host's views where the core has none.</summary>
    class ViewFactory : IViewFactory
    {
        /// <summary>A console has no button rectangles: the barcode button's is null, as the card's other rectangles are when unset.</summary>
        public ICardView CreateCardView(int index) { return new CardViewModel { GetBarcodeButtonRectFunc = (row, action) => null }; }
        /// <summary>
        /// The index is ignored: every call returns a fresh ListViewModel, the same type the lookup
        /// list gets.
        /// </summary>
        public IListView CreateListView(int index) { return new ListViewModel(); }
        public IListView CreateLookupListView() { return new ListViewModel(); }
        public ISynchronizationView CreateSynchronizationView() { return new SynchronizationViewModel(); }
        public IHomeView CreateHomeView() { return new HomeViewModel(); }
        public IFilterView CreateFilterView() { return new FilterViewModel(); }
        public IFilterListView CreateFilterListView() { return new FilterListViewModel(); }
        public ILoginConfigurationListView CreateLoginConfigurationListView() { return new LoginConfigurationListViewModel(); }
        /// <summary>
        /// This is the one editor built in this file rather than taken from the core's view models.
        /// </summary>
        public ILoginConfigurationView CreateLoginConfigurationView() { return new LoginConfigurationView(); }
        public IFilterSaveView CreateFilterSaveView() { return new FilterSaveViewModel(); }
        public IAboutView CreateAboutView() { return new AboutViewModel(); }
        public IOpenSourceLicenseView CreateOpenSourceLicenseView() { return new OpenSourceLicenseViewModel(); }
        public ISortView CreateSortView() { return new SortViewModel(); }
        public ICheckListView CreateCheckListView() { return new CheckListViewModel(); }
        public IHtmlView CreateHtmlView() { return new HtmlViewModel(); }
        public IPicturesMenuView CreatePicturesMenuView() { return new PicturesMenuViewModel(); }
        public ITextEditorView CreateTextEditorView() { return new TextEditorViewModel(); }
        public IDateTimePickerControlView CreateDateTimePickerControlView() { return new DateTimePickerControlViewModel(); }
        public IBooleanEditorView CreateBooleanEditorView() { return new BooleanEditorViewModel(); }
        public IInformationView CreateInformationView() { return new InformationViewModel(); }
        public IHelpView CreateHelpView() { return new HelpView(); }
        public ISettingsView CreateSettingsView() { return new SettingsViewModel(); }
        public ISignatureView CreateSignatureView() { return new SignatureView(); }
        public IButtonPressView CreateButtonPressView() { return new ButtonPressView(); }
        public IBarcodeConfigurationView CreateBarcodeConfigurationView() { return new BarcodeConfigurationViewModel(); }
        public IShortcutView CreateShortcutView() { return new ShortcutView(); }
        public IAboutThisPageView CreateAboutThisPageView() { return new AboutThisPageViewModel(); }
        public IInputView CreateInputView() { return new InputViewModel(); }
        public IPrinterSettingsView CreatePrinterSettingsView() { return new PrinterSettingsViewModel(); }
        public IPrinterListView CreatePrinterListView() { return new PrinterListViewModel(); }
        /// <summary>
        /// The same HelpView type serves both ordinary help and login help, as separate instances.
        /// </summary>
        public ILoginHelp CreateLoginHelpView() { return new HelpView(); }
    }

    /// <summary>The login configuration editor, which the core leaves to the platform: one entry per field.</summary>
    class LoginConfigurationView : ProgressViewModelBase, ILoginConfigurationView
    {
        /// <summary>
        /// Starts as an empty profile, so Show can run before SetConfiguration. Show edits this
        /// object in place.
        /// </summary>
        LoginConfiguration _Config = new LoginConfiguration();
        /// <summary>
        /// Both actions stay null until Init runs, and Show hands them to its entries as they are.
        /// </summary>
        Action _Copy, _Help;

        public void Init(Action copyClickedDel, Action helpClickDel)
        {
            _Copy = copyClickedDel;
            _Help = helpClickDel;
        }

        public void SetConfiguration(LoginConfiguration config)
        {
            // Stores a copy, so console edits do not touch the caller's object until
            // GetConfiguration hands back a result.
            _Config = new LoginConfiguration(config);
        }

        public LoginConfiguration GetConfiguration()
        {
            // Returns another copy, so later edits on screen do not change the returned profile.
            var c = new LoginConfiguration(_Config);
            // Every writable string property that is null becomes "", so a profile with a null
            // Instance comes back with Instance "". Bool properties are left untouched.
            foreach (var property in typeof(LoginConfiguration).GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite))
                if (property.GetValue(c) == null)
                    property.SetValue(c, "");
            return c;
        }

        public void Show(Screen screen)
        {
            // The lambdas capture the profile object current at build time. After a later
            // SetConfiguration replaces _Config, answers to an older screen still go to the old
            // object.
            var c = _Config;
            screen.Ask(Strings.LOGIN_CONFIG_TITLE, c.ConfigurationName, v => c.ConfigurationName = v);
            screen.Ask(Strings.LOGIN_SERVER, c.Server, v => c.Server = v);
            screen.Ask(Strings.LOGIN_INSTANCE, c.Instance, v => c.Instance = v);
            screen.Ask(Strings.LOGIN_TENANT, c.Tenant, v => c.Tenant = v);
            screen.Ask(Strings.LOGIN_COMPANY, c.Company, v => c.Company = v);
            screen.Ask(Strings.LOGIN_USERNAME, c.Username, v => c.Username = v);
            screen.Ask(Strings.LOGIN_DOMAIN, c.Domain, v => c.Domain = v);
            // The password shows as asterisks of the same length, so "abc" shows as "***" and null
            // shows as nothing. An answer replaces the password outright.
            screen.Ask(Strings.LOGIN_PASSWORD, new string('*', (c.Password ?? "").Length), v => c.Password = v);
            // The label shows the value at the time the screen was built, and each press flips it.
            screen.Entry(Strings.LOGIN_SSL + ": " + c.SSL, () => c.SSL = !c.SSL);
            screen.Entry(Strings.LOGIN_REMEMBER_PASSWORD + ": " + c.SavePassword, () => c.SavePassword = !c.SavePassword);
            screen.Entry(Strings.COPY_BUTTON_TEXT, _Copy);
            screen.Entry(Strings.MENU_HELP, _Help);
        }
    }

    /// <summary>Shows each modal dialog as the screen on top until one of its buttons closes it.</summary>
    class DialogHandler : ModalDialogHandlerBase
    {
        /// <summary>
        /// The handle given back to the base class. Closing through it always reports not accepted.
        /// </summary>
        class Shown : ICloseableDialog
        {
            public DialogHandler Handler;
            public DialogInfo Dialog;

            public void CloseDialog()
            {
                Handler.Close(Dialog, false);
            }
        }

        /// <summary>
        /// The last dialog in the base class's list, or null when none is open.
        /// </summary>
        public DialogInfo Top { get { return _Dialogs.LastOrDefault(); } }

        protected override ICloseableDialog PresentModalDialog(DialogInfo dialogInfo, ModalDialogSize modalDialogSize, ModalDialogStyle modalDialogStyle, bool isMessageBox)
        {
            // The owner is marked as showing a modal dialog before the handle and button routing
            // are attached.
            SetIsModalDialogShowing(dialogInfo.Owner);
            var shown = new Shown { Handler = this, Dialog = dialogInfo };
            dialogInfo.OtherInfo = shown;
            // Every button, including the screen entries below, goes through Press, so the close
            // check and the accepted result apply the same way.
            dialogInfo.ButtonAction = button => Press(dialogInfo, button);
            return shown;
        }

        /// <summary>A button whose check says no keeps the dialog open; otherwise its action runs and the dialog closes.</summary>
        void Press(DialogInfo dialog, ModalDialogButton button)
        {
            // Presses on a dialog no longer in the list are ignored. A null NoCloseAction always
            // lets the dialog close, and a check that returns false leaves the dialog open without
            // running the button's action.
            if (!_Dialogs.Contains(dialog) || (button.NoCloseAction != null && !button.NoCloseAction()))
                return;
            if (button.Action != null)
                button.Action();
            // Only OK, Apply and Yes close as accepted, so Cancel, No or any other type reports
            // false.
            Close(dialog, button.Type == ModalDialogButtonType.OK || button.Type == ModalDialogButtonType.Apply || button.Type == ModalDialogButtonType.Yes);
        }

        void Close(DialogInfo dialog, bool accepted)
        {
            // A second close of the same dialog does nothing.
            if (!_Dialogs.Contains(dialog))
                return;
            ResetIsModalDialogShowing(dialog.Owner);
            // The owner's modal flag is cleared first, then the closed callback gets the accepted
            // result.
            dialog.ClosedCallback(accepted);
        }

        public Screen Screen(DialogInfo dialog)
        {
            // The body comes from the screen built for the controller's view, and the title and
            // buttons are added on top.
            var screen = Screens.Of(dialog.Controller.View);
            screen.Title = dialog.Title;
            // Null Buttons means no button entries. Each entry is labelled "<Text>".
            foreach (var button in dialog.Buttons ?? new List<ModalDialogButton>())
                screen.Entry("<" + button.Text + ">", () => dialog.ButtonAction(button));
            // The typed words ok and cancel use the base class's CloseTopMostDialog and bypass the
            // button actions. back is bound to the same action as cancel.
            screen.Words["ok"] = () => CloseTopMostDialog(dialog.Controller, true);
            screen.Words["cancel"] = () => CloseTopMostDialog(dialog.Controller, false);
            screen.Words["back"] = screen.Words["cancel"];
            return screen;
        }

        /// <summary>
        /// The console has no group view, layout or repaint, so these do nothing.
        /// </summary>
        public override void ShowHideGroupView(bool show) { }
        public override void ReShow() { }
        public override void Resize() { }
    }

    /// <summary>Shows a menu as the screen on top; a group opens its items.</summary>
    class MenuHandler : IModalMenuHandler
    {
        /// <summary>
        /// Null when no menu is open. Screen must not be called in that state, because it iterates
        /// Items.
        /// </summary>
        public IList<MNMenuItem> Items;
        Action<string> _Pressed;

        /// <summary>
        /// Owner and rectangle are ignored, and a new menu replaces any open one.
        /// </summary>
        public void Show(IList<MNMenuItem> menuItems, Action<string> menuButtonPressed, object owner, MNRect rect)
        {
            Items = menuItems;
            _Pressed = menuButtonPressed;
        }

        /// <summary>
        /// Key events are never handled here.
        /// </summary>
        public bool OnKeyDown(int key) { return false; }
        public bool OnKeyUp(int key) { return false; }

        public void Close()
        {
            Items = null;
            _Pressed = null;
        }

        public Screen Screen()
        {
            var screen = new Screen("Menu");
            foreach (var item in Items)
                screen.Entry(item.Title, () =>
                {
                    var group = item as MNMenuItemGroup;
                    if (group != null)
                    {
                        // Choosing a group swaps in its children and keeps the menu open. back and
                        // cancel close the whole menu rather than returning to the parent group.
                        Items = group.Items;
                        return;
                    }
                    // The callback is taken before Close clears it, and Close runs first so that a
                    // menu opened by the callback is not wiped.
                    var pressed = _Pressed;
                    Close();
                    pressed(item.Id);
                });
            screen.Words["back"] = Close;
            screen.Words["cancel"] = Close;
            return screen;
        }
    }

    /// <summary>Message boxes stacked on top of everything; a button answers and closes one.</summary>
    class MessageBoxes : IMessageBoxHelper
    {
        /// <summary>
        /// One pending message box. Checked holds the check box state until a button answers.
        /// </summary>
        public class Box
        {
            public string Title, Text, CheckBox;
            public bool Checked;
            public string[] Buttons;
            public Action<int, bool> Answer;
        }

        /// <summary>
        /// Every read and write of the list takes its lock, and the newest box is last.
        /// </summary>
        readonly List<Box> _Boxes = new List<Box>();
        /// <summary>
        /// The answer index is the position in these arrays, so index 0 means OK or Yes.
        /// </summary>
        static readonly string[] Ok = { Strings.OK_BUTTON_TEXT };
        static readonly string[] YesNo = { Strings.YES_BUTTON_TEXT, Strings.NO_BUTTON_TEXT };
        static readonly string[] OkCancel = { Strings.OK_BUTTON_TEXT, Strings.CANCEL_BUTTON_TEXT };

        public Box Top { get { lock (_Boxes) return _Boxes.LastOrDefault(); } }

        void Add(string title, string text, string[] buttons, Action<int, bool> answer, string checkBox = null)
        {
            lock (_Boxes)
                _Boxes.Add(new Box { Title = title, Text = text, Buttons = buttons, Answer = answer, CheckBox = checkBox });
        }

        public Screen Screen(Box box)
        {
            var screen = new Screen(box.Title ?? "");
            screen.Lines(box.Text);
            if (box.CheckBox != null)
                screen.Check(box.CheckBox, box.Checked, value => box.Checked = value);
            // A for loop shares one i across iterations, so each entry captures its own copy in
            // index.
            for (int i = 0; i < box.Buttons.Length; i++)
            {
                int index = i;
                screen.Entry("<" + box.Buttons[i] + ">", () =>
                {
                    // The box is removed before Answer runs, so a box the answer adds becomes the
                    // new top.
                    lock (_Boxes)
                        _Boxes.Remove(box);
                    if (box.Answer != null)
                        box.Answer(index, box.Checked);
                });
            }
            return screen;
        }

        public void ShowError(string error, Action finishedAction = null) { ShowError(error, finishedAction, null); }
        /// <summary>
        /// Owner is ignored and the button index is unused, and finishedAction may be null.
        /// </summary>
        public void ShowError(string error, Action finishedAction, object owner) { Add(Strings.ERROR_TITLE, error, Ok, (i, c) => finishedAction?.Invoke()); }
        public void ShowWarning(string warning, Action finishedAction = null) { ShowWarning(warning, finishedAction, null); }
        public void ShowWarning(string warning, Action finishedAction, object owner) { Add(Strings.WARNING_TITLE, warning, Ok, (i, c) => finishedAction?.Invoke()); }
        public void ShowWarningWithCheckBox(string warning, string checkBoxText, Action<bool> finishedAction) { ShowWarningWithCheckBox(warning, checkBoxText, finishedAction, null); }
        public void ShowWarningWithCheckBox(string warning, string checkBoxText, Action<bool> finishedAction, object owner) { Add(Strings.WARNING_TITLE, warning, Ok, (i, c) => finishedAction?.Invoke(c), checkBoxText); }
        public void Show(string title, string text, Action finishedAction = null) { Show(title, text, finishedAction, null); }
        public void Show(string title, string text, Action finishedAction, object owner) { Add(title, text, Ok, (i, c) => finishedAction?.Invoke()); }
        public void ShowYesNoQuestion(string question, Action<bool> finishedAction) { ShowYesNoQuestion(null, question, finishedAction, null); }
        public void ShowYesNoQuestion(string question, Action<bool> finishedAction, object owner) { ShowYesNoQuestion(null, question, finishedAction, owner); }
        public void ShowYesNoQuestion(string title, string question, Action<bool> finishedAction) { ShowYesNoQuestion(title, question, finishedAction, null); }
        /// <summary>
        /// A null title shows as an empty title. Index 0 is Yes, so finishedAction gets true only
        /// for Yes.
        /// </summary>
        public void ShowYesNoQuestion(string title, string question, Action<bool> finishedAction, object owner) { Add(title, question, YesNo, (i, c) => finishedAction?.Invoke(i == 0)); }
        /// <summary>
        /// OK is index 0 and gives true, while Cancel gives false.
        /// </summary>
        public void ShowOKCancelQuestion(string title, string question, Action<bool> finishedAction, object owner) { Add(title, question, OkCancel, (i, c) => finishedAction?.Invoke(i == 0)); }
        public void ShowQuestionWithCheckbox(string title, string question, string checkBoxText, bool isOkCancel, Action<bool, bool> resultAction) { ShowQuestionWithCheckbox(title, question, checkBoxText, isOkCancel, resultAction, null); }
        /// <summary>
        /// isOkCancel only picks the labels: the first button still means true, and the check box
        /// state is passed along.
        /// </summary>
        public void ShowQuestionWithCheckbox(string title, string question, string checkBoxText, bool isOkCancel, Action<bool, bool> resultAction, object owner) { Add(title, question, isOkCancel ? OkCancel : YesNo, (i, c) => resultAction?.Invoke(i == 0, c), checkBoxText); }
        /// <summary>
        /// The id is ignored.
        /// </summary>
        public void ShowQuestionWithButtons(string id, string title, string message, ModalDialogButton[] buttons, Action<int, bool> finishedAction) { ShowQuestionWithButtons(title, message, buttons, finishedAction, null, null); }
        public void ShowQuestionWithButtons(string title, string message, ModalDialogButton[] buttons, Action<int, bool> finishedAction) { ShowQuestionWithButtons(title, message, buttons, finishedAction, null, null); }
        public void ShowQuestionWithButtons(string title, string message, ModalDialogButton[] buttons, Action<int, bool> finishedAction, object owner) { ShowQuestionWithButtons(title, message, buttons, finishedAction, owner, null); }
        public void ShowQuestionWithButtons(string title, string message, ModalDialogButton[] buttons, Action<int, bool> finishedAction, object owner, string checkBoxText)
        {
            // The labels come from the buttons' texts. Choosing the second of [Save, Discard] runs
            // Discard's Action first, then finishedAction(1, checked).
            Add(title, message, buttons.Select(b => b.Text).ToArray(), (i, c) =>
            {
                if (buttons[i].Action != null)
                    buttons[i].Action();
                finishedAction?.Invoke(i, c);
            }, checkBoxText);
        }

        public bool IsDisplayed { get { return Top != null; } }
        /// <summary>
        /// No state is kept, so restoring a state does nothing.
        /// </summary>
        public MessageBoxState GetState() { return null; }
        public void Show(MessageBoxState state) { }
        /// <summary>
        /// All pending boxes are dropped without calling their answers.
        /// </summary>
        public void Destroy() { lock (_Boxes) _Boxes.Clear(); }
    }
}
