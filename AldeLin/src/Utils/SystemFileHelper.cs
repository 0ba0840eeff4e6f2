/*
 * Defines a file-system abstraction: listing files and directories, reading content as Base64,
 * UTF-8 text or a MemoryStream, writing, moving, copying and deleting files and directories, and
 * path helpers. MNFileAccess chooses how OpenFile opens a file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AldeLin.Utils
{
    /// <summary>
    /// Read is value 0, so a default MNFileAccess means read.
    /// </summary>
    public enum MNFileAccess
    {
        Read,
        WriteNew,
        WriteAppend
    }

    public interface ISystemFileHelper
    {
        List<string> GetFiles (string dir, string pattern);
        List<string> GetDirectories (string pattern);

        /// <summary>
        /// Returns the whole file as a Base64 string; WriteBase64ResultToFile takes the same form
        /// of text back.
        /// </summary>
        string ReadFileContentInBase64 (string fileName);
        string ReadFileContentInUTF8 (string filePath);
        MemoryStream ReadFileContentToMemStream (string fileName);
        /// <summary>
        /// Returns a StreamReader, so the caller owns it and must dispose it.
        /// </summary>
        StreamReader GetFileUTF8StreamReader (string filePath);

        string WriteBase64ResultToFile (string fileName, string base64Result);

        bool IsFileExists (string fileName);
        bool IsDirecoryExists (string dir);
        void CreateDirectory (string dir);
        void RenameDirectory (string dir, string newDirName);

        void DeleteFile (string filePath);
        void DeleteFiles (string dir, string pattern);
        void MoveFile (string srcFilePath, string dstFilePath);
        void CopyFile (string srcFilePath, string dstFilePath);
        void DeleteAllFiles (string dir);
        /// <summary>
        /// The overload with an ignoreErrors flag lets a caller choose how failures on individual
        /// files are handled.
        /// </summary>
        void DeleteAllFiles (string dir, bool ignoreErrors);
        void Write (string filePath, byte[] bytes);

        /// <summary>
        /// The single-argument overload takes no MNFileAccess.
        /// </summary>
        Stream OpenFile (string fileName);
        Stream OpenFile (string fileName, MNFileAccess access);

        void MoveDirectory (string srcDir, string dstDir);
        void CopyDirectory (string scrDir, string dstDir);
        void DeleteDirectory (string dir);

        string CombinePath (string part1, string part2);

        string GetFileName (string path);
        string GetFullPath (string fileName);
        string GetDirectory (string path);

        Stream OpenResourceFile (string filePath);

        char[] GetInvalidFileNameChars ();
        /// <summary>
        /// Returns an unsigned size, so it can never be negative.
        /// </summary>
        ulong GetFileSize(string filePath);
        DateTime GetFileTime(string filePath);

        string GetFileExtension(string path);
    }
}
