/*
 * Drives the profile list dialog of the login page. The constructor wires the view's callbacks for
 * a new profile, import, selection and editing, then fills the list. Editing and importing open a
 * LoginConfigurationController in a nested modal dialog, and closing that dialog always refreshes
 * the list. An import parses every profile first, then opens one editor per profile, each one only
 * after the previous editor has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AldeLin.Card;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;

namespace AldeLin.Login
{
    /// <summary>
    /// The profile list of the login page. SelectedConfigName is set when the user picks a profile.
    /// CurrentLoginConfigName follows renames of the profile the login page shows, and becomes null
    /// when that profile is deleted.
    /// </summary>
    public class LoginConfigurationListController : ControllerBase
    {
        private ILoginConfigurationListView _View;
        public string CurrentLoginConfigName { get; private set; }
        public string SelectedConfigName { get; private set; }
        public bool IsConfigurationEditorShown { get; private set; }

        public LoginConfigurationListController(ILoginConfigurationListView view, string currentLoginConfigName)
            : base(view)
        {
            _View = view;
            CurrentLoginConfigName = currentLoginConfigName;
            // Callback order is: new empty profile, import, select, edit by name. The edit
            // callback fetches the stored profile by name each time, so it always opens the
            // current data.
            _View.Init(() => ShowEditor(new LoginConfiguration(), false, null), OnImportClicked, OnSelected,
                name => ShowEditor(LoginConfigurationManager.Instance.Get(name), false, null));
            Refresh();
        }

        public List<ModalDialogButton> GetButtons()
        {
            return ModalDialogButtonListHelper.GetCloseButton();
        }

        /// <summary>
        /// Each profile in the stream is opened in the editor as a new one, one after the other.
        /// </summary>
        public void Import(Stream stream)
        {
            List<LoginConfiguration> configs;
            try
            {
                // A file without profile elements yields a null list, which is treated as empty,
                // so no editor opens.
                configs = ImportedLoginConfigurationsXml.ReadFrom(stream).LoginConfiguration ?? new List<LoginConfiguration>();
            }
            catch (Exception ex)
            {
                // Any read or parse failure is logged and shown as an error, and nothing is
                // imported.
                Trace.LogError(ex);
                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.IMPORT_FAILED, null, this);
                return;
            }
            ImportNext(configs, 0);
        }

        private void ImportNext(List<LoginConfiguration> configs, int index)
        {
            // Recursion ends once index reaches Count. With two profiles, the editor for index 0
            // opens, its close posts ImportNext(1), and that editor's close posts ImportNext(2),
            // which does nothing.
            if (index < configs.Count)
                ShowEditor(configs[index], true, () => MNPlatform.Inst.BeginInvoke(() => ImportNext(configs, index + 1)));
        }

        private void OnImportClicked()
        {
            MNPlatform.Inst.FileOpenSaveHandler.Open(path =>
            {
                // Import has finished reading before it returns, so disposing the stream here
                // leaves the queued editors unaffected, since they hold only parsed profiles.
                using (Stream stream = MNPlatform.Inst.SystemFileHelper.OpenFile(path))
                    Import(stream);
            }, OpenFileType.All);
        }

        private void OnSelected(string name)
        {
            SelectedConfigName = name;
            MNPlatform.Inst.ModalDialogHandler.HideModalDialog(this);
        }

        private void ShowEditor(LoginConfiguration config, bool isFromImport, Action closedAction)
        {
            // The name is taken before the editor can rename the profile, so the close callback
            // can tell whether it was the shown one.
            string name = config.ConfigurationName;
            var editor = new LoginConfigurationController(MNPlatform.Inst.ViewFactory.CreateLoginConfigurationView(), config, isFromImport);
            IsConfigurationEditorShown = true;
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(this, Strings.MENU_LOGIN_CONFIGS, editor, editor.GetButtons(),
                ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue, b =>
                {
                    IsConfigurationEditorShown = false;
                    // A copy or an import is a new profile; only an edit of the shown one moves it.
                    if (!isFromImport && !editor.Copied && name != null && name == CurrentLoginConfigName && editor.ClosedType != LoginConfigurationEditorClosedType.Cancel)
                        CurrentLoginConfigName = editor.CurrentConfig == null ? null : editor.CurrentConfig.ConfigurationName;
                    Refresh();
                    if (closedAction != null)
                        closedAction();
                }, false);
        }

        private void Refresh()
        {
            // Rows are rebuilt from the manager's sorted names each time, so renames and deletes
            // show up without any per-row updates.
            _View.SetConfigurations(LoginConfigurationManager.Instance.GetSortedNames().Select(n => new LoginConfigurationRow(n)).ToList());
        }
    }
}
