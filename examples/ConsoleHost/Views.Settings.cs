// The console host's own views where the core has no view model (help, login help, button press, shortcuts), its
// keyboard and its file dialogs on typed paths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AldeLin;
using AldeLin.Barcode;
using AldeLin.Card;
using AldeLin.Common.ViewModelController;
using AldeLin.Help;
using AldeLin.Login;
using AldeLin.Resources.Strings;
using AldeLin.Settings;
using AldeLin.Shortcut;
using AldeLin.Utils;

namespace ConsoleHost
{
    /// <summary>Help and login help: the core's help texts of the page's kind (HELP_LIST_..., HELP_LOGIN_...).</summary>
    class HelpView : MNViewModelBase, IHelpView, ILoginHelp
    {
        static readonly Dictionary<HelpType, string> Prefixes = new Dictionary<HelpType, string>
        {
            { HelpType.List, "HELP_LIST_" }, { HelpType.Card, "HELP_DETAILS_" }, { HelpType.Report, "HELP_REPORT_" },
            { HelpType.Sync, "HELP_SYNCH_" }, { HelpType.Settings, "HELP_SETTINGS_" }
        };
        /// <summary>The login help has no Init: it shows the login's texts.</summary>
        string _Prefix = "HELP_LOGIN_";

        public void Init(HelpType type)
        {
            _Prefix = Prefixes[type];
        }

        public IEnumerable<string> Texts
        {
            get
            {
                return Strings.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true).Cast<DictionaryEntry>()
                    .Where(e => ((string)e.Key).StartsWith(_Prefix)).OrderBy(e => (string)e.Key).Select(e => (string)e.Value);
            }
        }
    }

    /// <summary>Waits for the key that the shortcut gets; the key word presses it.</summary>
    class ButtonPressView : MNViewModelBase, IButtonPressView
    {
        public string ShortcutName;

        public void SetKeyPressed(Action<int> keyPressed) { }
        public void SetShortcutName(string shortcutName) { ShortcutName = shortcutName; }
    }

    /// <summary>The shortcuts of the global group and of the page; an entry assigns a key or removes the one it has.</summary>
    class ShortcutView : MNViewModelBase, IShortcutView
    {
        public string LocalTitle;
        public List<ShortcutItem> Globals, Locals;
        public Action<ShortcutItem> Clicked;

        public void Init(string localTitle, List<ShortcutItem> globalShortcuts, List<ShortcutItem> listShortcuts, List<ShortcutItem> cardShortcuts, List<ShortcutItem> cardGlobalShortcut, bool isCard)
        {
            LocalTitle = localTitle;
            Globals = globalShortcuts;
            Locals = (isCard ? (cardShortcuts ?? new List<ShortcutItem>()).Concat(cardGlobalShortcut ?? new List<ShortcutItem>()) : listShortcuts ?? new List<ShortcutItem>()).ToList();
        }

        public void SetAddOrRemoveShortcutClicked(Action<ShortcutItem> shortcutAction) { Clicked = shortcutAction; }
    }

    /// <summary>The keyboard the console lacks: the word key asks for a key code and hands its press to the view on top.</summary>
    static class Keyboard
    {
        /// <summary>The core's keyboard reader reads a scanner that types; the console has no camera to scan with.</summary>
        public static List<KeyValuePair<Type, Func<bool>>> BarcodeReaders()
        {
            return new List<KeyValuePair<Type, Func<bool>>>
            {
                new KeyValuePair<Type, Func<bool>>(typeof(BarcodeReaderKeyboardBase), () => true),
                new KeyValuePair<Type, Func<bool>>(typeof(BarcodeReaderCameraBase), () => false)
            };
        }

        public static Screen Add(Screen screen, IViewBase view)
        {
            screen.Words["key"] = () => Program.Ask("Key code", code => Press(view, int.Parse(code)));
            Devices.Add(screen, view);
            return screen;
        }

        /// <summary>Key down, key press for a character key (pressChar), key up, as a keyboard sends them.</summary>
        public static void Press(IViewBase view, int code, char? pressChar = null)
        {
            view.HandleKeyEvent(new MNKeyEventData(MNKeyEventType.KeyDown, code, DateTime.Now));
            if (pressChar != null)
                view.HandleKeyEvent(new MNKeyEventData(MNKeyEventType.KeyPress, pressChar.Value, DateTime.Now));
            view.HandleKeyEvent(new MNKeyEventData(MNKeyEventType.KeyUp, code, DateTime.Now));
        }
    }

    /// <summary>File dialogs on a console: the typed path of an existing file (open) or of a file in an existing folder (save), else asked again; an empty line cancels.</summary>
    class Files : IFileOpenSave
    {
        public bool IsDialogVisible { get; private set; }

        void Ask(string prompt, Func<string, bool> valid, Action<string> selected)
        {
            IsDialogVisible = true;
            Program.Ask(prompt, typed =>
            {
                string path = typed == "" ? null : Path.GetFullPath(typed);
                if (path != null && !valid(path))
                {
                    Ask(prompt, valid, selected);
                    return;
                }
                IsDialogVisible = false;
                if (path != null)
                    selected(path);
            });
        }

        static bool InFolder(string path) { return Directory.Exists(Path.GetDirectoryName(path)) && !Directory.Exists(path); }

        public void Open(Action<string> fileSelectedDel, OpenFileType fileType) { Ask("File to open", File.Exists, fileSelectedDel); }
        public void Save(string base64content, string defaultFileName) { Ask("Save " + defaultFileName + " as", InFolder, path => File.WriteAllBytes(path, Convert.FromBase64String(base64content))); }
        public void SaveFile(string filePath, string defaultFileName) { Ask("Save " + defaultFileName + " as", InFolder, path => MNPlatform.Inst.SystemFileHelper.CopyFile(filePath, path)); }
    }
}
