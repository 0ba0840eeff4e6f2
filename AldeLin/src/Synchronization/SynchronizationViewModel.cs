/*
 * View model for the synchronization page. It shows a bindable list of change log items and
 * exposes a selection, a toolbar and background sync progress. The list and selection are driven
 * through the explicit ISynchronizationView methods. Item button clicks are passed to a callback
 * given through SetItemClicked. Toolbar clicks go to the inherited toolbar delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Command;
using AldeLin.Pages;
using AldeLin.ViewModelController;

namespace AldeLin.Synchronization
{
	public class SynchronizationViewModel : PageViewModelBase, ISynchronizationView
	{
		/// <summary>
		/// Maps a toolbar button's position to its on-screen rectangle; GetToolbarItemRect depends
		/// on it being set.
		/// </summary>
		public Func<int, MNRect> GetToolbarButtonRectFunc;

		private Action<VisibleChangeLogItem> _ItemClicked;
		private ObservableCollection<VisibleChangeLogItem> _Items;

		private int _SelectedIndex;
		private VisibleChangeLogItem _SelectedItem;
		
		public ObservableCollection<VisibleChangeLogItem> Items
		{
			get { return _Items; }
			set
			{
				_Items = value;
				RaisePropertyChanged(() => Items);
			}
		}

		public RelayCommand<VisibleChangeLogItem> ItemButtonCommand { get; set; }

		public int SelectedIndex
		{
			get { return _SelectedIndex; }
			set
			{
				_SelectedIndex = value;
				RaisePropertyChanged(() => SelectedIndex);
			}
		}

		public VisibleChangeLogItem SelectedItem
		{
			get { return _SelectedItem; }
			set
			{
				_SelectedItem = value;
				RaisePropertyChanged(() => SelectedItem);
			}
		}

		public override bool IsMainMenuVisible
		{
			get { return true; }
		}

		public override bool IsCloseButtonVisible
		{
			get { return true; }
		}

		public event Action ItemsChanged;

		public SynchronizationViewModel()
		{
			ItemButtonCommand = new RelayCommand<VisibleChangeLogItem>(OnItemButtonCommand);
			Items = new ObservableCollection<VisibleChangeLogItem>();
		}


		void ISynchronizationView.SetItemClicked(Action<VisibleChangeLogItem> clicked)
		{
			_ItemClicked = clicked;
		}

		/// <summary>
		/// Requires 0 &lt;= pos &lt; Items.Count. SelectedIndex is assigned before the indexer
		/// runs, so an out-of-range pos throws but leaves SelectedIndex changed.
		/// </summary>
		void ISynchronizationView.ScrollTo(int pos)
		{
			SelectedIndex = pos;
			SelectedItem = Items[SelectedIndex];		
		}


		/// <summary>
		/// Refills the existing collection rather than replacing it, so bindings to that instance
		/// see the Clear and Add notifications; subscribers to ItemsChanged are told only after
		/// every item is added.
		/// </summary>
		void ISynchronizationView.SetChangeLogItems(IList<VisibleChangeLogItem> items)
		{
			Items.Clear();
			foreach (var item in items)
			{
				Items.Add(item);
			}
			RaisePropertyChanged("Items");
			if (ItemsChanged != null) ItemsChanged();
		}

		private void OnItemButtonCommand(VisibleChangeLogItem item)
		{
			// SetItemClicked must have been called first; otherwise the null delegate throws here.
			_ItemClicked(item);
		}

		public override void OnToolBarCommand(PageToolbarItemViewModel toolbarItem, MNRect rect)
		{
			// Passes the clicked item's Id and rectangle, with a null third argument, to
			// _DelToolBarClicked.
			_DelToolBarClicked(toolbarItem.Id, rect, null);
		}

		/// <summary>
		/// Searches the toolbar items for the first one with a matching Id and asks
		/// GetToolbarButtonRectFunc for that position's rectangle. For example, an Id found at
		/// index 2 gives GetToolbarButtonRectFunc(2). An unknown Id throws.
		/// </summary>
		public MNRect GetToolbarItemRect(string id)
		{
			for (int i = 0; i < ToolbarViewModel.Items.Count; i++)
			{
				if (ToolbarViewModel.Items[i].Id == id)
					return GetToolbarButtonRectFunc(i);
			}
			throw new Exception("Invalid toolbar button: " + id);
		}

		/// <summary>
		/// Focus is shown only through the page border color, dark while focused; RemoveRowFocus
		/// sets it back to light blue.
		/// </summary>
		public void SetRowFocus(int index)
		{
			PageBorder = new MNColor(MNColorType.Dark);
		}

		public void RemoveRowFocus()
		{
			PageBorder = new MNColor(MNColorType.LightBlue);
		}

		private bool _IsBackgroundSyncInProgress;
		public bool IsBackgroundSyncInProgress
		{
			get { return _IsBackgroundSyncInProgress; }
			set
			{
				if (_IsBackgroundSyncInProgress != value)
				{
					_IsBackgroundSyncInProgress = value;
					RaisePropertyChanged(() => IsBackgroundSyncInProgress);
				}
			}
		}

		private string _BackgroundSyncProgressText;
		public string BackgroundSyncProgressText
		{
			get { return _BackgroundSyncProgressText; }
			set
			{
				// Like IsBackgroundSyncInProgress, this raises change notification only when the
				// value actually differs.
				if (BackgroundSyncProgressText != value)
				{
					_BackgroundSyncProgressText = value;
					RaisePropertyChanged(() => BackgroundSyncProgressText);
				}
			}
		}

		public void SetBackgroundSyncInProgress(bool inProgress)
		{
			IsBackgroundSyncInProgress = inProgress;
		}

		public void SetBackgroundSyncProgress(string progressText)
		{
			BackgroundSyncProgressText = progressText;
		}

		/// <summary>
		/// After the base cleanup, drops callbacks, the command and the item list; methods that use
		/// Items or _ItemClicked throw if called afterwards.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();

			_ItemClicked = null;
			Items = null;
			ItemButtonCommand = null;
			ItemsChanged = null;
			GetToolbarButtonRectFunc = null;
		}
	}
}
