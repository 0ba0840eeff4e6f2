/*
 * Holds the bindable state of a custom toolbar: its item list, button width and margin. It relays
 * item, orientation and close events to whoever sets the matching callback properties. A margin
 * with a positive left edge marks the popup layout, which ShowInPopUp sets and IsShowInPopUp
 * reads. Destroy drops the callbacks and items so no subscriber is called afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AldeLin.Pages;
using AldeLin.ViewModelController;

namespace AldeLin.Controls.Customtoolbar
{
    public class CustomToolbarViewModel : INotifyPropertyChanged
    {
        private const int BUTTON_WIDTH = 70;
        private const int BUTTON_WIDTH_WIDE = 90;
        private List<PageToolbarItemViewModel> _Items;
        private int _MaxWidth;
        private MNThickness _Margin;

        public CustomToolbarViewModel()
        {
            Margin = new MNThickness(0, 0, 0, 0);
            MaxWidth = BUTTON_WIDTH;
        }

        #region public members
        public IList<PageToolbarItemViewModel> Items
        {
            get { return _Items; }
            set
            {
                // Copies the given list, so later changes to the caller's list are not seen here.
                // ItemsChanged subscribers receive the underlying menu items, not the view models.
                // A null value throws from the List constructor.
                _Items = new List<PageToolbarItemViewModel>(value);
                OnPropertyChanged("Items");

                if (ItemsChanged != null)
                    ItemsChanged(_Items.Select(i => i.Item).ToList());
            }
        }

        public Action<IList<MNMenuItem>> ItemsChanged { get; set; }
        public Action<MNOrientation> OrientationChanged{ get; set; }
        public Action ToolbarClosingNeeded { get; set; }

        internal void CloseToolbarIfOpened()
        {
            if (ToolbarClosingNeeded != null)
                ToolbarClosingNeeded();
        }

        internal void ShowInPopUp()
        {
            Margin = new MNThickness(2, 0, 2, 0);
        }

        public bool IsShowInPopUp
        {
            get
            {
                // The zero margins set by the constructor read as false. After ShowInPopUp, the
                // left margin of 2 reads as true.
                return Margin.Left > 0;
            }
        }

        public int MaxWidth
        {
            get { return _MaxWidth; }
            set 
            { 
                _MaxWidth = value;
                OnPropertyChanged("MaxWidth");
            }
        }

        public MNThickness Margin
        {
            get { return _Margin; }
            set 
            { 
                _Margin = value;
                OnPropertyChanged("Margin");
            }
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// No property change is raised here; the orientation is only forwarded to the subscriber,
        /// if one is set.
        /// </summary>
        public void OnOrientationChanged(MNOrientation orientation)
        {
            if (OrientationChanged != null)
                OrientationChanged(orientation);
        }
        #endregion

        public void Destroy()
        {
            ItemsChanged = null;
            _Items = null;
            OrientationChanged = null;
            ToolbarClosingNeeded = null;
        }
    }
}
