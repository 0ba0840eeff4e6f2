/*
 * Declares AES encryption and decryption from an input stream to an output stream; the ECB variant
 * takes no IV, since ECB mode uses none.
 */
using System.IO;

namespace AldeLin.Utils {
    public interface IEncryptionHelper {
        void EncryptAESWithECB(Stream inputStream, Stream outputStream, byte[] key);
        void EncryptAES(Stream inputStream, Stream outputStream, byte[] iv, byte[] key);
        void DecryptAES(Stream inputStream, Stream outputStream, byte[] iv, byte[] key);
    }
}
