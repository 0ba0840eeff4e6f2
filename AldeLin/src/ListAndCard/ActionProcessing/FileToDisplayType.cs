/*
 * Lists the file kinds that can be displayed: PDF, Excel, HTML and picture.
 */
namespace AldeLin.ListAndCard.ActionProcessing
{
    public enum FileToDisplayType { Pdf, Excel, Html, Picture }
}
