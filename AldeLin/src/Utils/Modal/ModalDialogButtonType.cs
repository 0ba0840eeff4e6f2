/*
 * Kinds of modal dialog buttons; OK is value 0, the default.
 */
namespace AldeLin.Utils.Modal
{
    public enum ModalDialogButtonType
    {
        OK,
        Cancel,
        BarcodeCancel,
        Yes,
        No,
        Apply,
        Close,
        Reset,
        Now,
        Other,
    }
}
