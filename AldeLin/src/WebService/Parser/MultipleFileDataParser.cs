/*
 * Streams a response holding a files element with File children and writes each file's base64
 * Content into the current config directory. Content is decompressed first when the file's
 * Compressed attribute is true. Each file name may be remapped by a caller-supplied function, must
 * pass a relative-path check, and may have one level of subdirectory created for it. Decoding is
 * done by FunctionResultParser.ReadBlob and decompression by the platform compression helper.
 */
namespace AldeLin.WebService.Parser
{
    using AldeLin.Utils;
    using AldeLin.WebService.Exceptions;
    using System;
    using System.IO;
    using System.Xml;

    internal class MultipleFileDataParser
    {
        private const string FILES_NODE = "files";
        private const string FILE_NODE = "File";
        private const string CONTENT_NODE = "Content";
        private const string FILENAME_ATTRIBUTE_NAME = "FileName";
        private const string COMPRESSED_ATTRIBUTE_NAME = "Compressed";
        private const string COMPRESSION_METHOD_ATTRIBUTE_NAME = "CompressionMethod";

        public static void SaveOptimizedFiles(StreamReader stream)
        {
            SaveOptimizedFiles(stream, fileName => fileName);
        }

        public static void SaveOptimizedFiles(StreamReader stream, Func<string, string> getFileName)
        {
            byte[] buffer = new byte[1024];

            // Parse, IO and attribute errors propagate unwrapped; only an invalid file name is
            // reported as an InvalidSOAPException.
            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                // Without a files element nothing is written and no error is raised.
                if (xmlReader.ReadToFollowing(FILES_NODE))
                {
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == FILE_NODE)
                        {
                            // The attributes are read while the reader is still on the File
                            // element. Compressed must be present and read "true" or "false" in
                            // any case, or bool.Parse throws.
                            string fileName = getFileName(xmlReader[FILENAME_ATTRIBUTE_NAME]);
                            bool isFileCompressed = bool.Parse(xmlReader[COMPRESSED_ATTRIBUTE_NAME]);
                            string compressionMethod = xmlReader[COMPRESSION_METHOD_ATTRIBUTE_NAME];
                            CompressionMethod method = CompressionMethod.GZip;

                            if (isFileCompressed)
                            {
                                method = ParseCompressionMethod(compressionMethod);
                            }

                            // A single Read moves to the next node, which must be Content; if any
                            // other node comes first, such as whitespace, that file is skipped.
                            xmlReader.Read();
                            if (xmlReader.Name == CONTENT_NODE)
                            {
                                // The check runs after getFileName, so it is the mapped name that
                                // must be relative.
                                if (!IsRelativeFileName(fileName))
                                {
                                    throw new InvalidSOAPException(new ArgumentException("Invalid file name: " + fileName));
                                }

                                // Only the first backslash-separated segment is created as a
                                // directory, so "img\\a.png" creates img under the config
                                // directory; names that use forward slashes skip this step.
                                if (fileName.Contains("\\"))
                                {
                                    string subDirectory = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), StringHelper.Split(fileName, "\\", true)[0]);

                                    if (!MNPlatform.Inst.SystemFileHelper.IsDirecoryExists(subDirectory))
                                    {
                                        MNPlatform.Inst.SystemFileHelper.CreateDirectory(subDirectory);
                                    }
                                }

                                string pathName = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), fileName);

                                // The file is opened with MNFileAccess.WriteNew and closed before
                                // the next File element is read.
                                using (var output = MNPlatform.Inst.SystemFileHelper.OpenFile(pathName, MNFileAccess.WriteNew))
                                {
                                    if (isFileCompressed)
                                    {
                                        // Compressed content is first decoded in full into memory
                                        // and rewound, so decompression reads it from the start.
                                        using (MemoryStream tempData = new MemoryStream())
                                        {
                                            FunctionResultParser.ReadBlob(tempData, buffer, xmlReader);
                                            tempData.Seek(0, SeekOrigin.Begin);
                                            MNPlatform.Inst.CompressionHelper.Decompress(tempData, output, method);
                                        }
                                    }
                                    else
                                    {
                                        FunctionResultParser.ReadBlob(output, buffer, xmlReader);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rejects empty names, names starting with a slash or backslash, any colon and any ".."
        /// segment; "a/../b" fails while "a/b..c" passes.
        /// </summary>
        private static bool IsRelativeFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || fileName.StartsWith("\\") || fileName.StartsWith("/") || fileName.Contains(":"))
            {
                return false;
            }

            foreach (string part in fileName.Split('\\', '/'))
            {
                if (part == "..")
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A missing or empty method means GZip; otherwise the name is matched to a
        /// CompressionMethod member ignoring case, and an unknown name throws.
        /// </summary>
        private static CompressionMethod ParseCompressionMethod(string compressionMethod)
        {
            if (string.IsNullOrEmpty(compressionMethod))
            {
                return CompressionMethod.GZip;
            }

            return (CompressionMethod)Enum.Parse(typeof(CompressionMethod), compressionMethod, true);
        }
    }
}
