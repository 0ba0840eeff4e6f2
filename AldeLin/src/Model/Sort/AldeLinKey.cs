
/*
 * Pairs a field number, kept as text, with its localized display name, which OrderKey joins into
 * its Text.
 */
namespace AldeLin.Model.Sort
{
    public class AldeLinKey
    {
        public string FieldNo { get; private set; }
        public string FieldLocalizedName { get; private set; }

        public AldeLinKey(int fieldNo, string fieldLocalizedName)
        {
            // Stored as text, so 5 becomes "5".
            FieldNo = fieldNo.ToString();
            FieldLocalizedName = fieldLocalizedName;
        }
    }
}
