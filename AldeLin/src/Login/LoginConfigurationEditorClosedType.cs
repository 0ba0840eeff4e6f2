/*
 * Lists how the login configuration editor closed: cancel, save or delete.
 */
namespace AldeLin.Login
{
    public enum LoginConfigurationEditorClosedType
    {
        Cancel, Save, Delete
    }
}
