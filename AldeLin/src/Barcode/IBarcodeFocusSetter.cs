/*
 * Declares focus changes addressed by a tag name and qualified by a BarcodeFocusSetType.
 */
namespace AldeLin.Barcode
{
    public interface IBarcodeFocusSetter
    {
        void SetBarcodeFocus(string tagName, BarcodeFocusSetType type);
    }
}
