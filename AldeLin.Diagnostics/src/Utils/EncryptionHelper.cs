/*
 * Encrypts and decrypts streams with AES. EncryptAES and DecryptAES get their transform from
 * GetTransformer, which uses the caller's key and IV with the default CBC mode and PKCS7 padding,
 * so data must be decrypted with the same key and IV it was encrypted with. EncryptAESWithECB sets
 * up its own ECB transform. EncryptAES collects all ciphertext in memory and writes it to the
 * output once.
 */
using System.IO;
using System.Security.Cryptography;

namespace AldeLin.Utils
{
    public class EncryptionHelper : IEncryptionHelper
    {
        public void EncryptAESWithECB(Stream inputStream, Stream outputStream, byte[] key)
        {
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.Mode = CipherMode.ECB;
            rijndael.Key = key;
            // ECB does not use an IV, so the generated IV passed here has no effect on the output.
            ICryptoTransform encryptor = rijndael.CreateEncryptor(rijndael.Key, rijndael.IV);

            // Disposing the CryptoStream writes the final padded block and also closes
            // outputStream.
            using (CryptoStream cryptoStream = new CryptoStream(outputStream, encryptor, CryptoStreamMode.Write))
            {
                // Reads need not line up with the 16-byte block, because the CryptoStream holds
                // partial blocks; a 300-byte input is written as 128, 128 and 44 bytes and, with
                // padding, becomes 304 bytes.
                byte[] buffer = new byte[128];
                int read;
                while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cryptoStream.Write(buffer, 0, read);
                    cryptoStream.Flush();
                }
            }
        }

        public void EncryptAES(Stream inputStream, Stream outputStream, byte[] iv, byte[] key)
        {
            ICryptoTransform transformer = GetTransformer(iv, key, true);


            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transformer, CryptoStreamMode.Write))
                {
                    byte[] buffer = new byte[128];
                    int read;
                    while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cryptoStream.Write(buffer, 0, read);
                        cryptoStream.Flush();
                    }
                    // Writes the padded last block so memoryStream holds the whole ciphertext when
                    // it is read below.
                    cryptoStream.FlushFinalBlock();
                }

                // CryptoStreamMode.Write CryptoStream causes the encrypted bytes to be written
                // in 32kb chunks, which could force Salesforce API to end with error:
                // INSUFFICIENT_ACCESS.
                // https://developer.salesforce.com/forums/?id=906F00000008qyhIAA

                byte[] bytes = memoryStream.ToArray();
                outputStream.Write(bytes, 0, bytes.Length);
            }
        }

        public void DecryptAES(Stream inputStream, Stream outputStream, byte[] iv, byte[] key)
        {
            ICryptoTransform transformer = GetTransformer(iv, key, false);

            // Disposing this read-mode CryptoStream also closes inputStream.
            using (CryptoStream cryptoStream = new CryptoStream(inputStream, transformer, CryptoStreamMode.Read))
            {
                byte[] buffer = new byte[128];
                int read;
                while ((read = cryptoStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outputStream.Write(buffer, 0, read);
                    outputStream.Flush();
                }
            }
        }

        private static ICryptoTransform GetTransformer(byte[] iv, byte[] key, bool encryptor)
        {         
            RijndaelManaged rijndael = new RijndaelManaged();
            // The key passed below decides the key size actually used; it must be 16, 24 or 32
            // bytes, and iv must be 16 bytes to match the 128-bit block.
            rijndael.KeySize = 256;
            rijndael.BlockSize = 128;

            if (encryptor)
            {
                return rijndael.CreateEncryptor(key, iv);
            }
            else
            {
                return rijndael.CreateDecryptor(key, iv);
            }
        }

    }
}
