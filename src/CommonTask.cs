/*
 * Encrypts a string with AES, using the caller's key and IV, and returns the ciphertext bytes.
 */
using System.IO;
using System.Security.Cryptography;

namespace OneDriveClassifier
{
    public class CommonTask
    {
        /// <summary>
        /// AES-encrypts the text (UTF-8) with the given key and IV, CBC with PKCS7 padding.
        /// </summary>
        public byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                    // The array is read only after the writer and the CryptoStream are disposed.
                    // Disposing flushes the final padded block, which would be missing if the
                    // array were taken earlier.
                    return msEncrypt.ToArray();
                }
            }
        }
    }
}
