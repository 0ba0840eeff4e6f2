namespace AldeLin.Model.Configuration
{
    //Class Fields Changes///
    public enum ValidationBehavior { None, ScanToValidate, ScanWithChangeConfirm, Scan, Mandatory, MandatoryToValidate, MandatoryWithChangeConfirm }
}
