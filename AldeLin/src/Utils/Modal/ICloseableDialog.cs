namespace AldeLin.Utils.Modal
{
    /// <summary>
    /// Implemented by dialogs that can be dismissed from outside their own buttons.
    /// </summary>
    public interface ICloseableDialog
    {
        /// <summary>
        /// Cancel has been pressed. So close the dialog.
        /// </summary>
        void CloseDialog();
    }
}
