/*
 * Lists blob actions: none, camera upload, download to view or to save, and upload-and-delete.
 */
using AldeLin.Model;

namespace AldeLin.ListAndCard.ActionProcessing
{
    public enum BlobActionOption { None, UploadByCamera, DownloadAndView, DownloadAndSave, UploadAndDelete }
}
