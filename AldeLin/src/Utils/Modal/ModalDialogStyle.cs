namespace AldeLin.Utils.Modal
{
    /// <summary>
    /// Style of modal dialog. Used only in windows platform.
    /// </summary>
    public enum ModalDialogStyle
    {
        /// <summary>
        /// Basic is the default member, value zero.
        /// </summary>
        Basic,
        AldeLinLightBlue,
        AldeLinBlue
    }
}
