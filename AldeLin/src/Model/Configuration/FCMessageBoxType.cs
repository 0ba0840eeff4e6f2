/*
 * Lists the button combinations a field-control message box can show.
 */
namespace AldeLin.Model.Configuration
{
    public enum FCMessageBoxType { Ok, OkCancel, YesNo, YesNoCancel }
}
