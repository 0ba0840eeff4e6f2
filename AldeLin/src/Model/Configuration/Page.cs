/*
 * Holds the configuration of one page. A page is built either from an AldeLinPage, with null
 * settings replaced by defaults, or by copying another Page, and it answers queries about its
 * fields and operations. Fields are kept twice: the Fields list keeps their order, whose positions
 * are the numbers used in the line-format placeholders, and the _FieldsByName dictionary serves
 * lookups by name. AddField keeps the two in step. FieldsForOfflineListItem, FieldsForGridListItem
 * and NoSeriesField are worked out on first read and then cached, so every field should be added
 * before any of them is read.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using AldeLin.Model.AldeLinConfiguration;

namespace AldeLin.Model.Configuration
{
    public class Page
    {
        /// <summary>
        /// Copied by the copy constructor but not set by the AldeLinPage constructor, so it stays
        /// false unless other code sets it.
        /// </summary>
        internal bool OfflineUsedInOnline { get; set; }
        internal bool IsActive { get; set; }

        public string Name { get; set; }
        public string LocalizedName { get; set; }
        public PageType Type { get; set; }
        public bool DisplayInMenu { get; set; }
        public string FirstLineFormat { get; set; }
        public string SecondLineFormat { get; set; }
        public Page RelatedPage { get; set; }
        public int MenuPictureVersion { get; set; }
        public bool InsertAllowed { get; set; }
        public bool UpdateAllowed { get; set; }
        public bool DeleteAllowed { get; set; }
        public string CategoryLocalizedName { get; set; }
        public string Order { get; set; }
        public string DefaultDrillDown { get; set; }
        public Field LastModifiedField { get; set; }

        public int TableNo { get; set; }
        public int ObjectID { get; set; }
        public int DefaultKeyNo { get; set; }
        public bool DefaultKeyAscending { get; set; }

        /// <summary>
        /// The setter is private, so the list can only be grown through AddField or shared by the
        /// copy constructor. Each index is the number that FirstLineFormat and SecondLineFormat
        /// refer to as {index}.
        /// </summary>
        public List<Field> Fields { get; private set; }
        /// <summary>
        /// Lazily built cache behind FieldsForGridListItem. It is null until first read and is
        /// never reset afterwards.
        /// </summary>
        private IList<KeyValuePair<Field, bool>> _FieldsForGridListItem;
        /// <summary>
        /// Lazily built cache behind FieldsForOfflineListItem. It is null until first read and is
        /// never reset afterwards.
        /// </summary>
        private IList<Field> _FieldsForOfflineListItem;

        /// <summary>
        /// Compared by exact, case-sensitive name.
        /// </summary>
        internal bool IsReportPage { get { return this.Name == "AldeLinReports"; } }

        public bool Tablets_Only_DrillDown { get; set; }

        public List<Operation> Operations { get; set; }

        public bool IsOffline
        {
            get { return (Type == PageType.Offline || Type == PageType.OfflineCard); }
        }

        public bool AutoRefreshOnOpen { get; set; }

        public List<Filter> Filters { get; set; }

        public string OnOpenFunctionName { get; set; }
        public string OnCloseFunctionName { get; set; }

        public int TemplateVersion { get; set; }

        public bool UploadInsertionOperation { get; set; }
        public bool UploadDeletionOperation { get; set; }

        internal bool IsAldeLinKeyPage { get { return Name == "AldeLinKey"; } }

        public string TemporaryOfflineKeyFieldName { get; set; }
        public string TemporaryOfflineKeySeparator { get; set; }
        public string ShortPageName { get; set; }

        public bool JSOnInsertDefined { get; set; }
        public bool JSOnDeleteDefined { get; set; }
        public bool JSOnOpenDefined { get; set; }
        public bool JSOnCloseDefined { get; set; }

        public bool ShowFilterPanelAuto { get; set; }

        public bool HideCardRefresh { get; set; }
        public bool HideCardHideFields { get; set; }
        public bool HideCardFlowFilters { get; set; }
        public bool HideCardNavigate { get; set; }
        public bool HideListSort { get; set; }
        public bool HideListRefresh { get; set; }
        public bool HideListFilter { get; set; }
        public bool HideListFlowFilters { get; set; }

        public bool HideMainTitleNewPrefix { get; set; }
        public bool HideCardTitlePrefix { get; set; }
        public bool HideDrilldownTitlePrefix { get; set; }

        public bool WorkflowAutoNextStage { get; set; }
        public bool WorkflowBackNextVisible { get; set; }
        /// <summary>
        /// Neither constructor sets this or the two string arrays below it, so they are null until
        /// other code fills them. The constructors only carry the raw string forms.
        /// </summary>
        public IList<List<WFFieldWithVisibility>> WorkflowFieldsOfStages { get; set; }
        public string WorkflowStageTitlesString { get; set; }
        public string[] WorkflowStageTitles { get; set; }
        public string WorkflowStageCategoryCodesString { get; set; }
        public string[] WorkflowStageCategoryCodes { get; set; }
        public string WorkflowRestartFromCategoryCode { get; set; }

        public int ChunkSize { get; set; }

        public bool ShowSourceFieldName { get; set; }

        public MainMenuAction MainMenuAction { get; set; }

        /// <summary>
        /// Sets only Name. Every other member keeps its default, so Fields, _FieldsByName,
        /// Operations and Filters are null on a page made this way.
        /// </summary>
        public Page(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Nullable flags become false and nullable numbers become 0, except ChunkSize, which
        /// becomes 100. Most strings become empty, so the format and name checks elsewhere never
        /// meet null. The function names, the temporary offline key settings, ShortPageName and the
        /// workflow strings are copied as they are and may stay null.
        /// </summary>
        public Page(AldeLinPage aldeLinPage)
        {
            Name = aldeLinPage.Name ?? string.Empty;
            LocalizedName = aldeLinPage.LocalizedName ?? string.Empty;
            // PageType.Card is the second argument given to the parser together with the type
            // name.
            Type = new AldeLinEnumParser<PageType>().Parse(aldeLinPage.TypeName, PageType.Card);
            DisplayInMenu = aldeLinPage.DisplayInMenu ?? false;
            FirstLineFormat = aldeLinPage.FirstLineFormat ?? string.Empty;
            SecondLineFormat = aldeLinPage.SecondLineFormat ?? string.Empty;
            MenuPictureVersion = aldeLinPage.MenuPictureVersion ?? 0;
            InsertAllowed = aldeLinPage.InsertAllowed ?? false;
            UpdateAllowed = aldeLinPage.UpdateAllowed ?? false;
            DeleteAllowed = aldeLinPage.DeleteAllowed ?? false;
            CategoryLocalizedName = aldeLinPage.CategoryLocalizedName ?? string.Empty;
            Order = aldeLinPage.OrderIndex ?? string.Empty;
            DefaultDrillDown = aldeLinPage.DefaultDrillDown ?? string.Empty;
            TableNo = aldeLinPage.TableNo ?? 0;
            ObjectID = aldeLinPage.ObjectID ?? 0;
            DefaultKeyNo = aldeLinPage.DefaultKeyNo ?? 0;
            DefaultKeyAscending = aldeLinPage.DefaultKeyAscending ?? false;
            // The field list and its name index start empty and are filled through AddField.
            Fields = new List<Field>();
            _FieldsByName = new Dictionary<string, Field>();
            // Only the page named "AldeLinKey" starts active.
            IsActive = aldeLinPage.Name == "AldeLinKey";
            Tablets_Only_DrillDown = aldeLinPage.TabletsOnlyDrillDown ?? false;
            Operations = new List<Operation>();
            AutoRefreshOnOpen = aldeLinPage.AutoRefreshOnOpen ?? false;
            Filters = new List<Filter>();
            OnOpenFunctionName = aldeLinPage.OnOpenFunctionName;
            OnCloseFunctionName = aldeLinPage.OnCloseFunctionName;
            TemplateVersion = aldeLinPage.TemplateVersion ?? 0;
            UploadInsertionOperation = aldeLinPage.UploadInsertionOperation ?? false;
            UploadDeletionOperation = aldeLinPage.UploadDeletionOperation ?? false;
            TemporaryOfflineKeyFieldName = aldeLinPage.TemporaryOfflineKeyFieldName;
            TemporaryOfflineKeySeparator = aldeLinPage.TemporaryOfflineKeySeparator;
            ShortPageName = aldeLinPage.ShortPageName;
            JSOnInsertDefined = aldeLinPage.JSOnInsertDefined ?? false;
            JSOnDeleteDefined = aldeLinPage.JSOnDeleteDefined ?? false;
            JSOnOpenDefined = aldeLinPage.JSOnOpenDefined ?? false;
            JSOnCloseDefined = aldeLinPage.JSOnCloseDefined ?? false;
            ShowFilterPanelAuto = aldeLinPage.ShowFilterPanelAuto ?? false;
            HideCardRefresh = aldeLinPage.HideCardRefresh ?? false;
            HideCardHideFields = aldeLinPage.HideCardHideFields ?? false;
            HideCardFlowFilters = aldeLinPage.HideCardFlowFilters ?? false;
            HideCardNavigate = aldeLinPage.HideCardNavigate ?? false;
            HideListSort = aldeLinPage.HideListSort ?? false;
            HideListRefresh = aldeLinPage.HideListRefresh ?? false;
            HideListFilter = aldeLinPage.HideListFilter ?? false;
            HideListFlowFilters = aldeLinPage.HideListFlowFilters ?? false;
            HideMainTitleNewPrefix = aldeLinPage.HideMainTitleNewPrefix ?? false;
            HideCardTitlePrefix = aldeLinPage.HideCardTitlePrefix ?? false;
            HideDrilldownTitlePrefix = aldeLinPage.HideDrilldownTitlePrefix ?? false;
            WorkflowAutoNextStage = aldeLinPage.WorkflowAutoNextStage ?? false;
            WorkflowBackNextVisible = aldeLinPage.WorkflowBackNextVisible ?? false;
            WorkflowStageTitlesString = aldeLinPage.WorkflowStageTitles;
            WorkflowStageCategoryCodesString = aldeLinPage.WorkflowStageCodes;
            WorkflowRestartFromCategoryCode = aldeLinPage.WorkflowRestartFromStageCode;
            ChunkSize = aldeLinPage.ChunkSize ?? 100;
            ShowSourceFieldName = aldeLinPage.ShowSourceFieldName ?? false;
            MainMenuAction = new AldeLinEnumParser<MainMenuAction>().Parse(aldeLinPage.MainMenuActionName, Model.Configuration.MainMenuAction.Create);
        }

        /// <summary>
        /// The scalar values are copied, but Fields, _FieldsByName, Operations and Filters are the
        /// same objects as in the source page. Adding a field or operation to either page therefore
        /// shows in both. The lazy caches, the NoSeriesField cache and the workflow arrays are not
        /// copied, so the new page works them out again or leaves them null.
        /// </summary>
        public Page(Page page)
        {
            Name = page.Name;
            LocalizedName = page.LocalizedName;
            Type = page.Type;
            DisplayInMenu = page.DisplayInMenu;
            FirstLineFormat = page.FirstLineFormat;
            SecondLineFormat = page.SecondLineFormat;
            MenuPictureVersion = page.MenuPictureVersion;
            InsertAllowed = page.InsertAllowed;
            UpdateAllowed = page.UpdateAllowed;
            DeleteAllowed = page.DeleteAllowed;
            CategoryLocalizedName = page.CategoryLocalizedName;
            Order = page.Order;
            DefaultDrillDown = page.DefaultDrillDown;
            TableNo = page.TableNo;
            ObjectID = page.ObjectID;
            DefaultKeyNo = page.DefaultKeyNo;
            DefaultKeyAscending = page.DefaultKeyAscending;
            RelatedPage = page.RelatedPage;
            LastModifiedField = page.LastModifiedField;
            Fields = page.Fields;
            _FieldsByName = page._FieldsByName;
            IsActive = page.IsActive;
            Tablets_Only_DrillDown = page.Tablets_Only_DrillDown;
            Operations = page.Operations;
            AutoRefreshOnOpen = page.AutoRefreshOnOpen;
            Filters = page.Filters;
            OnOpenFunctionName = page.OnOpenFunctionName;
            OnCloseFunctionName = page.OnCloseFunctionName;
            TemplateVersion = page.TemplateVersion;
            UploadInsertionOperation = page.UploadInsertionOperation;
            UploadDeletionOperation = page.UploadDeletionOperation;
            TemporaryOfflineKeyFieldName = page.TemporaryOfflineKeyFieldName;
            TemporaryOfflineKeySeparator = page.TemporaryOfflineKeySeparator;
            ShortPageName = page.ShortPageName;
            JSOnInsertDefined = page.JSOnInsertDefined;
            JSOnDeleteDefined = page.JSOnDeleteDefined;
            JSOnOpenDefined = page.JSOnOpenDefined;
            JSOnCloseDefined = page.JSOnCloseDefined;
            ShowFilterPanelAuto = page.ShowFilterPanelAuto;
            HideCardRefresh = page.HideCardRefresh;
            HideCardHideFields = page.HideCardHideFields;
            HideCardFlowFilters = page.HideCardFlowFilters;
            HideCardNavigate = page.HideCardNavigate;
            HideListSort = page.HideListSort;
            HideListRefresh = page.HideListRefresh;
            HideListFilter = page.HideListFilter;
            HideListFlowFilters = page.HideListFlowFilters;
            HideMainTitleNewPrefix = page.HideMainTitleNewPrefix;
            HideCardTitlePrefix = page.HideCardTitlePrefix;
            HideDrilldownTitlePrefix = page.HideDrilldownTitlePrefix;
            WorkflowAutoNextStage = page.WorkflowAutoNextStage;
            WorkflowBackNextVisible = page.WorkflowBackNextVisible;
            WorkflowStageTitlesString = page.WorkflowStageTitlesString;
            WorkflowStageCategoryCodesString = page.WorkflowStageCategoryCodesString;
            WorkflowRestartFromCategoryCode = page.WorkflowRestartFromCategoryCode;
            ChunkSize = page.ChunkSize;
            ShowSourceFieldName = page.ShowSourceFieldName;
            MainMenuAction = page.MainMenuAction;
        }

        #region By-field-name access methods

        /// <summary>
        /// Name index over Fields. It uses the default string comparer, so lookups are
        /// case-sensitive.
        /// </summary>
        private Dictionary<string, Field> _FieldsByName;

        /// <summary>
        /// A null or empty name returns null rather than failing. A name that is not configured
        /// throws KeyNotFoundException, which callers such as GetBlobSizeField catch to mean
        /// "absent".
        /// </summary>
        public Field GetFieldByName(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
            {
                return null;
            }

            Field f;
            if (!_FieldsByName.TryGetValue(fieldName, out f))
            {
                throw new KeyNotFoundException(string.Format("Field {0} of page {1} was not found in the configuration.", fieldName, Name));
            }
            return f;
        }

        /// <summary>
        /// Clones page and all its definitions.
        /// </summary>
        /// <returns></returns>
        public Page Clone()
        {
            return new Page(this);
        }

        /// <summary>
        /// Adds field definition into Fields and _FieldsByName collections.
        /// </summary>
        /// <param name="field"></param>
        public void AddField(Field field)
        {
            this.Fields.Add(field);
            this._FieldsByName[field.Name] = field;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Builds the full list from GetBarcodeFieldsForFilter only to test whether it is empty.
        /// </summary>
        internal bool HasBarcodeFieldForFilter()
        {
            return GetBarcodeFieldsForFilter().Count() > 0;
        }

        internal bool HasFlowFilterField
        {
            get { return Fields.Count(f => f.Class == FieldClass.FlowFilter) > 0; }
        }

        /// <summary>
        /// Picks barcode fields that are not global and are not already the source field of any
        /// entry in Filters. Filters are matched to fields by name.
        /// </summary>
        internal List<Field> GetBarcodeFieldsForFilter()
        {
            List<Field> result = new List<Field>();
            foreach (Field f in Fields)
            {
                if (f.MobileType == MobileType.Barcode && !f.IsGlobal &&
                    !Filters.Any(filter => filter.SourceField.Name == f.Name))
                {
                    result.Add(f);
                }
            }
            return result;
        }

        /// <summary>
        /// A page counts as exportable when any field is a contact name. Importing also needs
        /// UpdateAllowed.
        /// </summary>
        internal bool IsExportable
        {
            get { return Fields.Any(f => f.IsContactName); }
        }

        internal bool IsImportable
        {
            get { return UpdateAllowed && Fields.Any(f => f.IsContactName); }
        }

        /// <summary>
        /// True when no LastModifiedField is configured.
        /// </summary>
        internal bool IsTableLastModifiedSyncType { get { return (LastModifiedField == null); } }

        /// <summary>
        /// On first read, keeps a field, in Fields order, if it is a key field, a FieldControl
        /// field, the "_Size" companion of a cacheable image, or is referenced by index in either
        /// line format. A field meeting several tests is still added once because of the else-if
        /// chain.
        /// </summary>
        public IList<Field> FieldsForOfflineListItem
        {
            get
            {
                if (_FieldsForOfflineListItem == null)
                {
                    // Holds the size companion of each cacheable image, not the image field
                    // itself. Images without a companion add null, which matches no field.
                    var imageFields = GetCacheableImageFields().Select(f => GetBlobSizeField(f)).ToList();
                    var keyFields = new List<Field>();
                    for (int i = 0; i < Fields.Count; i++)
                    {
                        Field field = Fields[i];
                        if (field.IsKeyField)
                        {
                            keyFields.Add(field);
                        }
                        else if (field.MobileType == MobileType.FieldControl)
                        {
                            keyFields.Add(field);
                        }
                        else if (imageFields.Contains(field))
                        {
                            keyFields.Add(field);
                        }
                        else if (IsFieldValueInLineFormat(field, i))
                        {
                            keyFields.Add(field);
                        }
                    }
                    _FieldsForOfflineListItem = keyFields;
                }
                return _FieldsForOfflineListItem;
            }
        }

        /// <summary>
        /// Lists every field except the LastModifiedField, each paired with true when either line
        /// format shows it. The index passed to IsFieldValueInLineFormat is the field's position in
        /// Fields, so skipping the last-modified field does not shift the placeholder numbers.
        /// </summary>
        public IList<KeyValuePair<Field, bool>> FieldsForGridListItem
        {
            get
            {
                if (_FieldsForGridListItem == null)
                {
                    var fieldList = new List<KeyValuePair<Field, bool>>();
                    for (int i = 0; i < Fields.Count; i++)
                    {
                        Field field = Fields[i];
                        if (!IsLastModifiedField(field))
                        {
                            if (IsFieldValueInLineFormat(field, i))
                            {
                                fieldList.Add(new KeyValuePair<Field, bool>(field, true));
                            }
                            else
                            {
                                fieldList.Add(new KeyValuePair<Field, bool>(field, false));
                            }
                        }
                    }
                    _FieldsForGridListItem = fieldList;
                }
                return _FieldsForGridListItem;
            }
        }

        /// <summary>
        /// Builds the placeholder text for index i, for example i = 2 gives "{2}", and searches
        /// both formats. The closing brace keeps "{1}" from matching "{12}". The field argument
        /// plays no part in the result.
        /// </summary>
        private bool IsFieldValueInLineFormat(Field field, int i)
        {
            string a = string.Format("{{{0}}}", i);
            if (FirstLineFormat.IndexOf(a) >= 0)
            {
                return true;
            }
            if (SecondLineFormat.IndexOf(a) >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares the text form of each field's No with the given string and returns the first
        /// match, or null. For example, "5" matches a field whose No gives "5".
        /// </summary>
        public Field GetFieldByNo(string no)
        {
            foreach (Field field in Fields)
            {
                if (field.No.ToString() == no)
                {
                    return field;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first field of that mobile type in Fields order, or null when there is none.
        /// </summary>
        public Field GetFieldByMobileType(MobileType mobileType)
        {
            return Fields.Where(field => field.MobileType == mobileType).FirstOrDefault();
        }

        /// <summary>
        /// Finds the companion field named after the blob with "_Size" appended, so "Picture" looks
        /// up "Picture_Size". If no such field exists, the KeyNotFoundException from GetFieldByName
        /// is turned into null.
        /// </summary>
        public Field GetBlobSizeField(Field blobField)
        {
            try
            {
                return GetFieldByName(string.Format("{0}_Size", blobField.Name));
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        public IList<Field> GetCacheableImageFields()
        {
            List<Field> ret = new List<Field>();
            foreach (Field field in Fields)
            {
                if (field.IsCacheableImage)
                {
                    ret.Add(field);
                }
            }
            return ret;
        }

        public IList<Field> GetCacheableBlobFields()
        {
            List<Field> ret = new List<Field>();
            foreach (Field field in Fields)
            {
                if (field.IsCacheableBlob)
                {
                    ret.Add(field);
                }
            }
            return ret;
        }

        public IList<Field> GetBlobFields()
        {
            return Fields.Where(f => f.IsBlob).ToList();
        }

        /// <summary>
        /// Only blob fields that have a "_Size" companion contribute, so the result can be shorter
        /// than GetBlobFields.
        /// </summary>
        public IList<Field> GetBlobSizeFields()
        {
            List<Field> result = new List<Field>();
            foreach (Field blobField in GetBlobFields())
            {
                Field blobSizeField = GetBlobSizeField(blobField);
                if (blobSizeField != null)
                {
                    result.Add(blobSizeField);
                }
            }
            return result;
        }

        public IList<Field> GetKeyFields()
        {
            return Fields.Where(f => f.IsKeyField).ToList();
        }

        /// <summary>
        /// Fields are matched by name, not by reference. Results are grouped in the order of the
        /// types list, and a type listed twice yields its operations twice.
        /// </summary>
        internal IList<Operation> GetPageOperationsForDestinationField(Field field, List<OperationType> types)
        {
            var fieldOperations = new List<Operation>();
            foreach (var op in GetPageOperations(types))
            {
                if (op.DestField.Name == field.Name)
                {
                    fieldOperations.Add(op);
                };
            }
            return fieldOperations;
        }

        /// <summary>
        /// Wraps the single type in a list so it can reuse GetPageOperations, then keeps the
        /// operations whose source field has the given name.
        /// </summary>
        internal IList<Operation> GetPageOperationsForSourceField(Field field, OperationType operationType)
        {
            var fieldOperations = new List<Operation>();
            var typesList = new List<OperationType>();
            typesList.Add(operationType);

            foreach (var op in GetPageOperations(typesList))
            {
                if (op.SourceField.Name == field.Name)
                {
                    fieldOperations.Add(op);
                };
            }
            return fieldOperations;
        }

        /// <summary>
        /// Returns the operations of the first type, then those of the next type, and so on. Within
        /// each type they keep the order of Operations.
        /// </summary>
        internal IList<Operation> GetPageOperations(List<OperationType> types)
        {
            var pageOperations = new List<Operation>();
            foreach (OperationType type in types)
            {
                pageOperations.AddRange(Operations.Where(op => op.Type == type));
            }
            return pageOperations;
        }

        /// <summary>
        /// Matches by name, so a copy of the last-modified field with the same name also counts.
        /// </summary>
        internal bool IsLastModifiedField(Field field)
        {
            return LastModifiedField != null && field.Name == LastModifiedField.Name;
        }

        /// <summary>
        /// Only a non-empty key field name turns the temporary offline key on.
        /// </summary>
        public bool HasTemporaryOfflineKey
        {
            get { return !string.IsNullOrEmpty(TemporaryOfflineKeyFieldName); }
        }

        /// <summary>
        /// Joins the short page name, the separator and the card id with nothing in between. For
        /// example, "SO", "-" and 5 give "SO-5", and a null part is written as empty.
        /// </summary>
        public string GetTemporaryOfflineKey(int offlineCardId)
        {
            return string.Format("{0}{1}{2}", ShortPageName, TemporaryOfflineKeySeparator, offlineCardId);
        }

        public bool HasTemplate
        {
            // True when any page-level script hook is defined or any field defines a pressed or
            // validate hook.
            get { return JSOnCloseDefined || JSOnDeleteDefined || JSOnInsertDefined || JSOnOpenDefined || Fields.Any(f => f.JSOnPressedDefined || f.JSOnValidateDefined); }
        }

        /// <summary>
        /// Keeps, in Fields order, every field for which HasDefault is true.
        /// </summary>
        public IList<Field> GetFieldsWithDefault()
        {
            var fieldList = new List<Field>();
            foreach (var field in Fields)
            {
                if (HasDefault(field))
                {
                    fieldList.Add(field);
                }
            }
            return fieldList;
        }

        /// <summary>
        /// A field counts as having a default only if it is not required for insert, is not a key
        /// field and is not the last-modified field.
        /// </summary>
        public bool HasDefault(Field f)
        {
            return (!f.IsRequiredForInsert && !f.IsKeyField && !IsLastModifiedField(f));
        }


        #endregion

        /// <summary>
        /// Cached result of NoSeriesField. Null is a valid cached value, meaning the page has no
        /// such field.
        /// </summary>
        private Field _NoSeriesField;
        /// <summary>
        /// Separate flag so that a page without a NoSeries field does not search Fields again on
        /// every read. The null in _NoSeriesField alone could not tell "not searched yet" from
        /// "none found".
        /// </summary>
        private bool _IsNoSeriesFieldCalculated;

        public Field NoSeriesField
        {
            get
            {
                if (!_IsNoSeriesFieldCalculated)
                {
                    _NoSeriesField = Fields.FirstOrDefault(f => f.MobileType == MobileType.NoSeries);
                    _IsNoSeriesFieldCalculated = true;
                }
                return _NoSeriesField;
            }
        }


        /// <summary>
        /// Offline pages never count. Only null means undefined here, so an empty name still counts
        /// as defined.
        /// </summary>
        public bool IsOnlineCloseFunctionDefined
        {
            get { return !IsOffline && OnCloseFunctionName != null; }
        }

        /// <summary>
        /// Writes the name line, then one " field |" line per field, with no line break after the
        /// last one. For a page "Items" with two fields this gives " Items:", then " A |" and " B
        /// |" on separate lines.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendFormat(" {0}:", Name);
            s.AppendLine();
            for (int i = 0; i < Fields.Count; i++)
            {
                Field f = Fields[i];
                s.AppendFormat(" {0} |", f.ToString());
                if (i < Fields.Count - 1)
                {
                    s.AppendLine();
                }
            }
            return s.ToString();
        }
    }
}
