/*
 * Platforms the code distinguishes; WinCE is value 0, the default.
 */
namespace AldeLin.Utils
{
    public enum MNPlatformType
    {
        WinCE,
        WP,
        Win8,
        Portal,
        Diagnostics,
        WPF,
        Android
    }
}
