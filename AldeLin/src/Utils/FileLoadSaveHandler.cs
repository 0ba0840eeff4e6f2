/*
 * Stores and fetches byte arrays in files, treating each id as a file path handed to the platform
 * file helper.
 */
using System.IO;

namespace AldeLin.Utils
{
    public class FileLoadSaveHandler : ILoadSaveHandler
    {
        public byte[] Load(string id)
        {
            using (Stream file = MNPlatform.Inst.SystemFileHelper.OpenFile(id))
            using (MemoryStream memstr = new MemoryStream())
            {
                // Copies the file into memory in 256-byte chunks until Read returns 0, so a file
                // of any length is read whole.
                byte[] buffer = new byte[256];
                int read;
                while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    memstr.Write(buffer, 0, read);
                return memstr.ToArray();
            }
        }

        public void Save(string id, byte[] data)
        {
            // All of data is written in one call; an empty array writes no bytes.
            using (Stream file = MNPlatform.Inst.SystemFileHelper.OpenFile(id, MNFileAccess.WriteNew))
                file.Write(data, 0, data.Length);
        }

        public bool IsSaved(string id)
        {
            return MNPlatform.Inst.SystemFileHelper.IsFileExists(id);
        }

        public void DeleteSaved(string id)
        {
            MNPlatform.Inst.SystemFileHelper.DeleteFile(id);
        }
    }
}
