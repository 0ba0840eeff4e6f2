/*
 * Holds the display state of one card field row and works out its colors, its extra actions and
 * its image browsing from that state. The constructor copies type, length, filter, quantity and
 * multiline settings from a Field, so those stay fixed afterwards. IsFocused, IsEditable,
 * IsNotAvailable, ExtraActions and the image index are read every time a computed getter runs. The
 * row keeps no change notification of its own; CardItemRowViewModel forwards these getters and
 * raises the change events.
 */
using AldeLin.Model;
using AldeLin.Model.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.ViewModelController;

namespace AldeLin.Card
{
    /// <summary>
    /// Only IsEditable, IsReadOnly, IsModified, IsUpdateInProgress, IsFocused and the image members
    /// can be set from outside after construction; the rest is fixed by the constructor.
    /// </summary>
    public class CardItemRow
    {
        public string Name { get; private set; }
        public String FieldName { get; private set; }
        public bool IsRequiredForInsert { get; private set; }

        private MNColor _NameColor;
        /// <summary>
        /// Getter derives a default from focus but keeps any other color assigned through the
        /// setter.
        /// </summary>
        public MNColor NameColor {
            get {

                // Null, FirstLine and White count as focus-driven and are recomputed on each read;
                // any other type stored via the setter stays as it is whatever the focus.
                if (_NameColor == null || _NameColor.Type == MNColorType.FirstLine || _NameColor.Type == MNColorType.White)
                {
                    if (IsFocused)
                    {
                        this._NameColor = new MNColor(MNColorType.White);
                    }
                    else
                    {
                        this._NameColor = new MNColor(MNColorType.FirstLine);
                    }
                }
                return _NameColor;
            }
            set { _NameColor = value; }
        }

        private MNColor _ValueColor;
        public MNColor ValueColor {
            get {

                // IsNotAvailable is checked first and overwrites the stored color with
                // DisabledName, so it wins over both focus and any assigned color.
                if (IsNotAvailable)
                {
                    _ValueColor = new MNColor(MNColorType.DisabledName);
                }
                else if (_ValueColor == null || _ValueColor.Type == MNColorType.Black || _ValueColor.Type == MNColorType.White)
                {
                    if (IsFocused)
                    {
                        this._ValueColor = new MNColor(MNColorType.White);
                    }
                    else
                    {
                        this._ValueColor = new MNColor(MNColorType.Black);
                    }
                }
                return _ValueColor;
            }
            set { _ValueColor = value; }
        }


        
        /// <summary>
        /// The constructor starts this as an empty list, so the barcode and extra-action getters
        /// below do not get null from it.
        /// </summary>
        public List<ExtraActionItem> ExtraActions { get; private set; }

        public bool IsUpdateInProgress { set; get; }

        public bool IsModified { set; get; }

        public String VisibleValue { get; private set; } //visible when the row is NOT editable

        public String EditableValue { get; private set; } //visible when the row is editable

        public bool IsEditable { set; get; } //true if the field/row is editable at the moment

        public bool IsReadOnly { set; get; } //true if the field/row can NOT be edited in any mode

        public bool IsLookup { get; private set; }

        public bool IsFilter { get; private set; }

        public int DataLength { get; private set; }

        public bool IsBoolean { get; private set; }

        public bool IsOption { get; private set; }

        public Field Field { get; private set; }

        public bool IsQuantity { get; private set; }

        public bool IsFocused { get; set; }

        /// <summary>
        /// Each of these focus-based color getters returns a new MNColor on every read.
        /// </summary>
        public MNColor BackgroundColor
        {
            get
            {
                return new MNColor(IsFocused ? MNColorType.LightFirstLine : MNColorType.White);
            }
        }

        public MNColor CacheableArrowColor
        {
            get
            {
                return new MNColor(IsFocused ? MNColorType.White : MNColorType.Black);
            }
        }

        public MNColor CacheableFontColor
        {
            get
            {
                return new MNColor(IsFocused ? MNColorType.White : MNColorType.BlueLinks);
            }
        }

        public bool IsQuantityVisible
        {
            get
            {
                // All three must hold: the row is a quantity field, the row is editable now, and
                // the underlying Field is editable.
                return IsQuantity && IsEditable && Field.IsEditable;
            }
        }

        public double? QuantityIncrement { get; private set; }

        public bool IsBarcode
        {
            get
            {
                // The barcode entry is recognized only by its Id string; every other entry counts
                // as an ordinary extra action.
                return ExtraActions.Any(x => x.Id == "EXAC_ID_BARCODE");
            }
        }

        public bool HasExtraAction
        {
            get
            {
                // Filter rows never report an extra action, even when non-barcode entries are
                // present.
                return !IsFilter && ExtraActions.Any(x => x.Id != "EXAC_ID_BARCODE");
            }
        }

        public string ExtraActionIcon
        {
            get
            {
                // Only the first non-barcode entry is used; any further entries do not affect the
                // icon or the Id.
                ExtraActionItem item = ExtraActions.FirstOrDefault(x => x.Id != "EXAC_ID_BARCODE");
                return item != null ? item.ImageNameOrPath : null;
            }
        }

        public string ExtraActionId
        {
            get
            {
                ExtraActionItem item = ExtraActions.FirstOrDefault(x => x.Id != "EXAC_ID_BARCODE");
                return item != null ? item.Id : null;
            }
        }

        public string BarcodeId
        {
            get
            {
                // Returns the fixed Id string, not the entry, so it is null exactly when IsBarcode
                // is false.
                if (ExtraActions.Any(x => x.Id == "EXAC_ID_BARCODE")) return "EXAC_ID_BARCODE";
                return null;
            }
        }

        public string BarcodeIcon
        {
            get
            {
                ExtraActionItem item = ExtraActions.FirstOrDefault(x => x.Id == "EXAC_ID_BARCODE");
                return item != null ? item.ImageNameOrPath : null;
            }
        }

        /// <summary>
        /// Settable, unlike ExtraActions; the constructor starts it as an empty list.
        /// </summary>
        public IList<CacheableImageInfo> CacheableImages { get; set; }

        public String CurrentImagePath
        {
            get
            {
                // Any negative index means no current image. A non-negative index is used
                // directly, so it must be below the list count when this is read.
                if (CurrentCacheableImageIndex < 0)
                    return null;
                return CacheableImages[CurrentCacheableImageIndex].ImagePath;
            }
        }

        public String CurrentImageTitle {
            get {
                if (CurrentCacheableImageIndex < 0)
                    return null;
                return CacheableImages[CurrentCacheableImageIndex].Title;
            }
        }

        public String CurrentFieldName
        {
            get
            {
                if (CurrentCacheableImageIndex < 0)
                    return null;
                return CacheableImages[CurrentCacheableImageIndex].FieldName;
            }
        }

        /// <summary>
        /// Reports whether the list has any entries, even entries whose ImagePath is empty.
        /// </summary>
        public bool IsCacheableImage { get { return CacheableImages.Count>0; } }

        /// <summary>
        /// Defaults to 0, so with an empty CacheableImages the Current* getters index past the end
        /// unless this is set negative first.
        /// </summary>
        public int CurrentCacheableImageIndex { set; get; }

        public bool IsPrevImage
        {
            get
            {
                // Looks only at entries before the current one and skips empty paths. Example:
                // paths [A, "", C] with index 2 check A and "", and A makes the result true.
                if (CurrentCacheableImageIndex > 0)
                    return CacheableImages.Take(CurrentCacheableImageIndex).Count(cii => !String.IsNullOrEmpty(cii.ImagePath)) > 0;

                return false;
            }
        }

        public bool IsNextImage
        {
            get
            {
                // Looks only at entries after the current one. Example: paths [A, "", C] with
                // index 0 check "" and C, and C makes the result true; index 2 checks nothing and
                // gives false.
                if (CurrentCacheableImageIndex >= 0)
                    return CacheableImages.Skip(CurrentCacheableImageIndex + 1).Count(cii => !String.IsNullOrEmpty(cii.ImagePath)) > 0;
                
                return false;
            }
        }

        public bool IsMultilineText { get; private set; }

        public FieldType FieldType { get; private set; }

        public IList<MNMenuItem> ContextMenuItems { get; private set; }

        public bool IsNotAvailable { get; private set; }

        /// <summary>
        /// field is dereferenced at once, so it must not be null. ExtraActions and CacheableImages
        /// always start empty, and contextMenuItems is stored as passed, possibly null.
        /// </summary>
        public CardItemRow(string name, String visibleValue, String editableValue, Field field, bool isRequiredForInsert, bool isLookup, bool isNotAvailable, IList<MNMenuItem> contextMenuItems)
        {
            this.Name = name;
            this.VisibleValue = visibleValue;
            this.EditableValue = editableValue;
            this.FieldName = field.Name;
            this.Field = field;
            this.IsRequiredForInsert = isRequiredForInsert;
            this.IsFilter = field.IsFilter;
            this.IsQuantity = field.IsQuantity;
            this.QuantityIncrement = field.QuantityIncrement;
            this.IsMultilineText = field.IsMultilineText;
            this.IsLookup = isLookup;
            this.FieldType = field.Type;
            this.IsBoolean = field.IsBoolean;
            this.DataLength = field.DataLength;
            this.IsOption = field.IsOption;
            this.ExtraActions = new List<ExtraActionItem>();
            this.CacheableImages = new List<CacheableImageInfo>();
            this.ContextMenuItems = contextMenuItems;
            this.IsNotAvailable = isNotAvailable;
        }

        /// <summary>
        /// Builds a label-only row: the localized field name, no values, not required, available,
        /// and no context menu items.
        /// </summary>
        public CardItemRow(Field field, bool isLookup):this(field.LocalizedName, null, null, field, false, isLookup, false, null)
        {
            
        }
        
    }

    /// <summary>
    /// Plain holder for one browsable image: its path, its title and the field it belongs to.
    /// </summary>
    public class CacheableImageInfo
    {
        public String ImagePath { set; get; }
        public String Title { set; get; }
        public String FieldName { set; get; }
    }
    
}
