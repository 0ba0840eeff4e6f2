/*
 * Bindable state for a navigation bar: its visibility, menu items, the command run for a tapped
 * item and a state string. Once Init attaches a view, visibility changes are also pushed to that
 * view.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using AldeLin.ViewModelController;

namespace AldeLin.Controls.NavigationBar
{
    public class NavigationBarViewModel : ViewModelBase
    {
        public INavigationBarView _View;

        private bool _IsShown;

        public bool IsShown
        {
            get { return _IsShown; }
            set 
            {
                _IsShown = value;
                // With a view attached, hiding is left to ShowHidePanel and no change is raised.
                // Showing, or any change made without a view, still notifies bindings.
                if (_View == null || _IsShown)
                    RaisePropertyChanged("IsShown");
                if (_View != null)
                    _View.ShowHidePanel(_IsShown);
            }
        }

        private IList<MNMenuItem> _Items;

        public IList<MNMenuItem> Items
        {
            get { return _Items; }
            set
            {
                _Items = value;
                RaisePropertyChanged("Items");
            }
        }

        public RelayCommand<MNMenuItem> ToolbarCommand{get;set;}

        public NavigationBarViewModel(Action<MNMenuItem> delToolBarCommand)
        {
            ToolbarCommand = new RelayCommand<MNMenuItem>(delToolBarCommand);
        }

        public void Init(INavigationBarView view)
        {
            _View = view;
        }

        private string _CurrentState;

        public string CurrentState
        {
            get { return _CurrentState; }
            set 
            { 
                _CurrentState = value;
                RaisePropertyChanged("CurrentState");
            }
        }

        public void Destroy()
        {
            // Going through the Items setter raises a change with null, so bound lists clear.
            Items = null;
            ToolbarCommand = null;
        }

        internal void ResetNavigationBar()
        {
        }


    }
}
