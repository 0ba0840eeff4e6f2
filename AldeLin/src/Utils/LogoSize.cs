/*
 * Logo sizes, used by IFileHelper.GetLogoImagePath together with a version number.
 */
namespace AldeLin.Utils
{
    public enum LogoSize
    {
        Small,
        Medium,
        Large,
    }
}
