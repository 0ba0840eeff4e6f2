/*
 * Backs the saved-filter list view. It shows FilterListItems built from saved filters and forwards
 * row selections and delete requests, by filter name, to the callbacks set in Init. Init must run
 * before either command fires, because the handlers call the stored actions directly.
 */
using AldeLin.Common.ViewModelController;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using AldeLin.Resources.Strings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AldeLin.List.Filter
{
    public class FilterListViewModel : MNViewModelBase, IFilterListView
    {
        private Action<string> _OnFilterSelectedAction;
        private Action<string, object> _OnFilterDeletedAction;

        public RelayCommand<FilterListItem> FilterSelectedCommand { get; set; }
        public RelayCommand<FilterListItem> FilterDeletedCommand { get; set; }

        private ObservableCollection<FilterListItem> _Items;
        public ObservableCollection<FilterListItem> Items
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

        public FilterListViewModel()
        {
            FilterSelectedCommand = new RelayCommand<FilterListItem>(OnFilterSelectedCommand);
            FilterDeletedCommand = new RelayCommand<FilterListItem>(OnFilterDeletedCommand);
        }

        public void Init(Action<string> filterSelectedAction, Action<string, object> filterDeletedAction)
        {
            _OnFilterSelectedAction = filterSelectedAction;
            _OnFilterDeletedAction = filterDeletedAction;
        }

        public void SetFilters(List<SavedFilter> filters)
        {
            var items = new ObservableCollection<FilterListItem>();
            // Only the name and default flag are copied; the list is rebuilt each time and
            // assigned at once, so the view gets a single Items change.
            foreach (var item in filters.Select(f => new FilterListItem { Name = f.Name, IsDefault = f.IsDefault }))
            {
                items.Add(item);
            }

            Items = items;
        }

        private void OnFilterSelectedCommand(FilterListItem filterItem)
        {
            _OnFilterSelectedAction(filterItem.Name);
        }

        private void OnFilterDeletedCommand(FilterListItem filterItem)
        {
            // The view model passes itself as owner, and the controller hands that owner on to the
            // confirmation message box.
            _OnFilterDeletedAction(filterItem.Name, this);
        }
        public override void Destroy()
        {
 	         // The callbacks are cleared after base teardown, so the view model no longer
 	         // references the controller's handlers.
 	         base.Destroy();
            _OnFilterDeletedAction = null;
            _OnFilterSelectedAction = null;
        }
    }
}
