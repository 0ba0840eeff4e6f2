/*
 * Choice passed to IBarcodeFocusSetter: set with or without focus, or remove and move focus.
 */
namespace AldeLin.Barcode
{
    public enum BarcodeFocusSetType
    {
        SetWithFocus,
        SetWithoutFocus,
        RemoveAndMoveFocus
    }
}
