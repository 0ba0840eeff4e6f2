/*
 * A plain data holder for a Field, a Relation, a related Field and an original Relation.
 */
using AldeLin.Model.Configuration;

namespace AldeLin.Barcode
{
    public class BarcodeFieldInfo
    {
        public Field Field { get; set; }
        public Relation Relation { get; set; }
        public Field RelatedField { get; set; }
        public Relation OriginalRelation { get; set; }
    }
}
