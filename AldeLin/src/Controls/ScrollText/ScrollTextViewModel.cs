/*
 * Holds the text and layout flags for a scrolling text control and shortens long text. Scroll
 * state changes are reported both as a property change and through ScrollingChanged.
 */
using System;
using GalaSoft.MvvmLight;

namespace AldeLin.Controls.ScrollText
{
    public class ScrollTextViewModel : ViewModelBase
    {
        private string _Text;

        private static int MAX_SCROLLABLE_LENGHT = 200;

        public string Text
        {
            get => _Text;
            set
            {
                if (_Text == value) return;
                
                _Text = value;
                // Cuts at the first space found from index 200 if it lies within 240, otherwise at
                // 200, then appends three dots. Example: 300 characters with the first space at
                // 215 become those 215 characters plus "...".
                if (_Text != null && _Text.Length > MAX_SCROLLABLE_LENGHT)
                {
                    int firstIndex = _Text.IndexOf(' ', MAX_SCROLLABLE_LENGHT);
                    if (firstIndex < 0 || firstIndex > MAX_SCROLLABLE_LENGHT * 1.2)
                        firstIndex = MAX_SCROLLABLE_LENGHT;
                    _Text = _Text.Substring(0, firstIndex) + "...";
                }
                RaisePropertyChanged("Text");
            }
        }

        private bool _IsTextCenter;

        public bool IsTextCenter
        {
            get => _IsTextCenter;
            set
            {
                if (_IsTextCenter == value) return;

                _IsTextCenter = value;
                RaisePropertyChanged("IsTextCenter");
            }
        }

        private bool _IsScrolling;

        public bool IsScrolling
        {
            get => _IsScrolling;
            set
            {
                if (_IsScrolling == value) return;

                _IsScrolling = value;
                RaisePropertyChanged("IsScrolling");
                if (ScrollingChanged != null)
                    ScrollingChanged(value);
            }
        }

        public bool IsResizeInProgress { get; set; }
        public Action<bool> ScrollingChanged;

        public ScrollTextViewModel()
        {
            // ScrollingChanged is not yet set here, so only the property change is raised.
            IsScrolling = true;
            IsTextCenter = true;
        }
    }
}
