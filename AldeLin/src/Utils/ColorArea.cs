namespace AldeLin.Utils
{
    /// <summary>
    /// Areas of the screen that take a theme colour; the comments name where each area is used.
    /// </summary>
    public enum ColorArea
    {
        /// <summary>
        /// The default member, value zero, so an unset field falls back to the regular colour.
        /// </summary>
        Normal,                                 // regular color a.k.a White
        Background,                             // background of work page
        Border,                                 // border color for toolbar, header and footer
        Dark,                                   // colors toolbar, header and footer
        FirstLine,                              // color in FFmode, FFRectangle and FFQuery-s FFLine
        Title,                                  // color in FFmode, FFRectangle and FFQuery-s FFText
    }
}
