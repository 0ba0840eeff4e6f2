using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;

using Environment = System.Environment;
namespace AldeLin.Utils
{
    /// <summary>
    /// File helper rooted in the AldeLin folder under local application data. Every relative path
    /// passed in is resolved against that folder by GetFullPath.
    /// </summary>
    public class SystemFileHelper : SystemFileHelperBase, ISystemFileHelper
    {
    #region Properties
        public virtual string LocalFolder {
            // The backslash separator is fixed, so this root path follows Windows rules.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\AldeLin"; }
        }
        #endregion  
        #region External Methods
        /// <summary>
        /// Gets the files in the specified path directory and subdirectory
        /// </summary>
        /// <returns>the list of the <see cref="System.String">string</see> file names</returns>
        public List<String> GetFiles(string dir, string pattern)
        {
            return new DirectoryInfo(GetFullPath(dir ?? string.Empty)).GetFiles(pattern).Select(f => f.Name).ToList();
        }

        /// <summary>
        /// Gets the names of the subdirectories of the local folder that match the requested pattern.
        /// </summary>
        /// <param name="pattern">the pattern</param>
        /// <returns>list of names</returns>
        public List<String> GetDirectories(string pattern)
        {
            // Only the top level of the local folder is listed.
            return new DirectoryInfo(LocalFolder).GetDirectories(pattern).Select(f => f.Name).ToList();
        }

        /// <summary>
        /// Reads the file content from the specified path 
        /// </summary>
        /// <param name="fileName">the filename with path of the specified file </param>
        /// <returns>the bytes of the file, or null if it does not exist</returns>
        private byte[] ReadFileContent(string fileName)
        {
            // The full path is built before the null check. Path.Combine throws on a null
            // argument, so a null fileName raises an exception rather than returning null.
            string fullPath = GetFullPath(fileName);
            if (fileName == null || !File.Exists(fullPath))
                return null;

            byte[] buff;
            using (FileStream fs = File.OpenRead(fullPath))
            {
                buff = new byte[fs.Length];
                // A file over int.MaxValue bytes makes Convert.ToInt32 overflow. A single Read
                // call is trusted to fill the whole buffer.
                fs.Read(buff, 0, Convert.ToInt32(fs.Length));
                fs.Close();
            }

            return buff;
        }

        public string ReadFileContentInBase64(string fileName)
        {
            byte[] byteArr = ReadFileContent(fileName);
            if (byteArr == null)
                return null;
            return Convert.ToBase64String(byteArr);
        }

        /// <summary>
        /// Reads the file content UTF8 format.
        /// </summary>
        /// <param name="filePath">the file path.</param>
        /// <returns></returns>
        public string ReadFileContentInUTF8(string filePath)
        {
            string fullPath = GetFullPath(filePath);
            using (StreamReader sr = new StreamReader(fullPath, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Reads the file content UTF8 format.
        /// </summary>
        /// <param name="filePath">the file path.</param>
        /// <returns></returns>
        public StreamReader GetFileUTF8StreamReader(string filePath)
        {
            string fullPath = GetFullPath(filePath);
            return new StreamReader(fullPath, Encoding.UTF8);
        }

        /// <summary>
        /// Writes the NAV base 64 result to the file
        /// </summary>
        /// <param name="fileName">the specified file</param>
        /// <param name="base64Result">the base 64 encoded NAV result</param>
        /// <returns>the full path of the wriiten file</returns>
        public string WriteBase64ResultToFile(string fileName, string base64Result)
        {
            // FromBase64String throws FormatException on invalid input before any file is touched.
            string fullPath = GetFullPath(fileName);
            byte[] bytes = Convert.FromBase64String(base64Result);
            FileInfo fi = new FileInfo(fullPath);
            int i = 0;
            string dirPart = Path.GetDirectoryName(fullPath);
            string namePart = Path.GetFileNameWithoutExtension(fullPath);
            string extPart = Path.GetExtension(fullPath);
            //if the file exists, a number is appended to its name, like name0.ext
            while (fi.Exists)
                fi = new FileInfo(Path.Combine(dirPart, namePart + i++ + extPart));
            using (FileStream fs = fi.OpenWrite())
                fs.Write(bytes, 0, bytes.Length);

            // The returned path may differ from the requested name because of that suffix.
            return fi.FullName;
        }


        public bool IsFileExists(string fileName)
        {
            return File.Exists(GetFullPath(fileName));
        }

        public bool IsDirecoryExists(string dir)
        {
            return Directory.Exists(GetFullPath(dir));
        }

        /// <summary>
        /// Creates the specified directory 
        /// </summary>
        /// <param name="dir">the specified directory to create</param>
        public void CreateDirectory(string dir)
        {
            Directory.CreateDirectory(GetFullPath(dir));
        }

        /// <summary>
        /// Deletes a non read-only file from the specified path
        /// </summary>
        /// <param name="filePath">the file path with file name</param>
        public void DeleteFile(string filePath)
        {
            File.Delete(GetFullPath(filePath));
        }

        /// <summary>
        /// Deletes the files matching the pattern from the specified directory
        /// </summary>
        /// <param name="dir">the directory</param>
        /// <param name="pattern">the pattern</param>
        public void DeleteFiles(string dir, string pattern)
        {
            // GetFiles returns bare names, so each one is joined back to dir before deleting.
            foreach (string file in GetFiles(dir, pattern))
                DeleteFile(CombinePath(dir, file));
        }

        /// <summary>
        /// Moves the specified source file to the destionation path
        /// </summary>
        /// <param name="srcFilePath">the source file path</param>
        /// <param name="dstFilePath">the destionation path</param>
        public void MoveFile(string srcFilePath, string dstFilePath)
        {
            string srcFullPath = GetFullPath(srcFilePath);
            string dstFullPath = GetFullPath(dstFilePath);
            //check wether the source file is exist 
            bool isFileExist = IsFileExists(srcFullPath);
            //if source file is not exist return
            if (!isFileExist)
                return;
            //delete the destination file
            DeleteFile(dstFullPath);
            File.Move(srcFullPath, dstFullPath);
        }


        public void CopyFile(string srcFilePath, string dstFilePath)
        {
            if (IsFileExists(dstFilePath))
            {
                DeleteFile(dstFilePath);
            }
            File.Copy(GetFullPath(srcFilePath), GetFullPath(dstFilePath));
        }
        /// <summary>
        /// Clear all the directories and files from the specified directory
        /// </summary>
        /// <param name="dir">the specified directory to clear</param>
        public void DeleteAllFiles(string dir)
        {
            DeleteAllFiles(GetFullPath(dir), false);
        }

        /// <summary>
        /// Clears all the directories and files from the specified directory
        /// </summary>
        /// <param name="dir">the specified directory to clear</param>
        /// <param name="ignoreErrors">true:ingores errors while this method is running ignoreErrors is false throws exeptions on errors</param>
        public void DeleteAllFiles(string dir, bool ignoreErrors)
        {
            DirectoryInfo directory = new DirectoryInfo(GetFullPath(dir));
            if (!directory.Exists)
                return;

            foreach (DirectoryInfo subdir in directory.GetDirectories())
                try
                {
                    subdir.Delete(true);
                }
                catch (Exception ex)
                {
                    if (ignoreErrors == false)
                        throw ex;
                }

            foreach (FileInfo file in directory.GetFiles())
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {
                    if (ignoreErrors == false)
                        throw ex;
                }
        }

        /// <summary>
        /// Writes the bytes to the specified file
        /// </summary>
        /// <param name="filePath">the file path</param>
        /// <param name="bytes">bytes</param>
        public void Write(string filePath, byte[] bytes)
        {
            string fullPath = GetFullPath(filePath);
            FileInfo fi = new FileInfo(fullPath);
            // FileMode.Create truncates any existing file, so it is fully replaced.
            using (FileStream fs = fi.Open(FileMode.Create, FileAccess.Write))
                fs.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Opens the file with specified file name and open mode.
        /// </summary>
        /// <param name="fileName">file name with path</param>
        /// <returns>a filestream </returns>
        public Stream OpenFile(string fileName)
        {
            return new FileStream(GetFullPath(fileName), FileMode.Open);
        }

        /// <summary>
        /// Opens the file with specified file name and open mode.
        /// </summary>
        /// <param name="fileName">file name with path</param>
        /// <param name="Access">file acess</param>
        /// <returns>a filestream </returns>
        public Stream OpenFile(string fileName, MNFileAccess access)
        {
            string fullPath = GetFullPath(fileName);
            switch (access)
            {
                case MNFileAccess.Read:
                    return new FileStream(fullPath, FileMode.Open);
                case MNFileAccess.WriteNew:
                    // WRITE truncates an existing file, APPEND creates the file if it is missing,
                    // and READ requires the file to exist.
                    return new FileStream(fullPath, FileMode.Create);
                case MNFileAccess.WriteAppend:
                    return new FileStream(fullPath, FileMode.Append);
                default:
                    throw new InvalidOperationException("Invalid MNFileAccess enum value!");
            }
        }

        /// <summary>
        /// Deletes the directory required.
        /// </summary>
        /// <param name="dir">the directory to delete</param>
        public void DeleteDirectory(string dir)
        {
            if (Directory.Exists(GetFullPath(dir)))
                Directory.Delete(GetFullPath(dir), true);
        }

        /// <summary>
        /// Renames the directory
        /// </summary>
        /// <param name="dir">the directory</param>
        /// <param name="newDirName">name of the new directory</param>
        public void RenameDirectory(string dir, string newDirName)
        {
            // newDirName is added to the parent part of dir, separator included. With a backslash
            // separator, "a\b\" plus "c" gives "a\c".
            MoveDirectory(dir, RemoveLastDir(dir) + newDirName);
        }

        private static string RemoveLastDir(string dir)
        {
            int lastDivider = dir.LastIndexOf(Path.DirectorySeparatorChar);
            // A trailing separator is dropped first so the last real segment is the one removed.
            if (lastDivider == dir.Length - 1)
            {
                dir = dir.Remove(dir.Length - 1, 1);
                lastDivider = dir.LastIndexOf(Path.DirectorySeparatorChar);
            }
            // Keeps everything up to and including the last separator. When dir has no separator,
            // lastDivider is -1 and the result is an empty string.
            return dir.Remove(lastDivider + 1, dir.Length - lastDivider - 1);
        }

        /// <summary>
        /// Moves the directory to another placeconsole
        /// </summary>
        /// <param name="srcDir">the source directory</param>
        /// <param name="dstDir">the destionation directory</param>
        public void MoveDirectory(string srcDir, string dstDir)
        {
            // Copy dirs and files from srcDir to dstDir and delete srcDir
            Directory.Move(GetFullPath(srcDir), GetFullPath(dstDir));
        }

        /// <summary>
        /// Returns the combined path 
        /// </summary>
        /// <param name="part1">the part1 of path</param>
        /// <param name="part2">the part2 of path</param>
        public string CombinePath(string part1, string part2)
        {
            return Path.Combine(part1, part2);
        }

        public string GetFileName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        public string GetDirectory(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }


        /// <summary>
        /// Retrieves the full path of the specifyed filename.
        /// </summary>
        /// <param name="fileName">the name of the file</param>
        /// <returns>the full path of the base64urlfile</returns>
        public string GetFullPath(string fileName)
        {
            // A rooted fileName replaces LocalFolder in Path.Combine, so absolute paths pass
            // through unchanged.
            return CombinePath(LocalFolder, fileName);
        }

        /// <summary>
        /// Opens a file the program ships beside itself, such as Licences.txt.
        /// </summary>
        public Stream OpenResourceFile(string filePath)
        {
            return File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath));
        }

        string ISystemFileHelper.GetFileExtension(string a)
        {
            return base.GetFileExtension(a);
        }

        /// <summary>
        /// Returns an array of invalid file path chars
        /// </summary>
        /// <returns>Invalid char list</returns>
        public char[] GetInvalidFileNameChars()
        {
            // Builds a fixed list rather than using Path.GetInvalidFileNameChars, so the result
            // does not depend on the host platform: control characters 0-31 plus nine printable
            // characters.
            List<char> list = new List<char>();
            for (int i = 0; i < 32; i++)
            {
                list.Add((char)i);
            }
            list.Add((char)34);
            list.Add((char)42);
            list.Add((char)47);
            list.Add((char)58);
            list.Add((char)60);
            list.Add((char)62);
            list.Add((char)63);
            list.Add((char)92);
            list.Add((char)124);
            return list.ToArray();
        }

        public ulong GetFileSize(string filePath) 
        {
            FileInfo fi = new FileInfo(GetFullPath(filePath));
            return (ulong)fi.Length;
        }

        public DateTime GetFileTime(string filePath)
        {
            FileInfo fi = new FileInfo(GetFullPath(filePath));
            return fi.LastWriteTime;
        }

        /// <summary>
        /// Copies the directory with its subdirectories and files; the destination is created.
        /// </summary>
        public void CopyDirectory(string scrDir, string dstDir)
        {
            CreateDirectory(dstDir);
            foreach (string dir in Directory.GetDirectories(GetFullPath(scrDir)))
                CopyDirectory(dir, CombinePath(dstDir, Path.GetFileName(dir)));
            foreach (string file in Directory.GetFiles(GetFullPath(scrDir)))
                File.Copy(file, GetFullPath(CombinePath(dstDir, Path.GetFileName(file))), true);
        }

        public MemoryStream ReadFileContentToMemStream(string fileName)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
