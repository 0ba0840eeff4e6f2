/*
 * Focus modes: none, single or whole-page focus, each with an optional camera variant.
 */
namespace AldeLin.Barcode
{
    public enum BarcodeFocusMode
    {
        NoFocus,
        SingleFocus,
        PageFocus,
        SingleFocusWithCamera,
        PageFocusWithCamera
    }
}
