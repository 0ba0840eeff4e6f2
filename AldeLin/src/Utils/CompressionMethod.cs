namespace AldeLin.Utils
{
    /// <summary>
    /// GZip is the default member, value zero, so an unset method means GZip.
    /// </summary>
    public enum CompressionMethod
    {
        GZip,            // Simple zip algorithm used now
        Zip,
    }
}
