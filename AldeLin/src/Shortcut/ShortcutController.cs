/*
 * Builds the shortcut-settings page and handles adding or removing a key binding. Init reads the
 * current bindings from the session's ShortcutSettingsManager into ShortcutItem lists and hands
 * them to the view. Globals are always included, plus list, sync-list or card entries depending on
 * the page type, and Init then registers OnAddOrRemoveShortcutClicked. A click on a bound item
 * asks whether to delete it. A click on an unbound item opens a key-capture dialog, checks the
 * pressed key against existing bindings, stores it and saves. Init then reruns with the remembered
 * type and page, so the view is rebuilt from the saved state.
 */
using System;
using System.Collections.Generic;
using AldeLin.ViewModelController;
using AldeLin.Model.Configuration;
using AldeLin.Utils.Modal;
using AldeLin.Resources.Strings;
using AldeLin.Settings;
using AldeLin.Utils;
using AldeLin.Card;

namespace AldeLin.Shortcut
{
    public class ShortcutController : ControllerBase
    {
        private IShortcutView _View;
        /// <summary>
        /// _Type and _CardPage are kept so every save can rebuild the page through Init with the
        /// same arguments.
        /// </summary>
        private ShortcutPageType _Type;
        private Page _CardPage;

        public ShortcutController(IShortcutView view) : base(view)
        {
            _View = view;
        }

        /// <summary>
        /// Can run many times: each call rebuilds every list from the manager and registers the
        /// click handler with the view again.
        /// </summary>
        public void Init(ShortcutPageType type, Page cardPage)
        {
            _Type = type;
            _CardPage = cardPage;

            bool shouldHaveExpandableList = false;

            // Add Globals
            Dictionary<GlobalShortcut, int?> glbShortcuts = SessionManager.Instance.ShortcutSettingsManager.GetGlobals();
            List<ShortcutItem> globals = new List<ShortcutItem>();
            foreach (GlobalShortcut key in glbShortcuts.Keys)
            {
                // The barcode-prefix global is listed but marked not editable; every other global
                // keeps the default of editable.
                globals.Add(new ShortcutItem()
                {
                    RealValue = key.ToString(),
                    ShortcutKey = glbShortcuts[key],
                    VisibleValue = SessionManager.Instance.ShortcutSettingsManager.GetGlobalShortcutString(key),
                    ShortcutType = ShortcutType.Global,
                    IsEditable = key != GlobalShortcut.BarcodePrefixFirstCharacter
                });
            }

            // Add Lists
            string currentName = null;
            // Only the lists for the current page type get created; the rest stay null and reach
            // the view as null.
            List<ShortcutItem> lists = null;
            List<ShortcutItem> cardShortcuts = null;
            List<ShortcutItem> cardGlobalShortcuts = null;
            List<ShortcutItem> cardRealFields = null;
            List<ShortcutItem> syncLists = null;

            if (_Type == ShortcutPageType.List)
            {
                currentName = Strings.HELP_TITLE_LIST;
                lists = new List<ShortcutItem>();
                Dictionary<ListShortcut, int?> lstShortcuts = SessionManager.Instance.ShortcutSettingsManager.GetLists();
                foreach (ListShortcut key in lstShortcuts.Keys)
                {
                    lists.Add(new ShortcutItem()
                    {
                        RealValue = key.ToString(),
                        ShortcutKey = lstShortcuts[key],
                        VisibleValue = SessionManager.Instance.ShortcutSettingsManager.GetListShortcutString(key),
                        ShortcutType = ShortcutType.List
                    });
                }

            }

            // Add SynchronizationLists
            if (_Type == ShortcutPageType.SynchronizationList)
            {
                currentName = Strings.MENU_SYNC;
                syncLists = new List<ShortcutItem>();
                Dictionary<SynchronizationListShortcut, int?> lstShortcuts = SessionManager.Instance.ShortcutSettingsManager.GetSynchronizationList();
                foreach (SynchronizationListShortcut key in lstShortcuts.Keys)
                {
                    syncLists.Add(new ShortcutItem()
                    {
                        RealValue = key.ToString(),
                        ShortcutKey = lstShortcuts[key],
                        VisibleValue = SessionManager.Instance.ShortcutSettingsManager.GetSynchronizationListString(key),
                        ShortcutType = ShortcutType.SyncList
                    });
                }
            }

            // Add cards
            if (_Type == ShortcutPageType.Card && _CardPage != null)
            {
                // Reached only when a card page is given; a Card type with a null page falls
                // through with only the globals and a null title.
                currentName = _CardPage.LocalizedName;
                cardShortcuts = new List<ShortcutItem>();
                cardGlobalShortcuts = new List<ShortcutItem>();
                // Get current card's editable fields
                List<Field> toolbarFields = CardToolbarItemCollector.GetToolbarFields(_CardPage);
                // The field dictionary is built from the same toolbar field list, and
                // GetCardShortcut walks both in step, so they must hold the same fields in the
                // same order.
                Dictionary<string, int?> crdFields = SessionManager.Instance.ShortcutSettingsManager.GetCardFields(_CardPage.Name, toolbarFields);
                Dictionary<CardShortcut, int?> crdShortcuts = SessionManager.Instance.ShortcutSettingsManager.GetCards();
                cardShortcuts.AddRange(GetCardShortcut(_CardPage.Name, toolbarFields, crdFields));
                // Passing null fields selects the card-wide labels and the Card type instead of
                // CardField.
                cardGlobalShortcuts.AddRange(GetCardShortcut(null, null, crdShortcuts));
                // Only card pages ask the view for the expandable layout.
                shouldHaveExpandableList = true;
            }

            // The view has a single slot for list entries. On a List page, lists is kept because
            // syncLists is null. On a SynchronizationList page, lists is null and takes syncLists.
            // On other pages both are null.
            if (lists == null || syncLists != null)
                lists = syncLists;

            _View.Init(currentName, globals, lists, cardShortcuts, cardGlobalShortcuts, shouldHaveExpandableList);
            _View.SetAddOrRemoveShortcutClicked(OnAddOrRemoveShortcutClicked);
        }
        /// <summary>
        /// Turns a field-name dictionary into items. With toolbarFields given, the i-th key is
        /// labelled with the i-th field's localized name and typed CardField, with the page name
        /// attached. With null, the key is parsed as a CardShortcut for its label and typed Card.
        /// toolbarFields needs at least as many entries as the dictionary has keys.
        /// </summary>
        private List<ShortcutItem> GetCardShortcut(string pageName, List<Field> toolbarFields, Dictionary<string, int?> cardShortcuts)
        {
            List<ShortcutItem> items = new List<ShortcutItem>();
            int i = 0;
            string visibleValue = null;

            foreach (string key in cardShortcuts.Keys)
            {
                if (toolbarFields != null)
                    // use custom localized field
                    visibleValue = toolbarFields[i++].LocalizedName;
                else
                    visibleValue = SessionManager.Instance.ShortcutSettingsManager.GetCardShortcutString((CardShortcut)Enum.Parse(typeof(CardShortcut), key));

                items.Add(new ShortcutItem()
                {
                    RealValue = key,
                    ShortcutKey = cardShortcuts[key],
                    VisibleValue = visibleValue,
                    ShortcutType = toolbarFields == null ? ShortcutType.Card : ShortcutType.CardField,
                    PageName = pageName
                });
            }

            return items;
        }
        /// <summary>
        /// Same as the string-keyed overload but for CardShortcut keys; it sets no PageName, and
        /// Init calls it only with null fields.
        /// </summary>
        private List<ShortcutItem> GetCardShortcut(string pageName, List<Field> toolbarFields, Dictionary<CardShortcut, int?> cardShortcuts)
        {
            List<ShortcutItem> items = new List<ShortcutItem>();
            int i = 0;
            string visibleValue = null;

            foreach (CardShortcut key in cardShortcuts.Keys)
            {
                if (toolbarFields != null)
                    // use custom localized field
                    visibleValue = toolbarFields[i++].LocalizedName;
                else
                    visibleValue = SessionManager.Instance.ShortcutSettingsManager.GetCardShortcutString(key);

                items.Add(new ShortcutItem()
                {
                    RealValue = key.ToString(),
                    ShortcutKey = cardShortcuts[key],
                    VisibleValue = visibleValue,
                    ShortcutType = toolbarFields == null ? ShortcutType.Card : ShortcutType.CardField
                });
            }

            return items;
        }

        /// <summary>
        /// A set ShortcutKey means the click removes the binding; otherwise it adds one.
        /// </summary>
        private void OnAddOrRemoveShortcutClicked(ShortcutItem shortcut)
        {
            if (shortcut.ShortcutKey != null)
            {
                MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.DELETE_QUESTION, (yes) =>
                    {
                        if (yes)
                        {
                            switch (shortcut.ShortcutType)
                            {
                                case ShortcutType.Global:
                                    SessionManager.Instance.ShortcutSettingsManager.SetGlobal(shortcut.GlobalShortcut, null);
                                    break;
                                case ShortcutType.List:
                                    SessionManager.Instance.ShortcutSettingsManager.SetList(shortcut.ListShortcut, null);
                                    break;
                                case ShortcutType.Card:
                                    SessionManager.Instance.ShortcutSettingsManager.SetCard(shortcut.CardShortcut, null);
                                    break;
                                case ShortcutType.CardField:
                                    SessionManager.Instance.ShortcutSettingsManager.SetCardField(shortcut.PageName, shortcut.RealValue, null);
                                    break;
                                case ShortcutType.SyncList:
                                    SessionManager.Instance.ShortcutSettingsManager.SetSynchronization(shortcut.SynchronizationListShortcut, null);
                                    break;
                            }
                            // After a confirmed removal the settings are saved and Init rebuilds
                            // the page, so the item shows as unbound.
                            SessionManager.Instance.ShortcutSettingsManager.Save();
                            Init(_Type, _CardPage);
                        }
                    }, this);

            }
            else
            {
                string shortcutName = shortcut.VisibleValue;
                Action<int> onKeySelected = (keyCode) =>
                {
                    ShortcutSettingsManager ssManager = SessionManager.Instance.ShortcutSettingsManager;

                    // null is no shortcut, true prefix is also not possible
                    bool hasPrefixFirst = BarcodeSettingsManager.Instance.GetPrefixFirstCharacter() != null && (ushort)keyCode == (ushort)BarcodeSettingsManager.Instance.GetPrefixFirstCharacter();
                    if (ssManager.GetGlobal(keyCode) != null || hasPrefixFirst == true)
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_SHORTCUT_GLOBAL_ALREADY_EXISTS, () => { }, _View);
                        return;
                    }

                    // A key used by a card-wide shortcut is refused only for Card and CardField
                    // items; list and sync-list items may share it.
                    if (ssManager.GetCard(keyCode) != null)
                    {
                        if (shortcut.ShortcutType == ShortcutType.CardField || shortcut.ShortcutType == ShortcutType.Card)
                        {
                            MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_SHORTCUT_CARD_ALREADY_EXISTS, () => { }, _View);
                            return;
                        }
                    }

                    switch (shortcut.ShortcutType)
                    {
                        case ShortcutType.Global:
                            // When this returns true, the assignment, save and rebuild are left to
                            // the callback handed in, so the method returns here rather than doing
                            // them twice.
                            if (ssManager.CheckAndDeleteLocalShortcutsIfNeeded(keyCode, () =>
                            {
                                ssManager.SetGlobal(shortcut.GlobalShortcut, keyCode);
                                ssManager.Save();
                                Init(_Type, _CardPage);
                            }))
                                return;
                            ssManager.SetGlobal(shortcut.GlobalShortcut, keyCode);
                            break;
                        case ShortcutType.List:
                            if (ssManager.GetList(keyCode) != null)
                            {
                                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_SHORTCUT_LIST_ALREADY_EXISTS, () => { }, _View);
                                return;
                            }
                            ssManager.SetList(shortcut.ListShortcut, keyCode);
                            break;
                        case ShortcutType.Card:
                            // As for globals, a true result hands the set, save and rebuild to the
                            // callback.
                            if (ssManager.CheckAndDeleteCardFieldsShortcutsIfNeeded(keyCode, () =>
                            {
                                ssManager.SetCard(shortcut.CardShortcut, keyCode);
                                ssManager.Save();
                                Init(_Type, _CardPage);
                            }))
                                return;
                            ssManager.SetCard(shortcut.CardShortcut, keyCode);
                            break;
                        case ShortcutType.CardField:
                            // Field conflicts are checked per page, so the same key may bind
                            // fields on different pages.
                            if (!String.IsNullOrEmpty(ssManager.GetCardField(shortcut.PageName, keyCode)))
                            {
                                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_SHORTCUT_CARD_ALREADY_EXISTS, () => { }, _View);
                                return;
                            }
                            ssManager.SetCardField(shortcut.PageName, shortcut.RealValue, keyCode);
                            break;
                        case ShortcutType.SyncList:
                            if (ssManager.GetSynchronization(keyCode) != null)
                            {
                                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_SHORTCUT_SYNCHRONIZATION_ALREADY_EXISTS, () => { }, _View);
                                return;
                            }
                            ssManager.SetSynchronization(shortcut.SynchronizationListShortcut, keyCode);
                            break;
                    }

                    // Reached only by successful paths; every refusal returns before anything is
                    // saved.
                    ssManager.Save();
                    Init(_Type, _CardPage);
                };

                ShowButtonPressDialog(shortcutName, onKeySelected);
            }
        }


        /// <summary>
        /// Opens a modal key-capture dialog. A pressed key tears down the view, the dialog and the
        /// controller before passing the code on. Cancel destroys the view and the controller and
        /// never calls keySelected, so no binding changes.
        /// </summary>
        private void ShowButtonPressDialog(string shortcutName, Action<int> keySelected)
        {
            IButtonPressView vm = MNPlatform.Inst.ViewFactory.CreateButtonPressView();
            ICloseableDialog buttonPressDialog = null;
            ButtonPressController buttonPressController = null;

            // The callback reads buttonPressDialog, which is assigned only after ShowModalDialog
            // returns, so no key may be reported before then.
            buttonPressController = new ButtonPressController(vm, shortcutName, (keyCode) =>
            {
                vm.Destroy();
                buttonPressDialog.CloseDialog();
                buttonPressController.Destroy();
                keySelected(keyCode);
            });

            List<ModalDialogButton> modalButtons = new List<ModalDialogButton>
        {
            new ModalDialogButtonText(Strings.CANCEL_BUTTON_TEXT, () =>
            {
                vm.Destroy();
                buttonPressController.Destroy();
            })
        };

            buttonPressDialog = MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(
                    this, Strings.MENU_SHORTCUT, buttonPressController, modalButtons, ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }
    }

}
