/*
 * Declares two enums, one picking upload-need categories and one choosing how spaces are removed.
 */
namespace AldeLin.Database
{
    public enum UploadNeededType { All, UploadedNeeded, UploadedNeededPendingOnly, NotUploadNeeded, UploadedNeededErrorOrWarning }

    public enum SpaceRemovingType { TrimIfApostrophed, Trim, ReplaceAll }
}
