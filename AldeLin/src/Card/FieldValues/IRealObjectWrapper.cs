/*
 * Minimal wrapper contract exposing only whether the wrapped object is null.
 */
namespace AldeLin.Card.FieldValues
{
    public interface IRealObjectWrapper
    {
        bool IsNull { get; }
    }
}
