/*
 * Wraps an int card id with value equality: two instances are equal when their Values match. The
 * parameterless constructor leaves Value at 0.
 */
using AldeLin.Utils;

namespace AldeLin.Card
{
    public class OfflineCardId
    {
        public int Value { get; private set; }

        public OfflineCardId()
        {
        }

        public OfflineCardId(int value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return string.Format("CardId = {0}", Value);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (!(obj is OfflineCardId))
            {
                return false;
            }

            // Delegates to the == operator so Equals and == always agree.
            return this == (OfflineCardId)obj;
        }

        public override int GetHashCode()
        {
            // Equal ids share a Value, so they get equal hash codes.
            return this.Value;
        }

        public static bool operator ==(OfflineCardId x, OfflineCardId y)
        {
            if ((object)x == null || (object)y == null)
            {
                // Two null ids are equal; one null and one non-null are not.
                return (object)x == null && (object)y == null;
            }

            if (ReferenceEquals(x, y))
            {
                return true;
            }

            return x.Value == y.Value;
        }

        public static bool operator !=(OfflineCardId x, OfflineCardId y)
        {
            return !(x == y);
        }
    }
}
