namespace AldeLin.Utils
{
    /// <summary>
    /// Each step is a multiple of the Normal size.
    /// </summary>
    public enum ImageSize
    {
        Normal,                 // For example 50x50 pixels
        Double,                 // For example 100x100 pixels
        Triple,                 // For example 150x150 pixels
        Large
    }
}
