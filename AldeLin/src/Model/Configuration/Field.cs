using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AldeLin.Model.Configuration
{
	/// <summary>
	/// This class represents a field of a specific dynamics nav page
	/// </summary>
    public class Field
    {
        /// <summary>
        /// Gets or sets the name of the field 
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the type of the field 
        /// </summary>
        public FieldType Type { get; set; }
        /// <summary>
        /// Gets or sets the display caption of the field
        /// </summary>
        public string LocalizedName { get; set; }
        /// <summary>
        /// Gets or sets the configured mobile type of the field
        /// </summary>
        public MobileType MobileType { get; set; }
		/// <summary>
		/// Gets or sets the configured mobile type of the field as string
		/// </summary>
		public string MobileTypeText { get; set; }
        /// <summary>
        /// Gets or sets the options of the field
        /// </summary>
		public List<Option> Options { get; set; }
		/// <summary>
		/// Gets or sets the class of the field
		/// </summary>
		public FieldClass Class { get; set; }
        /// <summary>
        /// Gets or sets the filter type of the field 
        /// </summary>
        public FilterType FilterType { get; set; }
        /// <summary>
        /// Gets a value indicating whether the field is an key field
        /// </summary>
        public bool IsKeyField { get; set; }
        /// <summary>
        /// Gets a value indicating whether the field is displayed in the menu
        /// </summary>
        public bool IsDisplayInMenu { get; set; }
        /// <summary>
        /// Gets a value indicating whether the field is editable
        /// </summary>
        public bool IsEditable { get; set; }
        /// <summary>
        /// Gets a value indicating whether the field is visible
        /// </summary>
        public bool IsVisible { get; set; }
        /// <summary>
        /// Gets or sets the name of the function the field triggers
        /// </summary>
        public string FunctionName { get; set; }
        /// <summary>
        /// Gets a value indicating whether the field is required for the insert mode
        /// </summary>
        public bool IsRequiredForInsert { get; set; }
        /// <summary>
        /// Gets or sets the title of the category the field belongs
        /// </summary>
        public string CategoryLocalizedName { get; set; }
        /// <summary>
        /// Gets or sets the category of the field
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// Gets or sets the order no of the fields either in the page or in the category it belongs
        /// </summary>
        public int No { get; set; }
        /// <summary>
        /// Gets or sets the no of the field in the page fields list
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// Gets or sets the version of the attached menu picture
        /// </summary>
        public int MenuPictureVersion { get; set; }
        /// <summary>
        /// Optional attribute. The maximum allowed length of the data. 
        /// If data length exceeds the allowed length, the data will be truncated.
        /// </summary>
		public int DataLength { get; set; }
        /// <summary>
        /// Optional attribute. Regular expression pattern. 
        /// If set in the configuration, all data will be modified by this regular expression before usage.
        /// </summary>
		public string RegEx { get; set; }
        /// <summary>
        /// Optional attribute. Regular expression substitution. 
        /// Uses the RegEx Regular expression match_ witch the are given as a list separated by commas 
        /// to determine the value of the field after transformation by the pattern. 
        /// A use case can be the matching of a email domain which should be used in a table
        /// </summary>
		public string RegExResultIndexes { get; set; }
        /// <summary>
        /// Gets or sets the indication whether the field can transmit the operation result after being updated
        /// </summary>
		public bool UploadOperationResult { get; set; }
        /// <summary>
        /// Shows if the JS onvalidate function is defined for the control.
        /// </summary>
		public bool JSOnValidateDefined { get; set; }
        /// <summary>
        /// Shows if the JS onpressed function is defined for the control.
        /// </summary>
		public bool JSOnPressedDefined { get; set; }

        /// <summary>
        /// Initialized to an empty list by the constructor, so GetFieldOperations can iterate it
        /// without a null check.
        /// </summary>
        public List<Operation> Operations { get; set; }
		public ValidationBehavior WorkflowValidationBehavior { get; set; }
        public string WorkflowVisibleInStagesText { get; set; }
        public IDictionary<uint, WFFieldVisibility> WorkflowVisibilityOFStages { get; set; }
        public double? QuantityIncrement { get; set; }
        public int FirstDecimalPlace { get; set; }
        public int SecondDecimalPlace { get; set; }

        public Field()
        {
            Operations = new List<Operation>();
        }

        /// <summary>
        /// This holds every relation, including disabled ones, keyed by relation number. The
        /// filtered views below throw if it is null.
        /// </summary>
        private Dictionary<int, Relation> _AllRelations;
        public Dictionary<int, Relation> AllRelations { 
            get { return _AllRelations; } 
            set { _AllRelations = value; } }
        
        /// <summary>
        /// A new dictionary of the enabled relations is built on every read, so repeated reads
        /// inside loops cost allocations. ToDictionary throws if two relations share a No.
        /// </summary>
        public Dictionary<int, Relation> Relations { 
            get
            {
                return (from r in AllRelations.Values where !r.Disabled select r)
                        .ToDictionary(r => r.No); 
            } 
        }

        /// <summary>
        /// With true this returns every relation; with false it returns only the enabled ones, like
        /// Relations but as a lazy sequence.
        /// </summary>
        public IEnumerable<Relation> GetRelations(bool withDisabledRelations)
        {
            return from r in AllRelations.Values
                   where withDisabledRelations || !r.Disabled
                   select r;
        }

        public IEnumerable<Relation> DisabledRelations
        {
            get
            {
                return from r in AllRelations.Values where r.Disabled select r;
            }
        }

		/// <summary>
		/// Gets a value indicating whether the field is type option
		/// </summary>
		public bool IsOption { get { return Type == FieldType.Option; } }
        /// <summary>
        /// Gets a value indicating whether the field is type boolean
        /// </summary>
        public bool IsBoolean { get { return Type == FieldType.Boolean; } }
        /// <summary>
        /// Gets a value indicating whether the field is type date
        /// </summary>
        public bool IsDate { get { return Type == FieldType.Date; } }
        /// <summary>
        /// Gets a value indicating whether the field is type date time
        /// </summary>
        public bool IsDateTime { get { return Type == FieldType.DateTime; } }
        /// <summary>
        /// Gets a value indicating whether the field is type integer
        /// </summary>
        public bool IsInteger { get { return Type == FieldType.Integer; } }
        /// <summary>
        /// Gets a value indicating whether the field is type decimal
        /// </summary>
        public bool IsDecimal { get { return Type == FieldType.Decimal; } }
		/// <summary>
		/// Gets a value indicating whether the field is type blob
		/// </summary>
		public bool IsBlob { get { return Type == FieldType.Blob; } }
        /// <summary>
        /// Gets a value indicating whether the field is type text
        /// </summary>
        public bool IsText { get { return Type == FieldType.Text; } }    
        /// <summary>
        /// Gets a value indicating whether the field is type number
        /// </summary>
        public bool IsNumber { get { return Type == FieldType.Decimal || Type == FieldType.Integer; } }
        public bool IsCode { get { return Type == FieldType.Code; } }
        public bool IsContactName { get { return MobileType == MobileType.ContactName; } }
        /// <summary>
        /// Only text and code fields support a search type; for example, an integer field gives
        /// false.
        /// </summary>
        public bool HasSearchType { get { return Type == FieldType.Text || Type == FieldType.Code; } }

        /// <summary>
        /// Indicates whether the field is user info
        /// </summary>
        /// <returns>The user info value of the field if found, otherwise null</returns>
        internal string IsUserInfo(Dictionary<string, string> userInfos)
        {
            // This matches the enum name of MobileType against the dictionary keys and returns the
            // first matching value. The name suggests a bool, but it returns the value or null.
            foreach (var pair in userInfos)
            {
                if (MobileType.ToString() == pair.Key)
                    return pair.Value;
            }
            return null;
        }

        internal Relation GetFirstRelation()
        {
            // Relations is rebuilt on each access, so this builds the dictionary twice. Which
            // relation counts as first depends on the dictionary's enumeration order.
            if (Relations.Count > 0)
            {
                return Relations.Values.First();
            }
            return null;
        }

        internal IList<Relation> GetValidRelations ()
        {
            // Keeps only the enabled relations that are lookups.
            return (from r in Relations.Values where r.IsLookup select r).ToList();
        }

        internal bool IsSignature { get { return MobileType == MobileType.Signature; } }

        internal bool IsImage { get { return MobileType == MobileType.Image; } }

        internal bool IsImageOrSignature { get { return IsImage || IsSignature; } }

        internal bool IsPDF { get { return MobileType == MobileType.PDF; } }

        internal bool IsExcel { get { return MobileType == MobileType.Excel; } }

        internal bool IsDocument { get { return IsPDF || IsExcel; } }

        internal bool IsFunction { get { return !string.IsNullOrEmpty(FunctionName); } }

        /// <summary>
        /// These static helpers treat a null relation as false rather than throwing.
        /// </summary>
        public static bool IsLookup(Relation relation) { return relation != null && relation.IsLookup; }
        public static bool IsLookupCard(Relation relation) { return relation != null && relation.IsLookupCard; }
        public static bool IsFlowField(Relation relation) { return relation != null && relation.IsFlowField; }
        public static bool IsFlowFieldCard(Relation relation) { return relation != null && relation.IsFlowFieldCard; }
        public static bool IsFlowFieldList(Relation relation) { return relation != null && relation.IsFlowFieldList; }
        /// <summary>
        /// Unlike its siblings this is an instance method, although it does not use the instance.
        /// </summary>
        public bool IsFlowFieldReport(Relation relation) { return relation != null && relation.IsFlowFieldReport; }

        /// <summary>
        /// Whether the relation is a lookup with a different visible field
        /// </summary>
        /// <param name="relation">The relation to check</param>
        /// <returns>True if the relation is a lookup with a different visible field, otherwise false</returns>
        public static bool IsLookupWithDifferentVisible(Relation relation)
        {
            return relation != null && relation.IsLookupWithDifferentVisible;
        }

                /// <summary>
        /// Gets a value indicating whether the field is type Time
        /// </summary>
        public bool IsTime { get { return Type == FieldType.Time; } }
        /// <summary>
        /// Gets a value indicating whether the field is type barcode
        /// </summary>
        public bool IsBarcode { get { return MobileType == MobileType.Barcode; } }

         internal bool IsLineAmount { get { return MobileType == MobileType.LineAmount; } }
        internal bool IsUnitPrice { get { return MobileType == MobileType.UnitPrice; } }
        internal bool IsQuantity { get { return MobileType == MobileType.Quantity; } }

        internal bool IsDiscountPercent { get { return MobileType == MobileType.DiscountPercent; } }

        internal bool IsCurrencyCode { get { return MobileType == MobileType.CurrencyCode; } }

        internal bool IsFilter { get { return MobileType == MobileType.Filter; } }

        /// <summary>
        /// Gets a value indicating whether the field is part of an address
        /// </summary>
        /// <returns>True if the field is part of an address panel, otherwise false</returns>
        public bool IsAddress { get { return MobileType == MobileType.Address1 || MobileType == MobileType.Address2; } }
        /// <summary>
        /// Gets a value indicating whether the field is part of an address and its type is country
        /// </summary>
        /// <returns>True if the field is part of an address panel, otherwise false</returns>
        public bool IsAddressCountry { get { return MobileType == MobileType.AddressCountry; } }
        /// <summary>
        /// Gets a value indicating whether the field is part of an address and its type is region
        /// </summary>
        /// <returns>True if the field is part of an address panel, otherwise false</returns>
        public bool IsAddressRegion { get { return MobileType == MobileType.AddressRegion; } }
        /// <summary>
        /// Gets a value indicating whether the field is part of an address and its type is city
        /// </summary>
        /// <returns>True if the field is part of an address panel, otherwise false</returns>
        public bool IsAddressCity { get { return MobileType == MobileType.AddressCity; } }
        /// <summary>
        /// Gets a value indicating whether the field is part of an address and its type is post code
        /// </summary>
        /// <returns>True if the field is part of an address panel, otherwise false</returns>
        public bool IsAddressPostCode { get { return MobileType == MobileType.AddressPostCode; } }
        /// <summary>
        /// Gets a value indicating whether the field is part of an address
        /// </summary>
        /// <returns>True if the field is part of an address panel, otherwise false</returns>
        public bool IsAddress1 { get { return MobileType == MobileType.Address1; } }
        /// <summary>
        /// Gets a value indicating whether the field is part of an address
        /// </summary>
        /// <returns>True if the field is part of an address panel, otherwise false</returns>
        public bool IsAddress2 { get { return MobileType == MobileType.Address2; } }

		/// <summary>
		/// Gets a value indicating whether the field is cacheable image
		/// </summary>
		/// <returns>True if the field is cacheable image, otherwise false</returns>
		public bool IsCacheableImage { get { return MobileType == MobileType.CacheableImage; } }
		/// <summary>
		/// Gets a value indicating whether the field is cacheable PDF
		/// </summary>
		/// <returns>True if the field is cacheable PDF, otherwise false</returns>
		public bool IsCacheablePDF { get { return IsBlob && MobileType == MobileType.CacheablePDF; } }
		/// <summary>
		/// Gets a value indicating whether the field is cacheable Excel
		/// </summary>
		/// <returns>True if the field is cacheable Excel, otherwise false</returns>
		public bool IsCacheableExcel { get { return IsBlob && MobileType == MobileType.CacheableExcel; } }
        /// <summary>
        /// Gets a value indicating whether the field is cacheable file
        /// </summary>
        /// <returns>True if the field is cacheable file, otherwise false</returns>
        public bool IsCacheableFile { get { return MobileType == MobileType.CacheableFile; } }
        /// <summary>
        /// Gets a value indicating whether the field is cacheable blob
        /// </summary>
        /// <returns>True if the field is cacheable blob, otherwise false</returns>
        public bool IsCacheableBlob { get { return IsCacheableImage || IsCacheablePDF || IsCacheableExcel || IsCacheableFile; } }

        /// <summary>
        /// Gets a value indicating the field is mutliline
        /// </summary>
        public bool IsMultilineText { get { return MobileType == MobileType.MultilineText; } }

        /// <summary>
        /// Gets a value indicating whether the field is part of an address
        /// </summary>
        /// <returns>True if the field is part of an address panel, otherwise false</returns>
        public bool IsPartOfAddress
        {
            get { return IsAddress || IsAddressCity || IsAddressCountry || IsAddressPostCode || IsAddressRegion; }
        }

		/// <summary>
		/// Gets a value indicating whether the field has an associated picture
		/// </summary>
		internal bool HasPicture()
		{
			// A version of 0 or less means no picture is attached.
			return MenuPictureVersion > 0;
		}

        /// <summary>
        /// Gets the field operations depending on the given types
        /// </summary>
        /// <param name="types">The operation types</param>
		/// <returns>A list with field operations of the given types</returns>
		internal IList<Operation> GetFieldOperations(IList<OperationType> types)
		{
			// Results are grouped in the order of the requested types. A type listed twice adds
			// its operations twice.
			var ret = new List<Operation>();
			foreach (var type in types)
				ret.AddRange(Operations.Where(op => op.Type == type));
			return ret;
		}

        /// <summary>
        /// Gets the field operations depending on the given type
        /// </summary>
        /// <param name="type">The operation type</param>
		/// <returns>A list with field operations of the given type</returns>
		internal IList<Operation> GetFieldOperations(OperationType type)
		{
			return GetFieldOperations(new List<OperationType> { type });
		}

        /// <summary>
        /// Gets a value indicating whether the field is a file link
        /// </summary>
        /// <returns>True if the field is part of a file link, otherwise false</returns>
        public bool IsFile { get { return MobileType == MobileType.File; } }

        /// <summary>
        /// Gets a value indicating whether the field is mandatory in the insert mode
        /// </summary>
        /// <returns>True if the field is mandatory for the insert mode and can be marked, otherwise false</returns>
        public bool IsVisibleRequiredForInsert { get {return IsRequiredForInsert && IsVisible && 
            Class != FieldClass.FlowFilter && !IsDisplayInMenu && !IsBlob;} }
		
		/// <summary>
		/// True for the three scan-based validation behaviours.
		/// </summary>
		public bool IsWorkflowScanningOnly
		{
			get
			{
                return WorkflowValidationBehavior == ValidationBehavior.ScanToValidate ||
                       WorkflowValidationBehavior == ValidationBehavior.ScanWithChangeConfirm ||
                       WorkflowValidationBehavior == ValidationBehavior.Scan;
			}
		}

		public bool IsWorkflowMandatory
		{
			get
			{
                return WorkflowValidationBehavior == ValidationBehavior.MandatoryToValidate ||
                       WorkflowValidationBehavior == ValidationBehavior.MandatoryWithChangeConfirm ||
                       WorkflowValidationBehavior == ValidationBehavior.Mandatory;
			}
		}

        /// <summary>
        /// An order number of 0 marks the field as global rather than as part of a category.
        /// </summary>
        public bool IsGlobal { get { return No==0; } }

		/// <summary>
		/// Debug text: the name on the first line, then the field type and mobile type.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb= new StringBuilder();
			sb.AppendFormat("{0}: ", Name);
			sb.AppendLine();
			sb.AppendFormat(" {0}, {1}", ((FieldType) Type), ((MobileType) MobileType));
			return sb.ToString();
		}
    }
}
