/*
 * Holds the parameter objects for loading list data, the per-field value holder, and the bindable
 * view model for one list row. ListDownloadParam adds download switches to ListLoadParam, and
 * ListDownloader reads both. ListItemField keeps a stored value and works out its display text
 * lazily, caching it for later calls. ListItemRow derives its colors from focus, open state, an
 * optional ListItemStyle and its index. When IsFocused, IsOpen or Selected change, it raises
 * PropertyChanged for the properties that depend on them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AldeLin.Card;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using AldeLin.Utils.ValueFormatter;
using AldeLin.Card.FieldValues;

namespace AldeLin.List
{
    /// <summary>
    /// Page is fixed at construction. The filters, parent hierarchy item and flags are optional and
    /// default to null or false.
    /// </summary>
    public class ListLoadParam
    {
        public ListLoadParam(Page page)
        {
            Page = page;
        }

        public IProgressView ProgressView { get; set; }
        public Page Page { get; private set; }
        public IList<FilterCriteria> PredefinedFilters { get; set; }
        public IList<FilterCriteria> ConfiguredFilters { get; set; }
        public bool AllField { get; set; }
        public ChangeLogHierarchyItem ParentCardHierarchyItem { get; set; }
        public bool OnlineOnly { get; set; }
    }

    /// <summary>
    /// Passed to ListDownloader.LoadOrDownload, which uses the two extra flags to choose the
    /// downloading mode.
    /// </summary>
    public class ListDownloadParam : ListLoadParam
    {
        public ListDownloadParam(Page page) : base(page) { }

        public bool ForceDownload { get; set; }
        public bool IsConnectedOffline { get; set; }
    }

    /// <summary>
    /// Any member left null or empty falls back to ListItemRow's default color or to no icon.
    /// </summary>
    public class ListItemStyle
    {
        public MNColor BackgroundColor { get; set; }
        public MNColor FirstLineColor { get; set; }
        public MNColor SecondLineColor { get; set; }

        public string Icon { get; set; }
    }

    public class ListItemField
    {
        public string Value { get; private set; }
        public Field Field { get; private set; }
        public bool IsVisible { get; private set; }
        public string VisibleValue { get; private set; }
        /// <summary>
        /// A null visibleValue defers formatting to GetVisibleValue.
        /// </summary>
        public ListItemField(Field field, string value, string visibleValue, bool isVisible)
        {
            Value = value;
            Field = field;
            IsVisible = isVisible;
            VisibleValue = visibleValue;
        }

        /// <summary>
        /// A null Value gives an empty string. Otherwise the display text is built once from the
        /// field's value type and cached in VisibleValue. Lookup fields whose shown value differs
        /// from the stored one are resolved through the field's first relation.
        /// </summary>
        public string GetVisibleValue(bool removeNewLines)
        {
            if (Value == null) return string.Empty;
            if(VisibleValue == null)
            {
                IFieldValue lfv = FieldValueFactory.CreateWithRealValue(Field, Value);
                if (Field.IsLookupWithDifferentVisible(Field.GetFirstRelation()))
                {
                    lfv = VisibleValueFormatter.GetLookupValue(lfv, Field.GetFirstRelation(), null);
                }
                this.VisibleValue = lfv.GetVisible(removeNewLines, false);
            }
            if (removeNewLines)
            {
                return VisibleValue.RemoveNewLine();
            }
            else
            {
                return VisibleValue;
            }
        }

        /// <summary>
        /// Replaces both values, but reports a change only when the visible text differs. A new
        /// stored value that still shows the same text returns false.
        /// </summary>
        public bool UpdateValue(string value, string visibleValue)
        {
            var changed = visibleValue != VisibleValue;
            Value = value;
            VisibleValue = visibleValue;
            return changed;
        }
    }

    /// <summary>
    /// View model for one displayed row; its color properties are recomputed on every read, so
    /// notifications are enough to refresh the UI.
    /// </summary>
    public class ListItemRow : INotifyPropertyChanged
    {
        public int Index { get; private set; }
        public string FirstLine { get; private set; }
        public string SecondLine { get; private set; }
        public string ImagePath { get; private set; }
        private bool _Selected = false;
        private ListItemStyle _ListItemStyle = null;
        public bool Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                _Selected = value;
                NotifyPropertyChanged("Selected");
            }
        }

        public IList<ListItemField> Values { get; private set; }
        public IList<ListItemField> VisibleValues
        {
            // Builds a new filtered list on each read; changes to that list do not affect Values.
            get { return Values.Where(lif => lif.IsVisible).ToList(); }
        }

        public OfflineCardId OfflineCardId { get; private set; }
        public ListItemRow(int index, string firstLine, string secondLine, IList<ListItemField> values, string imagePath, OfflineCardId cardId, ListItemStyle listItemStyle, bool isOpen = false)
        {
            this.Index = index;
            this.FirstLine = firstLine;
            this.SecondLine = secondLine;
            this.ImagePath = imagePath;
            this.Values = values;
            this.OfflineCardId = cardId;
            this._ListItemStyle = listItemStyle;
            this._IsOpen = isOpen;
        }
        /// <summary>
        /// Builds a row without field values or a card id; both properties stay null.
        /// </summary>
        public ListItemRow(int index, string firstLine, string secondLine, string imagePath, ListItemStyle listItemStyle, bool isOpen) : this(index, firstLine, secondLine, null, imagePath, null, listItemStyle, isOpen) { }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Focus wins over everything, then the style's background, then alternating stripes by
        /// index. For example, index 3 gives F5F5F5 and index 4 gives FFFFFF.
        /// </summary>
        public MNColor BackgroundColor
        {
            get
            {
                if (IsFocused) return new MNColor(MNColorType.Dark);
                if (_ListItemStyle != null && _ListItemStyle.BackgroundColor != null)
                {
                    return _ListItemStyle.BackgroundColor;
                }
                else if (Index % 2 != 0)
                {
                    return MNColor.Parse("F5F5F5");
                }
                else
                {
                    return MNColor.Parse("FFFFFF");
                }
            }
        }

        private bool _IsFocused = false;
        /// <summary>
        /// The setter notifies the four focus-dependent color properties rather than IsFocused
        /// itself.
        /// </summary>
        public bool IsFocused
        {
            get
            {
                return _IsFocused;
            }
            set
            {
                _IsFocused = value;
                NotifyPropertyChanged("BackgroundColor");
                NotifyPropertyChanged("BorderColor");
                NotifyPropertyChanged("FirstLineColor");
                NotifyPropertyChanged("SecondLineColor");
            }
        }

        /// <summary>
        /// Unfocused rows use the style color or the FirstLine default; focused rows use the style
        /// color or white.
        /// </summary>
        public MNColor FirstLineColor
        {
            get
            {
                if (!IsFocused)
                {
                    return FirstLineColorNotFocused;
                }
                if (_ListItemStyle != null && _ListItemStyle.FirstLineColor != null)
                {
                    return _ListItemStyle.FirstLineColor;
                }
                else
                {
                    return new MNColor(MNColorType.White);
                }
            }
        }

        /// <summary>
        /// Same rule as FirstLineColor: unfocused rows use the style color or black, and focused
        /// rows use the style color or white.
        /// </summary>
        public MNColor SecondLineColor
        {
            get
            {
                if (!IsFocused)
                {
                    return SecondLineColorNotFocused;
                }
                if (_ListItemStyle != null && _ListItemStyle.SecondLineColor != null)
                {
                    return _ListItemStyle.SecondLineColor;
                }
                else
                {
                    return new MNColor(MNColorType.White);
                }
            }
        }

        public MNColor FirstLineColorNotFocused
        {
            get
            {
                if (_ListItemStyle != null && _ListItemStyle.FirstLineColor != null)
                {
                    return _ListItemStyle.FirstLineColor;
                }
                else
                {
                    return new MNColor(MNColorType.FirstLine);
                }
            }
        }

        public MNColor SecondLineColorNotFocused
        {
            get
            {
                if (_ListItemStyle != null && _ListItemStyle.SecondLineColor != null)
                {
                    return _ListItemStyle.SecondLineColor;
                }
                else
                {
                    return new MNColor(MNColorType.Black);
                }
            }
        }

        /// <summary>
        /// An open row gets a dark border; otherwise the border takes the current background color.
        /// </summary>
        public MNColor BorderColor { get { return IsOpen ? new MNColor(MNColorType.Dark) : BackgroundColor; } }

        private bool _IsOpen = false;
        public bool IsOpen
        {
            get
            {
                return _IsOpen;
            }
            set
            {
                _IsOpen = value;
                NotifyPropertyChanged("BorderColor");
                NotifyPropertyChanged("BackgroundColor");
            }
        }

        public string Icon
        {
            get
            {
                // Returns the style's icon name prefixed with "##RES##", or null when there is no
                // style or the icon is empty; HasIcon tests this null.
                if (_ListItemStyle != null && !string.IsNullOrEmpty(_ListItemStyle.Icon)) { return "##RES##" + _ListItemStyle.Icon; }
                else return null;
            }
        }

        public bool HasIcon { get { return Icon != null; } }

        /// <summary>
        /// True when the row carries an image path.
        /// </summary>
        public bool HasCacheableImage { get { return !string.IsNullOrEmpty(ImagePath); } }
    }
}
