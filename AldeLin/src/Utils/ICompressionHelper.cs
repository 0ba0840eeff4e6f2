/*
 * Decompresses between streams using a CompressionMethod, and compresses a source folder into a
 * named archive.
 */
using System.IO;

namespace AldeLin.Utils
{
    public interface ICompressionHelper
    {
        void Decompress (Stream inputStream, Stream outputStream, CompressionMethod method);
        void Compress (string srcFolderPath, string dstFolderPath, string zipFileName);
    }
}
