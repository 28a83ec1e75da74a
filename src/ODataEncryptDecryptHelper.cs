using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// This class encodes before query based on the initial crytography vector key and seed.
    /// The clients must handle dencoding before including them in json, text or alternative
    /// webrequest using http prior to our strict CORS restrictions, the data is decoded before
    /// processing the query.
    /// </summary>
    public static class ODataEncryptDecryptHelper
    {
        /// <summary>
        /// Initial crytographic vector used as part of the algorithm
        /// </summary>
        private const string InitVector = "IV_PLACEHOLDER16";

        /// <summary>
        /// seed value for encoding and decoding text, from the setting SkipTokenSecurityKey
        /// </summary>
        private static readonly string SecurityKey = ConfigurationManager.AppSettings["SkipTokenSecurityKey"];

        /// <summary>
        /// This method encrypts an input text and returns an encrypted text
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public static string Encrypt(string plainText)
        {
            // convert strings into byte arrays
            byte[] initVectorBytes = Encoding.UTF8.GetBytes(InitVector);
            // The text is encoded as UTF-8 and Decrypt decodes it as UTF-8, so non-ASCII text
            // survives the round trip.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // Generate SecurityKey bytes of the proper length to create AES-256.
            PasswordDeriveBytes password = new PasswordDeriveBytes(SecurityKey, null);
            // 32 bytes give a 256-bit key. Encrypt and Decrypt must derive it the same way from
            // the same setting, or decryption fails.
            byte[] keyBytes = password.GetBytes(32);

            // create Rijndael encryptor with specified key and Initialization vector
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            // With the default 128-bit block size, the IV must be exactly 16 bytes.
            ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

            // Define memory stream which will be used to hold encrypted data
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            // FlushFinalBlock writes the padding (PKCS7 by default), so the output is a whole
            // number of 16-byte blocks. For example, 20 plaintext bytes become 32 cipher bytes,
            // which become 44 Base64 characters.
            cryptoStream.FlushFinalBlock();

            //Get the encrypted bytes into a byte array
            byte[] cipherTextBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            return Convert.ToBase64String(cipherTextBytes);
        }

        /// <summary>
        /// Decrypts an input decrypted text and returns a plain text
        /// </summary>
        /// <param name="encryptedText"></param>
        /// <returns></returns>
        public static string Decrypt(string encryptedText)
        {
            // ASCII here and UTF-8 in Encrypt give the same bytes only while InitVector holds
            // ASCII characters.
            byte[] iv = Encoding.ASCII.GetBytes(InitVector);
            // Input that is not valid Base64 throws FormatException.
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);

            // Generate SecurityKey bytes of the proper length to create AES-256.
            PasswordDeriveBytes password = new PasswordDeriveBytes(SecurityKey, null);
            byte[] keyBytes = password.GetBytes(32);

            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, iv);

            // define memory stream which will be used to hold encrypted data
            MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

            // define buffer which will be used to hold decrypted data
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
            // A wrong key or altered ciphertext usually surfaces here as a CryptographicException
            // on the padding.
            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();

            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
        }
    }
}
