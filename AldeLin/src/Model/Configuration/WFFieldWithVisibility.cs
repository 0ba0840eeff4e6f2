/*
 * Pairs a field with a workflow visibility value and gives the pair value equality: two instances
 * are equal when their field names and visibilities match, whatever their object identity. Equals
 * delegates to the == operator, and GetHashCode combines the same two parts, so equal pairs hash
 * alike in sets and dictionaries.
 */
using System;

namespace AldeLin.Model.Configuration
{
    public class WFFieldWithVisibility
    {
        public Field Field { get; private set; }
        public WFFieldVisibility Visibility { get; private set; }

        public WFFieldWithVisibility(Field field, WFFieldVisibility visibility)
        {
            Field = field;
            Visibility = visibility;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj == null || !(obj is WFFieldWithVisibility))
            {
                return false;
            }

            return this == (WFFieldWithVisibility)obj;
        }

        public override int GetHashCode()
        {
            // Field.Name is dereferenced, so a null Field or name throws. Adding the visibility's
            // integer to the name hash can overflow, which wraps silently in an unchecked context.
            return Field.Name.GetHashCode() + (int)Visibility;
        }

        public static bool operator ==(WFFieldWithVisibility x, WFFieldWithVisibility y)
        {
            if ((object)x == null || (object)y == null)
            {
                // Two nulls compare equal; a null and an instance never do. The object casts keep
                // this check from calling the operator recursively.
                return (object)x == null && (object)y == null;
            }
            else if (Object.ReferenceEquals(x, y))
            {
                return true;
            }

            if ((x.Field.Name != y.Field.Name) || (x.Visibility != y.Visibility))
            {
                return false;
            }

            return true;
        }

        public static bool operator !=(WFFieldWithVisibility x, WFFieldWithVisibility y)
        {
            return !(x == y);
        }
    }
}
