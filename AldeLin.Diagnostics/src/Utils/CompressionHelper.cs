/*
 * Unpacks GZip or Zip streams into a single output stream and packs a folder tree into a Zip file.
 * Decompress chooses its path by the method flag and leaves the output stream open for the caller.
 * Compress writes a fresh archive, then CompressFolder walks subfolders depth-first, and
 * AddFileToZip writes each file as an entry named by its path relative to the source root.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.IO.Compression;

namespace AldeLin.Utils
{
    public class CompressionHelper : ICompressionHelper
    {
        public void Decompress(Stream inputStream, Stream outputStream, CompressionMethod method)
        {
            if (method == CompressionMethod.GZip)
            {
                // Disposing the GZipStream also closes inputStream, since it is not created with
                // leaveOpen.
                using (GZipStream gZipStream = new GZipStream(inputStream, CompressionMode.Decompress))
                {
                    CopyStream(gZipStream, outputStream);
                }
            }


            if (method == CompressionMethod.Zip)
            {
                using (ZipInputStream inStream = new ZipInputStream(inputStream))
                {
                    // Every entry's bytes are appended to the same outputStream in archive order,
                    // so an archive with several files yields their contents concatenated with no
                    // separators; directory entries add nothing.
                    while (inStream.GetNextEntry() != null)
                    {
                        int size = 2048;
                        byte[] buffer = new byte[2048];
                        while (true)
                        {
                            size = inStream.Read(buffer, 0, buffer.Length);

                            if (size > 0)
                            {
                                outputStream.Write(buffer, 0, size);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        private static void CopyStream(System.IO.Stream source, System.IO.Stream target)
        {
            byte[] buffer = new byte[1024];
            int bytes = 0;
            while ((bytes = source.Read(buffer, 0, 1024)) > 0)
            {
                target.Write(buffer, 0, bytes);
            }
        }

        public void Compress(string srcFolderPath, string dstFolderPath, string zipFileName)
        {
            SystemFileHelper fileHelper = new SystemFileHelper();
            string zipFilePath = fileHelper.CombinePath(dstFolderPath, zipFileName);
            fileHelper.DeleteFile(zipFilePath);
          
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(fileHelper.GetFullPath(zipFilePath))))
            {
                // The root and current folder start out equal, which places the root's own files
                // at the top level of the archive.
                CompressFolder(fileHelper.GetFullPath(srcFolderPath), fileHelper.GetFullPath(srcFolderPath), zip);
                zip.Finish();
                zip.Close();
            }
        }

        private void CompressFolder(string rootFolder, string currentFolder, ZipOutputStream zip)
        {
            string[] subFolders = Directory.GetDirectories(currentFolder);
            foreach (var folder in subFolders)
                CompressFolder(rootFolder, folder, zip);

            // For root C:\src and current C:\src\logs, the slice starts after the separator and
            // gives "logs/"; for the root itself it gives "/", which the length checks treat as no
            // prefix.
            string relativePath = currentFolder.Substring((rootFolder == currentFolder) ? rootFolder.Length : rootFolder.Length + 1) + "/";
            if ((rootFolder != currentFolder) && (relativePath.Length > 1))
            {
                ZipEntry dirEntry = new ZipEntry(relativePath);

                dirEntry.DateTime = DateTime.Now;
            }

            string[] files = Directory.GetFiles(currentFolder);
            foreach (string fileName in files)
            {
                AddFileToZip(zip, relativePath, fileName);
            }
        }

        private void AddFileToZip(ZipOutputStream zStream, String relativePath, string file)
        {
            byte[] buffer = new byte[4096];
            // Example: relative path "logs/" and file C:\src\logs\a.txt give the entry
            // "logs/a.txt"; at the root the lone "/" is dropped, giving "a.txt".
            string fileRelativePath = ((relativePath.Length > 1) ? relativePath : string.Empty) + Path.GetFileName(file);

            ZipEntry entry = new ZipEntry(fileRelativePath);
            // Entries are stamped with the time of compression, not with the file's own
            // modification time.
            entry.DateTime = DateTime.Now;
            zStream.PutNextEntry(entry);

            using (FileStream fs = File.OpenRead(file))
            {
                int sourceBytes;
                do
                {
                    sourceBytes = fs.Read(buffer, 0, buffer.Length);
                    zStream.Write(buffer, 0, sourceBytes);
                } while (sourceBytes > 0);
            }
        }
    }
}
