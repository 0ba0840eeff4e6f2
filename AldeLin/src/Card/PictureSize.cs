/*
 * Picture sizes from small up to original; Image_Small is the zero default.
 */
namespace AldeLin.Card
{
    public enum PictureSize
    {
        Image_Small,
        Image_Medium,
        Image_Large,
        Image_Original
    }
}
