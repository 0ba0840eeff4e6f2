/*
 * Describes one extra action by a string identifier, such as one of the EXAC_ID constants, and an
 * image name or path; the image can be replaced later, but the identifier is fixed once the
 * constructor sets it.
 */
namespace AldeLin.Card
{
    public class ExtraActionItem
    {
        public const string EXAC_ID_BARCODE = "EXAC_ID_BARCODE";
        public const string EXAC_ID_IMAGE = "EXAC_ID_IMAGE";
        public const string EXAC_ID_SIGNATURE = "EXAC_ID_SIGNATURE";
        public const string EXAC_ID_PDF = "EXAC_ID_PDF";
        public const string EXAC_ID_EMAIL = "EXAC_ID_EMAIL";
        public const string EXAC_ID_PHONE = "EXAC_ID_PHONE";
        public const string EXAC_ID_HYPERLINK = "EXAC_ID_HYPERLINK";
        public const string EXAC_ID_MAP = "EXAC_ID_MAP";

        public string ImageNameOrPath { get; set; }
        public string Id { get; private set; }

        public ExtraActionItem(string id, string imageNameOrPath)
        {
            ImageNameOrPath = imageNameOrPath;
            Id = id;
        }
    }
}
