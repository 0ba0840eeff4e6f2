/*
 * Mutable data holder for one field's configuration: names and types, option strings, key, menu,
 * edit, visibility and insert flags, a validation pattern with result indexes, workflow settings,
 * and numeric formatting. It carries no behaviour of its own.
 */
namespace AldeLin.Model.AldeLinConfiguration
{
    public class AldeLinField
    {
        public string Name { get; set; }
        public string PageName { get; set; }
        public string TypeName { get; set; }
        public string LocalizedName { get; set; }
        public string MobileTypeName { get; set; }
        public string OptionValues { get; set; }
        public string OptionCaptions { get; set; }
        public string ClassName { get; set; }
        public string FilterTypeName { get; set; }
        /// <summary>
        /// All flags here are nullable, so an unset value stays distinct from false, and each
        /// caller must choose its own default.
        /// </summary>
        public bool? IsKeyField { get; set; }
        public bool? IsDisplayInMenu { get; set; }
        public bool? IsEditable { get; set; }
        public bool? IsVisible { get; set; }
        public string FunctionName { get; set; }
        public bool? IsRequiredForInsert { get; set; }
        public string CategoryLocalizedName { get; set; }
        public string Category { get; set; }
        public int? No { get; set; }
        public int? MenuPictureVersion { get; set; }
        public int? DataLength { get; set; }
        public string RegEx { get; set; }
        /// <summary>
        /// RegEx and RegExResultIndexes are separate strings, and nothing here checks that they are
        /// consistent with each other.
        /// </summary>
        public string RegExResultIndexes { get; set; }
        public bool? UploadOperationResult { get; set; }
        public bool? JSOnValidateDefined { get; set; }
        public bool? JSOnPressedDefined { get; set; }
        public string WorkflowValidationBehavior { get; set; }
        public string WorkflowVisibleInStages { get; set; }
        public double? QuantityIncrement { get; set; }
        /// <summary>
        /// DecimalPlaces is held as a string while QuantityIncrement is a double, so it must be
        /// parsed before any numeric use.
        /// </summary>
        public string DecimalPlaces { get; set; }
    }
}
