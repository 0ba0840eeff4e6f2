namespace AldeLin.ViewModelController
{
    // UWP: InputScope for Windows 8.1 and Windows Phone 8.1
    // CE  : InputType for Windows Phone 8.0. Only for backward compatibility.
    public enum MNInputScope
    {
        /// <summary>
        /// Picks the on-screen keyboard suited to the expected value.
        /// </summary>
        NumberFloat,
        NumberInteger,
        Url,
        Email,
        Telephone,
        Text
    }
}
