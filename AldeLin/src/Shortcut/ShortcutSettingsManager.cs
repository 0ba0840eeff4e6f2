/*
 * Keeps key-code assignments for global, list, synchronization-list and card actions, plus
 * per-page card field shortcuts, in one in-memory ShortcutSettingXml document that is stored as an
 * XML file in the current configuration directory. Load first reads two flags from the per-login
 * setting store. It then reads the file if it exists, or seeds the Ok and Cancel global entries
 * when there is no file. Save writes the document back to the path that Load recorded, so Load has
 * to run first. Key lookups turn a stored Id back into an enum value, and setters add, update or
 * remove entries by Id. The CheckAndDelete methods find other uses of a key, ask the user, and
 * clear those uses through the same setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Barcode;
using AldeLin.Database;
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Settings;
using AldeLin.Utils;

namespace AldeLin.Shortcut
{
    public class ShortcutSettingsManager
    {
        /// <summary>
        /// Used only by GetOldFilePath, which returns a bare file name built from this prefix and
        /// the login id; Load and Save never use that name.
        /// </summary>
        private const string FILE_NAME_PREFIX = "ShortcutsConfiguredBy";
        private const string FILE_NAME = "_MN_Shortcuts.xml";
        /// <summary>
        /// Set only by Load and read by Save, which writes to whatever path Load last computed.
        /// </summary>
        private string _FilePath;

        /// <summary>
        /// The whole shortcut document. Load replaces it when it reads a non-empty file, so changes
        /// made to it before Load are discarded in that case.
        /// </summary>
        private ShortcutSettingXml Settings { set; get; }

        /// <summary>
        /// Read from the per-login setting "ShortcutEnabled" with a default of false. It is not
        /// part of the XML document, so Save does not write it.
        /// </summary>
        public bool ShortcutEnabled { set; get; }

        /// <summary>
        /// Read from the per-login setting "CloseWindowOnEnterEsc" with a default of true. When no
        /// shortcut file exists, Load uses it to decide whether to seed the Ok and Cancel keys.
        /// </summary>
        public bool CloseWindowOnEnterEscEnabled { set; get; }

        public ShortcutSettingsManager()
        {
            // Starts with a fresh document so Settings is not null before Load runs.
            Settings = new ShortcutSettingXml();

        }


        /// <summary>
        /// Returns the action of the first Global entry whose Key equals key, or null if no entry
        /// has it. The stored Id is parsed by Enum.Parse, which throws ArgumentException when the
        /// Id is not a GlobalShortcut name. For example, after Load has seeded the defaults,
        /// GetGlobal(13) gives GlobalShortcut.Ok.
        /// </summary>
        public GlobalShortcut? GetGlobal(int key)
        {
            var action = GetShortcutActionByKey(Settings.Global, key);
            if (action == null) return null;
            return (GlobalShortcut)Enum.Parse(typeof(GlobalShortcut), action.Id);
        }

        /// <summary>
        /// A null key removes the action's entry, and any other key adds or overwrites it. The same
        /// key can end up on several actions, and the getters then return the first one in list
        /// order.
        /// </summary>
        public void SetGlobal(GlobalShortcut action, int? key)
        {
            SetShortcutKeyByAction(Settings.Global, action.ToString(), key);
        }

        public ListShortcut? GetList(int key)
        {
            var action = GetShortcutActionByKey(Settings.List, key);
            if (action == null) return null;
            return (ListShortcut)Enum.Parse(typeof(ListShortcut), action.Id);
        }

        public SynchronizationListShortcut? GetSynchronization(int key)
        {
            var action = GetShortcutActionByKey(Settings.SynchronizationList, key);
            if (action == null) return null;
            return (SynchronizationListShortcut)Enum.Parse(typeof(SynchronizationListShortcut), action.Id);
        }

        public void SetList(ListShortcut type, int? key)
        {
            SetShortcutKeyByAction(Settings.List, type.ToString(), key);
        }

        public void SetSynchronization(SynchronizationListShortcut type, int? key)
        {
            SetShortcutKeyByAction(Settings.SynchronizationList, type.ToString(), key);
        }

        public CardShortcut? GetCard(int key)
        {
            var action = GetShortcutActionByKey(Settings.Card, key);
            if (action == null) return null;
            return (CardShortcut)Enum.Parse(typeof(CardShortcut), action.Id);
        }

        public void SetCard(CardShortcut type, int? key)
        {
            SetShortcutKeyByAction(Settings.Card, type.ToString(), key);
        }

        /// <summary>
        /// Searches every page group in list order and returns the field name of the first entry
        /// using the key, without saying which page it belongs to. Returns null when no page uses
        /// the key.
        /// </summary>
        public string GetCardFields(int key)
        {
            var action = GetShortcutActionByKey(Settings.CardFields, key);
            return action == null ? null : action.Id;
        }

        /// <summary>
        /// Same lookup as GetCardFields(int), but limited to the group whose Id equals pageName.
        /// Returns null if that page group is missing or has no entry with the key.
        /// </summary>
        public string  GetCardField(string pageName, int key)
        {
            var action = GetShortcutActionByKeyAndId(Settings.CardFields, pageName, key);
            return action == null ? null : action.Id;
        }

        /// <summary>
        /// Assigns or clears the key of one field within one page. The page group is created on
        /// demand only when a key is being set.
        /// </summary>
        public void SetCardField(string pageName, string fieldName, int? key)
        {
            SetShortcutKeyByIdAndAction(Settings.CardFields, pageName, fieldName, key);
        }

        /// <summary>
        /// Returns only a file name, with no directory, built from the prefix and
        /// loginConfig.GetId(true).
        /// </summary>
        public static string GetOldFilePath(LoginConfiguration loginConfig)
        {
            return String.Format("{0}_{1}.xml", FILE_NAME_PREFIX, loginConfig.GetId(true));
        }

        /// <summary>
        /// The same file name as GetFilePath(), placed in the directory of the given login
        /// configuration instead of the current one.
        /// </summary>
        public static string GetFilePath(LoginConfiguration loginConfig)
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath(LoginConfigurationManager.GetDirectoryPath(loginConfig), FILE_NAME);
        }

        /// <summary>
        /// Load uses this path, so the file follows whichever configuration directory is current
        /// when Load is called.
        /// </summary>
        public static string GetFilePath()
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), FILE_NAME);
        }

        /// <summary>
        /// The flags have to be read before the file check, because the branch for a missing file
        /// depends on CloseWindowOnEnterEscEnabled.
        /// </summary>
        public void Load(ILoginSettingDatabaseManager settingsByLogin)
        {
            _FilePath =  GetFilePath();
            ShortcutEnabled = settingsByLogin.LoadSettingBool("ShortcutEnabled", false);
            CloseWindowOnEnterEscEnabled = settingsByLogin.LoadSettingBool("CloseWindowOnEnterEsc", true);
            if (MNPlatform.Inst.SystemFileHelper.IsFileExists(_FilePath))
                using (var dataStream = MNPlatform.Inst.SystemFileHelper.OpenFile(_FilePath, MNFileAccess.Read))
                {
                    // An empty file keeps the current document and does not seed defaults.
                    // Returning here also leaves the using block, which disposes the stream.
                    if (dataStream.Length == 0) return;
                    Settings = ShortcutSettingXml.ReadFrom(dataStream);
                }
            else
            {
                // The two defaults go only into the in-memory document and reach the file only
                // when Save is called.
                if (CloseWindowOnEnterEscEnabled)
                {
                    SetGlobal(GlobalShortcut.Ok, 13);
                    SetGlobal(GlobalShortcut.Cancel, 27);
                }
            }
        }

        /// <summary>
        /// Writes the whole document to the path recorded by Load.
        /// </summary>
        public void Save()
        {
            using (var dataStream = MNPlatform.Inst.SystemFileHelper.OpenFile(_FilePath, MNFileAccess.WriteNew))
            {
                Settings.WriteTo(dataStream);
            }
        }

        #region Read Helper Methods
        /// <summary>
        /// First throws InvalidOperationException when nothing matches, and that case is turned
        /// into null, so callers see the same result as FirstOrDefault.
        /// </summary>
        private ShortcutActionXml GetShortcutActionByKey(List<ShortcutActionXml> actions, int key)
        {
            try
            {
                return actions.First(sc => sc.Key == key);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Two-step lookup: first the page group by Id, then the first entry in that group with the
        /// key. It returns null if either step finds nothing.
        /// </summary>
        private ShortcutActionXml GetShortcutActionByKeyAndId(List<ShortcutActionsXml> actionsList,
            string actionsId, int key)
        {
            ShortcutActionsXml actionsXml = GetShortcutActionsById(actionsList, actionsId);
            if (actionsXml == null) return null;

           ShortcutActionXml action = GetShortcutActionByKey(actionsXml.Actions, key);
           if (action == null) return null;

           return action;
        }

        /// <summary>
        /// Overload for page groups, used by GetCardFields(int). It delegates to
        /// GetShortcutActionsByKey, which scans all groups.
        /// </summary>
        private ShortcutActionXml GetShortcutActionByKey(List<ShortcutActionsXml> actionList, int key)
        {
            var action = GetShortcutActionsByKey(actionList, key);
            if (action == null) return null;
            return action;
        }
        #endregion

        #region Write Helper Methods

        /// <summary>
        /// Covers three cases. With a key and no entry, it appends a new entry with Id set to
        /// action. With a key and an existing entry, it overwrites the key. With a null key, it
        /// removes the entry if there is one. It does not clear the same key from other actions.
        /// </summary>
        private void SetShortcutKeyByAction(List<ShortcutActionXml> actions, string action, int? key)
        {
            ShortcutActionXml actionXml = GetShortcutActionByAction(actions, action);
            if (key != null)
            {
                if (actionXml == null)
                {
                    actionXml = new ShortcutActionXml { Id = action };
                    actions.Add(actionXml);
                }
                actionXml.Key = key.Value;
            }
            else if (actionXml != null)
            {
                actions.Remove(actionXml);
            }

        }

        /// <summary>
        /// Works like SetShortcutKeyByAction, but one level deeper: the page group is looked up or
        /// created first, and the field entry is then handled inside it.
        /// </summary>
        private void SetShortcutKeyByIdAndAction(List<ShortcutActionsXml> actionsList,
            string actionsId, string action, int? key)
        {
            ShortcutActionsXml actionsXml = GetShortcutActionsById(actionsList, actionsId);
            if (actionsXml == null)
            {
                // Clearing a field on a page that has no group is a no-op. Returning here avoids
                // creating an empty group.
                if (key == null) return;
                actionsXml = new ShortcutActionsXml { Id = actionsId };
                actionsList.Add(actionsXml);
            }
            ShortcutActionXml actionXml = GetShortcutActionByAction(actionsXml.Actions, action);
            if (key == null)
            {
                if (actionXml == null) return;
                // Removing a page's last field leaves an empty group in CardFields, and it is
                // saved that way.
                actionsXml.Actions.Remove(actionXml);
            }
            else
            {
                if (actionXml == null)
                {
                    actionXml = new ShortcutActionXml { Id = action };
                    actionsXml.Actions.Add(actionXml);
                }
                actionXml.Key = key.Value;
            }
        }

        #endregion

        #region Search Helper Methods

        private ShortcutActionXml GetShortcutActionByAction(List<ShortcutActionXml> actions, string action)
        {
            return actions.FirstOrDefault(sc => sc.Id == action);
        }

        private ShortcutActionsXml GetShortcutActionsById(List<ShortcutActionsXml> items, string id)
        {
            return items.FirstOrDefault(sc => sc.Id == id);
        }

        /// <summary>
        /// Visits groups in list order and returns the first matching entry. When nothing matches,
        /// the loop ends with null, and an empty list returns the initial null.
        /// </summary>
        private ShortcutActionXml GetShortcutActionsByKey(List<ShortcutActionsXml> items, int key)
        {
            ShortcutActionXml actionXml = null;
            foreach (var i in items)
            {
                actionXml = i.Actions.FirstOrDefault(p => p.Key == key);
                if (actionXml == null) continue;
                return actionXml;
            }
            return actionXml;
        }

        #endregion

        #region user by shortcutsettingsView

        /// <summary>
        /// Every name from StringHelper.GetEnumValues becomes a dictionary entry with its stored
        /// key, or null if it has none. Two entries are then adjusted for barcode scanner state
        /// before the names are parsed back into GlobalShortcut values.
        /// </summary>
        public Dictionary<GlobalShortcut, int?> GetGlobals()
        {
            var result = new Dictionary<GlobalShortcut, int?>();
            var shortcuts = GetShortcuts(Settings.Global, StringHelper.GetEnumValues(GlobalShortcut.Cancel));
            // StartScan is listed only in device-specific scanner mode when the device reports
            // that its scan button can be configured. Otherwise it is dropped from the result.
            var bcd = BarcodeManager.Mode == BarcodeScannerMode.DeviceSpecific && BarcodeManager.DeviceReaderInstance.IsScanButtonConfigurable();
            if (!bcd)
            {
                shortcuts.Remove(GlobalShortcut.StartScan.ToString());
            }
            // In character mode with a prefix character set, this entry shows the value from
            // BarcodeSettingsManager instead of the shortcut document. For example, if the prefix
            // is 36, BarcodePrefixFirstCharacter maps to 36 whatever Global holds. In every other
            // case the entry is removed.
            if (BarcodeManager.Mode == BarcodeScannerMode.CharacterMode &&
                BarcodeSettingsManager.Instance.GetPrefixFirstCharacter().HasValue)
            {
                shortcuts[GlobalShortcut.BarcodePrefixFirstCharacter.ToString()] =
                    BarcodeSettingsManager.Instance.GetPrefixFirstCharacter();
            }
            else
            {
                shortcuts.Remove(GlobalShortcut.BarcodePrefixFirstCharacter.ToString());
            }

            foreach (var shortcut in shortcuts.Keys)
            {
                result[(GlobalShortcut)Enum.Parse(typeof(GlobalShortcut), shortcut)] = shortcuts[shortcut];
            }

            return result;
        }

        /// <summary>
        /// Lists every ListShortcut name with its key or null. Unlike GetGlobals, no entries are
        /// filtered out.
        /// </summary>
        public Dictionary<ListShortcut, int?> GetLists()
        {
            var result = new Dictionary<ListShortcut, int?>();
            var shortcuts = GetShortcuts(Settings.List, StringHelper.GetEnumValues(ListShortcut.Add));
            foreach (var shortcut in shortcuts.Keys)
            {
                result[(ListShortcut)Enum.Parse(typeof(ListShortcut), shortcut)] = shortcuts[shortcut];
            }

            return result;
        }

        public Dictionary<SynchronizationListShortcut, int?> GetSynchronizationList()
        {
            var result = new Dictionary<SynchronizationListShortcut, int?>();
            var shortcuts = GetShortcuts(Settings.SynchronizationList, StringHelper.GetEnumValues(SynchronizationListShortcut.DismissAll));
            foreach (var shortcut in shortcuts.Keys)
            {
                result[(SynchronizationListShortcut)Enum.Parse(typeof(SynchronizationListShortcut), shortcut)] = shortcuts[shortcut];
            }

            return result;
        }

        /// <summary>
        /// Produces one entry per name in enumValues, in that order, with the Key of the first
        /// Global/List/Card entry whose Id matches, or null. Dictionary.Add throws
        /// ArgumentException if enumValues yields the same name twice.
        /// </summary>
        private Dictionary<string, int?> GetShortcuts(List<ShortcutActionXml> shortcutList, IEnumerable<string> enumValues)
        {
            var result = new Dictionary<string, int?>();
            foreach (var value in enumValues)
            {
                var item = shortcutList.FirstOrDefault(g => g.Id == value);
                result.Add(value.ToString(), item != null ? item.Key : (int?)null);
            }
            return result;
        }

        /// <summary>
        /// Every given field gets an entry, with null when the page has no group or the field has
        /// no entry. Add throws if fieldNames contains the same Name twice.
        /// </summary>
        public Dictionary<string, int?> GetCardFields(string pageName, List<Field> fieldNames)
        {
            var result = new Dictionary<string, int?>();

            ShortcutActionsXml actionsXml = GetShortcutActionsById(Settings.CardFields, pageName);
            int? key;
            foreach (var field in fieldNames)
            {
                key = null;
                if (actionsXml != null)
                {
                    ShortcutActionXml actionXml = actionsXml.Actions.FirstOrDefault(sc => sc.Id == field.Name);
                    if (actionXml != null) key = actionXml.Key;
                }
                result.Add(field.Name, key);
            }
            return result;
        }

        /// <summary>
        /// Lists every CardShortcut name with its key or null, using the same pattern as GetLists.
        /// </summary>
        public Dictionary<CardShortcut, int?> GetCards()
        {
            var result = new Dictionary<CardShortcut, int?>();
            var shortcuts = GetShortcuts(Settings.Card, StringHelper.GetEnumValues(CardShortcut.Delete));
            foreach (var shortcut in shortcuts.Keys)
            {
                result[(CardShortcut)Enum.Parse(typeof(CardShortcut), shortcut)] = shortcuts[shortcut];
            }
            return result;
        }

        /// <summary>
        /// Looks in the CardFields group of the page and parses the Id of the first entry with the
        /// key as a CardShortcut. Enum.Parse throws ArgumentException when that Id is not a
        /// CardShortcut name.
        /// </summary>
        public CardShortcut? GetCard(string pageName, int key)
        {
            var action = GetShortcutActionByKeyAndId(Settings.CardFields, pageName, key);
            if (action == null) return null;
            return (CardShortcut)Enum.Parse(typeof(CardShortcut), action.Id);
        }

        /// <summary>
        /// Maps each page Id to the field name that uses the key on that page. Only the first
        /// matching field per page is taken, so the result has at most one entry per page.
        /// </summary>
        public Dictionary<string, string> GetCardField(int key)
        {
            var result = new Dictionary<string, string>();
            foreach (ShortcutActionsXml actionsXml in Settings.CardFields)
            {
                ShortcutActionXml shortcutActionXml = actionsXml.Actions.Where(c => c.Key == key).FirstOrDefault();
                if (shortcutActionXml != null)
                {
                    result[actionsXml.Id] = shortcutActionXml.Id;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the localized label for the settings view. Members without a case return null.
        /// </summary>
        public string GetListShortcutString(ListShortcut shortcut)
        {
            switch (shortcut)
            {
                case ListShortcut.Add:
                    return Strings.LIST_TOOLBAR_TITLE_ADD;
                case ListShortcut.Own:
                    return Strings.LIST_TOOLBAR_TITLE_SALES_PERSON_CODE;
                case ListShortcut.Refresh:
                    return Strings.MENU_REFRESH;
                case ListShortcut.Filter:
                    return Strings.LIST_TOOLBAR_TITLE_FILTER;
                case ListShortcut.Sort:
                    return Strings.LIST_TOOLBAR_TITLE_SORTING;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the localized card action label. Members without a case return null.
        /// </summary>
        public string GetCardShortcutString(CardShortcut shortcut)
        {
            switch (shortcut)
            {
                case CardShortcut.Refresh:
                    return Strings.MENU_REFRESH;
                case CardShortcut.Delete:
                    return Strings.MENU_DELETE_CARD;
                case CardShortcut.ShowHideFields:
                    return Strings.MENU_SHOWHIDE;
                case CardShortcut.ShowHideNavBar:
                    return Strings.MENU_NAVIGATION_PANEL;
                case CardShortcut.NavBarFirst:
                    return Strings.SHORTCUT_CARD_NAVBAR_FIRST;
                case CardShortcut.NavBarPrev:
                    return Strings.SHORTCUT_CARD_NAVBAR_PREVIOUS;
                case CardShortcut.NavBarNext:
                    return Strings.SHORTCUT_CARD_NAVBAR_NEXT;
                case CardShortcut.NavBarLast:
                    return Strings.SHORTCUT_CARD_NAVBAR_LAST;
                case CardShortcut.NavBarAdd:
                    return Strings.SHORTCUT_CARD_NAVBAR_ADD;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the localized global action label. Members without a case return null.
        /// </summary>
        public string GetGlobalShortcutString(GlobalShortcut shortcut)
        {
            switch (shortcut)
            {
                case GlobalShortcut.Ok:
                    return Strings.SHORTCUT_GLOBAL_OK;
                case GlobalShortcut.Cancel:
                    return Strings.SHORTCUT_GLOBAL_CANCEL;
                case GlobalShortcut.Up:
                    return Strings.SHORTCUT_GLOBAL_UP;
                case GlobalShortcut.Down:
                    return Strings.SHORTCUT_GLOBAL_DOWN;
                case GlobalShortcut.Right:
                    return Strings.SHORTCUT_RIGHT;
                case GlobalShortcut.Left:
                    return Strings.SHORTCUT_LEFT;
                case GlobalShortcut.Reset:
                    return Strings.RESET_BUTTON_TEXT;
                case GlobalShortcut.Current:
                    return Strings.CURRENT_BUTTON_TEXT;
                case GlobalShortcut.Clear:
                    return Strings.MENU_CLEAR;
                case GlobalShortcut.FirstExtraAction:
                    return Strings.SHORTCUT_GLOBAL_FIRST_EXTRA;
                case GlobalShortcut.SecondExtraAction:
                    return Strings.SHORTCUT_GLOBAL_SECOND_EXTRA;
                case GlobalShortcut.NextBarcodeField:
                    return Strings.SETTINGS_NEXT_BARCODE_FIELD;
                case GlobalShortcut.StartScan:
                    return Strings.SETTINGS_BARCODE_START_BARCODE_M3;
                case GlobalShortcut.BarcodePrefixFirstCharacter:
                    return Strings.SHORTCUT_GLOBAL_BARCODE_PREFIX;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the localized synchronization-list label. Members without a case return null.
        /// </summary>
        public string GetSynchronizationListString(SynchronizationListShortcut shortcut)
        {
            switch (shortcut)
            {
                case SynchronizationListShortcut.Synchronize:
                    return Strings.SYNCH_LIST_TOOLBAR_SYNCHRONIZE;
                case SynchronizationListShortcut.DismissAll:
                    return Strings.SYNCH_LIST_TOOLBAR_DISMISS_ALL;
                case SynchronizationListShortcut.PendingOnly:
                    return Strings.SYNCH_LIST_TOOLBAR_ONLY_WAIT;
                case SynchronizationListShortcut.StatusRefresh:
                    return Strings.MENU_OFFLINE_ADMIN_STATE_SYNC;
                case SynchronizationListShortcut.UploadForAdmin:
                    return Strings.MENU_OFFLINE_UPLOAD_FOR_ADMIN;
                default:
                    return null;
            }
        }
        #endregion
        #region SetErrors supporters

        /// <summary>
        /// Looks up the key in the list, card, card field and synchronization groups of the
        /// session's manager, not necessarily this instance. If none use it, the method returns
        /// false and shows nothing. Otherwise it shows a yes/no question and returns true at once,
        /// before the answer; the clearing happens later in the callback.
        /// </summary>
        public bool CheckAndDeleteLocalShortcutsIfNeeded(int key, Action afterDelete)
        {
            var ssManager = SessionManager.Instance.ShortcutSettingsManager;
            var listSC = ssManager.GetList(key);
            var cardSC = ssManager.GetCard(key);
            var cardFieldSC = ssManager.GetCardField(key);
            var syncSC = ssManager.GetSynchronization(key);
            // cardFieldSC is never null, because GetCardField(int) always returns a dictionary, so
            // only its count is checked.
            if (listSC == null && cardSC == null && cardFieldSC.Count <= 0 && syncSC == null) return false;
            var localizedNameBuilder = "";
            var totalCount = 0;
            // Each conflict adds one line and counts toward totalCount. The list, sync and card
            // lines show the enum member name as formatted by string.Format.
            if (listSC != null) { localizedNameBuilder += string.Format("\n - {0}: {1}", Strings.HELP_TITLE_LIST, listSC.Value); totalCount++; }
            if (syncSC != null) { localizedNameBuilder += string.Format("\n - {0}: {1}", Strings.MENU_SYNC, syncSC.Value); totalCount++; }
            if (cardSC != null) { localizedNameBuilder += string.Format("\n - {0}: {1}", Strings.HELP_TITLE_CARD, cardSC.Value); totalCount++; }
            if (cardFieldSC.Count > 0)
            {
                foreach (var item in cardFieldSC)
                {
                    // At most three lines are listed in total. For example, with one list conflict
                    // and three card fields, totalCount goes 1, 2, 3, 4: two field lines are
                    // written, the third is skipped, and the "..." marker is added.
                    if (totalCount < 3)
                    {
                        var page = SessionManager.Instance.Configuration.GetPageByName(item.Key);
                        // If the page or field is no longer in the configuration, the stored
                        // page and field names are shown instead.
                        localizedNameBuilder += string.Format("\n - {0}: {1}", page == null ? item.Key : page.LocalizedName, (page == null ? null : page.Fields
                        .Where(field => field.Name == item.Value).Select(s => s.LocalizedName).FirstOrDefault()) ?? item.Value);
                    }
                    totalCount++;
                }
            }
            // The marker appears only when more than three conflicts were counted.
            if (totalCount > 3) localizedNameBuilder += "\n...";
            localizedNameBuilder += "\n";
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(
                                        string.Format(Strings.ERROR_SHORTCUT_LIST_CARD_ALREADY_EXISTS, localizedNameBuilder),
                                        yes =>
                                        {
                                            // Conflicts are cleared only after a yes answer, by
                                            // calling the setters with a null key, and afterDelete
                                            // runs only then. The changes stay in memory until
                                            // Save is called.
                                            if (!yes) return;
                                            if (listSC != null) ssManager.SetList(listSC.Value, null);
                                            if (syncSC != null) ssManager.SetSynchronization(syncSC.Value, null);
                                            if (cardSC != null) ssManager.SetCard(cardSC.Value, null);
                                            if (cardFieldSC.Count > 0)
                                                foreach (var item in cardFieldSC)
                                                    ssManager.SetCardField(item.Key, item.Value, null);
                                            afterDelete();
                                        }, this);
            return true;
        }

        /// <summary>
        /// Version of CheckAndDeleteLocalShortcutsIfNeeded that checks only per-page card field
        /// shortcuts. It uses the same three-line message cap and the same deferred clearing
        /// through the yes callback.
        /// </summary>
        public bool CheckAndDeleteCardFieldsShortcutsIfNeeded(int key, Action afterDelete)
        {
            var ssManager = SessionManager.Instance.ShortcutSettingsManager;
            var cardFieldSC = ssManager.GetCardField(key);
            // Returns false without asking when no page uses the key.
            if (cardFieldSC.Count <= 0) return false;
            var localizedNameBuilder = "";
            var totalCount = 0;
            if (cardFieldSC.Count > 0)
            {
                foreach (var item in cardFieldSC)
                {
                    if (totalCount < 3)
                    {
                        var page = SessionManager.Instance.Configuration.GetPageByName(item.Key);
                        localizedNameBuilder += string.Format("\n - {0}: {1}", page == null ? item.Key : page.LocalizedName, (page == null ? null : page.Fields
                        .Where(field => field.Name == item.Value).Select(s => s.LocalizedName).FirstOrDefault()) ?? item.Value);
                    }
                    totalCount++;
                }
            }
            // As in the method above, "..." is appended only when more than three fields matched.
            if (totalCount > 3) localizedNameBuilder += "\n...";
            localizedNameBuilder += "\n";
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(
                                        string.Format(Strings.ERROR_SHORTCUT_LIST_CARD_ALREADY_EXISTS, localizedNameBuilder),
                                        yes =>
                                        {
                                            // Only a yes answer clears the listed fields and calls
                                            // afterDelete. A no answer leaves everything
                                            // unchanged.
                                            if (!yes) return;
                                            if (cardFieldSC.Count > 0)
                                                foreach (var item in cardFieldSC)
                                                    ssManager.SetCardField(item.Key, item.Value, null);
                                            afterDelete();
                                        }, this);
            return true;
        }

        #endregion

    }


}
