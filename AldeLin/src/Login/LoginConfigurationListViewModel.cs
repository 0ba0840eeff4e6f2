/*
 * View model for the list of login configurations. It holds the rows to bind and exposes commands
 * for selecting or editing a row and for the New and Import buttons. Each command forwards to a
 * callback that the controller passes in through Init, and rows are passed on by name only. Init
 * must run before any command fires, and Destroy drops the callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Command;
using AldeLin.ViewModelController;
using AldeLin.Common.ViewModelController;

namespace AldeLin.Login
{    
    public class LoginConfigurationListViewModel : MNViewModelBase, ILoginConfigurationListView
    {
        private System.Action<string> _OnSelectedAction;
        private System.Action<string> _OnEditedAction;
        private System.Action _OnNewAction;
        private System.Action _OnImportAction;
        public RelayCommand<LoginConfigurationRow> SelectedCommand { get; set; }
        public RelayCommand<LoginConfigurationRow> EditedCommand { get; set; }
        public RelayCommand NewButtonCommand { get; set; }
        public RelayCommand ImportButtonCommand { get; set; }
        public LoginConfigurationRow SelectedItem { get; set; }

        private ObservableCollection<LoginConfigurationRow> _Items;
        /// <summary>
        /// Replacing the whole collection raises the change notification, so bindings pick up the
        /// new list.
        /// </summary>
        public ObservableCollection<LoginConfigurationRow> Items 
        {
            get
            {
                return _Items;
            }
            set
            {
                _Items = value;
                RaisePropertyChanged("Items");
            }
        }

        public LoginConfigurationListViewModel()
        {
            SelectedCommand = new RelayCommand<LoginConfigurationRow>(OnSelectedCommand);
            EditedCommand = new RelayCommand<LoginConfigurationRow>(OnEditedCommand);
            NewButtonCommand = new RelayCommand(OnNewButtonClicked);
            ImportButtonCommand = new RelayCommand(OnImportButtonClicked);
        }

        public void Init(System.Action onNewAction, System.Action onImportAction, System.Action<string> selectedAction, System.Action<string> editedAction)
        {
            _OnImportAction = onImportAction;
            _OnNewAction = onNewAction;
            _OnSelectedAction = selectedAction;
            _OnEditedAction = editedAction;
        }

        /// <summary>
        /// Builds a new collection and assigns it once, so the view gets one Items notification
        /// rather than a change for every row.
        /// </summary>
        public void SetConfigurations(List<LoginConfigurationRow> configurations)
        {
            ObservableCollection<LoginConfigurationRow> items = new ObservableCollection<LoginConfigurationRow>();
            foreach (LoginConfigurationRow r in configurations)
            {
                items.Add(r);
            }
            Items = items;
        }

        /// <summary>
        /// Passes only the row's name, which the controller uses to look the configuration up.
        /// </summary>
        private void OnSelectedCommand(LoginConfigurationRow filterItem)
        {
            _OnSelectedAction(filterItem.Name);
        }
        private void OnEditedCommand(LoginConfigurationRow filterItem)
        {
            _OnEditedAction(filterItem.Name);
        }

        private void OnNewButtonClicked()
        {
            _OnNewAction();
        }

        private void OnImportButtonClicked()
        {
            _OnImportAction();
        }

        /// <summary>
        /// Releases the controller's callbacks after the base cleanup, so this view model keeps no
        /// references to the controller.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            _OnImportAction = null;
            _OnNewAction = null;
            _OnEditedAction = null;
            _OnSelectedAction = null;
        }
    }
}
