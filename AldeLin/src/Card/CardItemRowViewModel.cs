/*
 * Exposes a CardItemRow to bindings through MVVM Light's ViewModelBase. Most properties forward
 * straight to the current Row, so they always show its state, but listeners only hear of changes
 * when this view model raises them. Update swaps in a newer row and raises events for what
 * differs. UpdateRowFocus, UpdateCurrentImage, UpdatePrevNextImageExisting and UpdateBarcodeIcon
 * raise fixed property sets after the caller has changed the row itself. Value is the one piece of
 * state kept apart from Row; it is a ScrollTextViewModel that is changed in place.
 */
using GalaSoft.MvvmLight;
using AldeLin.Controls.ScrollText;
using AldeLin.Model.Configuration;
using AldeLin.ViewModelController;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AldeLin.Card
{
    /// <summary>
    /// The string names passed to RaisePropertyChanged in Update and UpdateRowFocus must match
    /// these property names exactly, or bound views will not refresh.
    /// </summary>
    public class CardItemRowViewModel: ViewModelBase
    {
        public CardItemRow Row { get; private set; }

        public string Name { get { return Row.Name; } }

        public String FieldName { get { return Row.FieldName; } }

        public bool IsRequiredForInsert { get { return Row.IsRequiredForInsert; } }

        public MNColor NameColor { get { return Row.NameColor; } }

        public MNColor ValueColor { get { return Row.ValueColor; } }

        public MNColor CacheableArrowColor { get { return Row.CacheableArrowColor; } }

        public MNColor CacheableFontColor { get { return Row.CacheableFontColor; } }

        /// <summary>
        /// A separate collection copied from the row, so later changes to Row.ExtraActions are not
        /// reflected until Update builds a new one.
        /// </summary>
        public ObservableCollection<ExtraActionItem> ExtraActions { get; private set; }

        public bool IsUpdateInProgress
        {
            get
            {
                return Row.IsUpdateInProgress;
            }
            set
            {
                // Returning early on an equal value means setting the same state does not raise an
                // event.
                if (Row.IsUpdateInProgress == value)
                {
                    return;
                }

                Row.IsUpdateInProgress = value;

                RaisePropertyChanged(() => IsUpdateInProgress);
            }
        }

        public bool IsModified
        {
            get
            {
                return Row.IsModified;
            }
            set
            {
                if (Row.IsModified == value)
                {
                    return;
                }

                Row.IsModified = value;

                RaisePropertyChanged(() => IsModified);
            }
        }
        
        /// <summary>
        /// Created once in the constructor; Update changes its Text rather than replacing it.
        /// </summary>
        private ScrollTextViewModel _Value;

        public ScrollTextViewModel Value
        {
            get
            {
                return _Value;
            }
            set
            {
                if (_Value == value)
                {
                    return;
                }

                _Value = value;

                RaisePropertyChanged(() => Value);
            }
        }

        public bool IsEditable { get { return Row.IsEditable; } }

        public bool IsReadOnly { get { return Row.IsReadOnly; } }

        public bool IsFilter { get { return Row.IsFilter; } }

        public bool IsQuantity { get { return Row.IsQuantity; } }

        public bool IsQuantityVisible { get { return Row.IsQuantityVisible; } }

        public bool IsBarcode { get { return Row.IsBarcode; } }

        public bool HasExtraAction { get { return Row.HasExtraAction; } }

        public string ExtraActionIcon { get { return Row.ExtraActionIcon; } }

        public string ExtraActionId { get { return Row.ExtraActionId; } }

        public string BarcodeId { get { return Row.BarcodeId; } }

        public string BarcodeIcon { get { return Row.BarcodeIcon; } }

        public String CurrentImagePath
        {
            get
            {
                return Row.CurrentImagePath;
            }
        }

        public String CurrentImageTitle
        {
            get
            {
                return Row.CurrentImageTitle;
            }
        }

        public bool IsMultilineText { get { return Row.IsMultilineText; } }

        public bool IsPrevImage { get { return Row.IsPrevImage; } }

        public bool IsNextImage { get { return Row.IsNextImage; } }

        public MNColor BackgroundColor
        {
            get
            {
                return Row.BackgroundColor;
            }
        }

        public CardItemRowViewModel(CardItemRow row)
        {
            this.Row = row;
            // Shows VisibleValue, not EditableValue, and keeps the text left-aligned.
            this._Value = new ScrollTextViewModel() { Text = row.VisibleValue, IsTextCenter = false };
            this.ExtraActions = new ObservableCollection<ExtraActionItem>(row.ExtraActions);
        }

        /// <summary>
        /// Call after changing Row.CurrentCacheableImageIndex so that views read the new image path
        /// and title.
        /// </summary>
        public void UpdateCurrentImage()
        {
            RaisePropertyChanged(() => CurrentImagePath);
            RaisePropertyChanged(() => CurrentImageTitle);
        }

        /// <summary>
        /// Call after changing the image index or the images, since the prev/next arrows depend on
        /// both.
        /// </summary>
        public void UpdatePrevNextImageExisting()
        {
            RaisePropertyChanged(() => IsPrevImage);
            RaisePropertyChanged(() => IsNextImage);
        }

        /// <summary>
        /// Compares the current Row with otherRow to collect the property names to raise, then
        /// replaces Row, and only then raises the events, so listeners reading back get otherRow's
        /// values.
        /// </summary>
        public void Update(CardItemRow otherRow)
        {
            var changedProperties = new List<string>();

            if (Row.IsModified != otherRow.IsModified) {
                changedProperties.Add("IsModified");
            }

            // The text is changed on the existing ScrollTextViewModel before "Value" is raised.
            if (this._Value.Text != otherRow.VisibleValue)
            {
                this._Value.Text = otherRow.VisibleValue;
                
                changedProperties.Add("Value");
            }
            if (Row.IsEditable != otherRow.IsEditable)
            {
                changedProperties.Add("IsEditable");
                changedProperties.Add("IsQuantityVisible");
                changedProperties.Add("NameColor");
            }

            if (Row.IsReadOnly != otherRow.IsReadOnly)
            {
                changedProperties.Add("IsReadOnly");
            }

            if (Row.IsRequiredForInsert != otherRow.IsRequiredForInsert)
            {
                changedProperties.Add("NameColor");
            }

            if (Row.IsUpdateInProgress != otherRow.IsUpdateInProgress)
            {
                changedProperties.Add("IsUpdateInProgress");
            }

            // Image properties are raised whenever the new row has any images, because the index
            // or the list may have changed without a visible difference here.
            if (otherRow.IsCacheableImage)
            {
                changedProperties.Add("CurrentImagePath");
                changedProperties.Add("CurrentImageTitle");
                changedProperties.Add("IsPrevImage");
                changedProperties.Add("IsNextImage");
            }

            if (Row.IsMultilineText != otherRow.IsMultilineText)
            {
                changedProperties.Add("IsMultilineText");
            }

            if (Row.Name != otherRow.Name)
            {
                changedProperties.Add("Name");
            }

            // Both colors are raised on every update, since they depend on focus and availability,
            // which are not compared here.
            changedProperties.Add("NameColor");
            changedProperties.Add("ValueColor");

            // The loop sets this flag to true when the counts differ or any pair at the same
            // position differs in Id or image; only then are the extra-action properties raised.
            bool isSameExtraActions = false;

            if (Row.ExtraActions.Count == otherRow.ExtraActions.Count)
            {
                for (int i = 0; i < Row.ExtraActions.Count; i++)
                {
                    if (Row.ExtraActions[i].Id != otherRow.ExtraActions[i].Id || Row.ExtraActions[i].ImageNameOrPath != otherRow.ExtraActions[i].ImageNameOrPath)
                    {
                        isSameExtraActions = true;
                        break;
                    }
                }
            }
            else 
            {
                isSameExtraActions = true;
            }
            

            // The collection is rebuilt on every call, even when the flag stays false and no
            // "ExtraActions" event is raised.
            this.ExtraActions = new ObservableCollection<ExtraActionItem>(otherRow.ExtraActions);

            if (isSameExtraActions)
            {
                changedProperties.Add("ExtraActions");
                changedProperties.Add("IsBarcode");
                changedProperties.Add("HasExtraAction");
                changedProperties.Add("ExtraActionIcon");
                changedProperties.Add("BarcodeIcon");
            }
            
            if (Row.IsFocused != otherRow.IsFocused)
            {
                changedProperties.Add("BackgroundColor");
            }
            
            // Must come after all comparisons, which read the old Row, and before raising, so that
            // getters return the new values.
            Row = otherRow;

            foreach (var property in changedProperties)
            {
                RaisePropertyChanged(property);
            }
        }

        /// <summary>
        /// Call after changing Row.IsFocused. The cacheable image colors are raised only for rows
        /// that have images.
        /// </summary>
        public void UpdateRowFocus()
        {
            RaisePropertyChanged("BackgroundColor");
            RaisePropertyChanged("NameColor");
            RaisePropertyChanged("ValueColor");
            
            if (Row.IsCacheableImage)
            {
                RaisePropertyChanged("CacheableFontColor");
                RaisePropertyChanged("CacheableArrowColor");
            }
        }

        public void UpdateBarcodeIcon() {
            RaisePropertyChanged("BarcodeIcon");
        }

        /// <summary>
        /// After this, every getter that forwards to Row throws on the null reference, so views
        /// must be detached first.
        /// </summary>
        public void Destroy()
        {
            this.ExtraActions = new ObservableCollection<ExtraActionItem>();
            Row = null;
        }

    }
}
