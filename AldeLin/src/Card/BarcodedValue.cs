/*
 * Pairs a field with a string value and a changed flag, and gives the class value equality: two
 * instances are equal when both are null, are the same object, or match on value, field name and
 * changed flag.
 */
using AldeLin.Model.Configuration;

namespace AldeLin.Card
{
    public class BarcodedValue
    {
        public Field Field { get; set; }
        public string Value { get; set; }
        public bool Changed { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj as BarcodedValue == null)
                return false;
            return this == (BarcodedValue)obj;
        }

        public override int GetHashCode()
        {
            // Field, Field.Name and Value must be non-null here. Changed is left out of the hash,
            // but equal instances still hash alike because they share name and value.
            return Field.Name.GetHashCode() + Value.GetHashCode();
        }

        public static bool operator ==(BarcodedValue x, BarcodedValue y)
        {
            if ((object)x == null || (object)y == null)
                return (object)x == null && (object)y == null;
            if (ReferenceEquals(x, y))
                return true;
            if (x.Value != y.Value ||
                x.Field.Name != y.Field.Name ||
                x.Changed != y.Changed)
            {
                return false;
            }
            return true;
        }

        public static bool operator !=(BarcodedValue x, BarcodedValue y)
        {
            return !(x == y);
        }
    }
}
