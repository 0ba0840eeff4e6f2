/*
 * Stores change-log attachment files in an "Offline" folder under the current configuration
 * directory, naming each by its change-log id with an optional extension. The constructor creates
 * the folder if it is missing. SaveFile places a file there, and GetFilePath and DeleteFile find
 * it again, first by the bare id and then by any "id.*" match.
 */
using System.IO;
using AldeLin.Utils;

namespace AldeLin.Offline
{
    public class OfflineFileHelper
    {
        private readonly string _Dir;

        private const string DIR_NAME = "Offline";

        public OfflineFileHelper()
        {
            _Dir = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), DIR_NAME);
            if (!MNPlatform.Inst.SystemFileHelper.IsDirecoryExists(_Dir))
            {
                MNPlatform.Inst.SystemFileHelper.CreateDirectory(_Dir);
            }
        }

        public void SaveFile(int changeLogId, string tempPath)
        {
			// A rooted source path is copied, leaving the original in place, while a relative one
			// is moved.
			if (Path.IsPathRooted(tempPath))
			{
				MNPlatform.Inst.SystemFileHelper.CopyFile(tempPath, CreateChangeLogImageFilePathWithExt(changeLogId, tempPath));
			}
			else
			{
				MNPlatform.Inst.SystemFileHelper.MoveFile(tempPath, CreateChangeLogImageFilePathWithExt(changeLogId, tempPath));
			}
        }

        public void DeleteFile(int changeLogId)
        {
            var path = GetFilePath(changeLogId, false);
            if(path == null)
            {
                return;
            }
            MNPlatform.Inst.SystemFileHelper.DeleteFile(path);
        }

        public string GetFilePath(int changeLogId)
        {
            return GetFilePath(changeLogId, false);
        }

        /// <summary>
        /// With onlyReturn the bare-id path is returned without checking that it exists. Otherwise
        /// a file named exactly by the id wins, then the first file matching "id.*", else null.
        /// Example: id 42 finds "42" before "42.jpg".
        /// </summary>
        public string GetFilePath(int changeLogId, bool onlyReturn)
        {
            var changeLogIdStr = string.Format("{0}", changeLogId);

            var pathOldExt = MNPlatform.Inst.SystemFileHelper.CombinePath(_Dir, changeLogIdStr);
            if(onlyReturn)
            {
                return pathOldExt;
            }
            if (MNPlatform.Inst.SystemFileHelper.IsFileExists(pathOldExt))
            {
                return pathOldExt;
            }

            foreach (var file in MNPlatform.Inst.SystemFileHelper.GetFiles(_Dir, changeLogIdStr + ".*"))
                {
                    var fileName = MNPlatform.Inst.SystemFileHelper.CombinePath(_Dir, file);

                    return fileName;
                }

            return null;
        }

        private string CreateChangeLogImageFilePathWithExt(int changeLogId, string originalName)
        {
            var path = MNPlatform.Inst.SystemFileHelper.CombinePath(_Dir, string.Format("{0}", changeLogId));
			var ext = MNPlatform.Inst.SystemFileHelper.GetFileExtension(originalName);
            // A source without an extension is stored under the bare id, which GetFilePath checks
            // first.
            if (ext.Length == 0)
            {
                return path;
            }
            return path + "." + ext;
        }

         private string CreateChangeLogImageFilePathOldWithoutExt(int changeLogId)
         {
             return string.Format("{0}\\{1}", _Dir, changeLogId);
         }

        public void DeleteAll()
        {
             MNPlatform.Inst.SystemFileHelper.DeleteAllFiles(_Dir);
        }

        /// <summary>
        /// Returns only the folder name, not the full path built in the constructor.
        /// </summary>
        public static string GetOldDirectoryPath()
        {
            return DIR_NAME;
        }

        public string GetDirectoryPath()
        {
            return _Dir;
        }
    }
}
