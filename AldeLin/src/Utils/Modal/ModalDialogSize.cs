namespace AldeLin.Utils.Modal
{
    /// <summary>
    /// Size of modal dialog. Used in platforms with non-scalable dialog height or width
    /// </summary>
    public enum ModalDialogSize
    {
        /// <summary>
        /// Normal is the default member, value zero.
        /// </summary>
        Normal,
        FullHeight,
        FullWidth,
        FullScreen
    }
}
