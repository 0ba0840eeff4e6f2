/*
 * Gives each mobile field type an explicit integer from 0 to 40 with no gaps. A new type therefore
 * takes 41 after ZplTemplate rather than shifting any existing value.
 */
namespace AldeLin.Model.Configuration
{
    //BeCareful: Codes saved as int, dont change
    //Commands dont have a type, They have code starting with +
    public enum MobileType
    {
        Normal = 0,
        Image = 1,
        PDF = 2,
        Hyperlink = 3,
        Barcode = 4,
        Email = 5,
        PhoneNumber = 6,
        Address1 = 7,
        Address2 = 8,
        AddressCountry = 9,
        AddressRegion = 10,
        AddressCity = 11,
        AddressPostCode = 12,
        Refresh = 13,
        Close = 14,
        Filter = 15,
        PhoneNumberMobile = 16,
        Signature = 17,
        ContactName = 18,
        SalesPersonCode = 19,
        UnitPrice = 20,
        Quantity = 21,
        DiscountPercent = 22,
        LineAmount = 23,
        CurrencyCode = 24,
        Excel = 25,
        FieldControl = 26,
        LocationCode = 27,
        UserID = 28,
        CacheableImage = 29,
        MultilineText = 30,
        HTMLTemplate = 31,
        NoSeries = 32,
        /// <summary>
        /// Unknown sits at 33 in the middle of the range, not at the end, so the highest value is
        /// not the unknown marker.
        /// </summary>
        Unknown = 33,
        File = 34, 
        CacheablePDF = 35,
        CacheableExcel = 36,
        CacheableFile = 37,
        CustomerNo = 38,
        NFC = 39,
        ZplTemplate = 40
    }
}
