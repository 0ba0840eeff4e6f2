using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.List;

namespace AldeLin.Model.Configuration
{
#if FIELDSCONTROL_FCITEMTYPE // left out: FCItemType.cs is the copy every use matches
    /// <summary>
    /// Instructions the server sends per field, telling the screen how to react after a command.
    /// </summary>
    public enum FCItemType
    {
        FocusOn,
        Invisible,
        Edit,
        BackgroundColor,
        Cancel,
        ReLogin,
        MSValidateOK
    }
#endif

    /// <summary>
    /// One instruction for one field; Value is used only by types that carry data, such as
    /// BackgroundColor.
    /// </summary>
    public class FieldsControlInfo
    {
        public FCItemType Type { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Card information which contains page and filter information for cards should be opened
    /// </summary>
    public class CardOpenInfo
    {
        public CardOpenInfo()
        {
            Filters = new List<FilterCriteria>();
        }

        public Page Page { get; set; }
        public List<FilterCriteria> Filters { get; private set; }
    }

    /// <summary>
    /// The fields control of a page.
    /// Information of the client setting for the fields contorls
    /// </summary>
    public class FieldsControl
    {
        public string CommandText { get; private set; }
        public bool CloseNeeded { get; set; }
        public bool NavigationNext { get; set; }
        public bool Creation { get; set; }
        public CardOpenInfo CardOpenInformation { get; set; }
        public CardOpenInfo CloseAllAndOpenCard { get; set; }
        public bool RefreshParent { get; set; }
        public bool RefreshChild { get; set; }
        public bool RefreshCurrent { get; set; }

        public string RefreshDrillDownFieldName { get; set;  }
        public bool RefreshGrandParent { get; set; }

        public FCMessageBox MessageBox { get; set; }
        public IList<string> ParentFilterFieldsToRemove { get; set; }
        public bool CloseParentNeeded { get; set; }
        public ListItemStyle ListItemStyle { get; set; }

		public string BarcodeFocusFieldName { get; set; }

		public Dictionary<StageActionType, List<String>> StageManipulation { get; private set; }

		public string ToastMessage { get; set; }

        /// <summary>
        /// Field name maps to all instructions for that field; a field can hold several types at
        /// once.
        /// </summary>
        private readonly Dictionary<string, List<FieldsControlInfo>> _FieldTypesByName = new Dictionary<string, List<FieldsControlInfo>>();

        public FieldsControl()
        {
			StageManipulation = new Dictionary<StageActionType, List<string>>();
        }

        public FieldsControl(string cmdText)
        {
            CommandText = cmdText;
			StageManipulation = new Dictionary<StageActionType, List<string>>();
        }

        public void Add(string fieldName, FCItemType type)
        {
            Add(fieldName, type, null);
        }
        /// <summary>
        /// Adds the specified Field name
        /// </summary>
        /// <param name="fieldName">Field name</param>
        /// <param name="type">Fields control type</param>
        /// <param name="value">FC value</param>
        public void Add(string fieldName, FCItemType type, string value)
        {
            // Only one Edit instruction is kept across all fields. Later Edit requests are
            // silently ignored, so the first one wins.
            if(type == FCItemType.Edit)
            {
                foreach (var infos in _FieldTypesByName.Values)
                {
                    if (infos.Any(info1 => info1.Type == FCItemType.Edit))
                        return;
                }
            }
            var info = new FieldsControlInfo { Type = type, Value = value };

            List<FieldsControlInfo> fieldTypes;
            // A field seen for the first time gets a new list; duplicate types on the same field
            // are kept, not merged.
            _FieldTypesByName.TryGetValue(fieldName, out fieldTypes);
            if (fieldTypes != null)
            {
                fieldTypes.Add(info);
            }
            else
            {
                _FieldTypesByName[fieldName] = new List<FieldsControlInfo> { info };
            }
        }

        public bool Is(string fieldName, FCItemType type)
        {
            List<FieldsControlInfo> fieldTypes;
            _FieldTypesByName.TryGetValue(fieldName, out fieldTypes);
            return fieldTypes != null && fieldTypes.Any(info => info.Type == type);
        }

        public string GetValue(string fieldName, FCItemType type)
        {
            List<FieldsControlInfo> fieldTypes;
            _FieldTypesByName.TryGetValue(fieldName, out fieldTypes);
            if (fieldTypes == null) return null;

            // When a type occurs more than once, only the first value added is returned.
            var draw = fieldTypes.FirstOrDefault(info => info.Type == type);
            if (draw == null) return null;

            return draw.Value;
        }

        /// <summary>
        /// Returns each field that carries the type, with that field's first value; a field with no
        /// such type is left out.
        /// </summary>
        public Dictionary<string, string> GetValues(FCItemType type)
        {
            var ret = new Dictionary<string, string>();
            foreach (var pair in _FieldTypesByName)
            {
                var fieldTypes = pair.Value;
                var draw = fieldTypes.FirstOrDefault(info => info.Type == type);
                if (draw != null)
                {
                    ret[pair.Key] = draw.Value;
                }
            }
            return ret;
        }

        /// <summary>
        /// True if any field carries the type at all.
        /// </summary>
        public bool Is(FCItemType type)
        {
            foreach (var fieldTypes in _FieldTypesByName.Values)
            {
                if (fieldTypes.Any(info => info.Type == type))
                    return true;
            }
            return false;
        }
    }
}
