/*
 * Marks image names as built-in resources by prepending a fixed tag, and detects and strips that
 * tag; GetImageName assumes the tag is present.
 */
namespace AldeLin.Utils
{
    public static class ResourceHelper
    {
        public const string RES_PREFIX = "##RES##";

        public static string CreateImageId(string imageName)
        {
            return RES_PREFIX + imageName;
        }

        public static bool IsResourceImage(string imageId)
        {
            return imageId.StartsWith(RES_PREFIX);
        }

        public static string GetImageName(string imageId)
        {
            return imageId.Substring(RES_PREFIX.Length);
        }
    }
}
