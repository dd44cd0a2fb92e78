/*
 * Turns an encrypted license file back into text, using a key derived from the configured company,
 * product and version. validate checks the file and account, builds the key with _makeHash, and
 * has _getLicense read the file so that _Decrypt can undo the AES encryption. Every failure in
 * that chain reaches the caller as one InvalidDataException.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace cdrtool
{

    class LicenseFile
    {
        class LicenseInfo
        {
            public string Company { get; set; }
            public string Product { get; set; }
            public string Version { get; set; }
            public string Type { get; set; }

            public string ValidTo { get; set; }
            public bool Perpetual { get; set; }
        }

        public static string validate(string filename)
        {
            // An empty file counts as missing, and a company name shorter than six characters is
            // refused before any decryption is tried.
            if (!File.Exists(filename) || new System.IO.FileInfo(filename).Length == 0) throw new System.IO.FileNotFoundException("License file missing or corrupt.");
            if (cdrtool.company.Length < 6) throw new System.IO.InvalidDataException("User account missing or corrupt.");

            string result;
            try
            {
                // SHA-256 gives 32 bytes, and their Base64 form is 44 characters. The first 32
                // characters become 32 UTF-8 bytes, which is an AES-256 key. A version shorter
                // than three characters makes Substring throw, and that is caught below.
                result = _getLicense(filename, _makeHash(cdrtool.company + cdrtool.product + cdrtool.version.Substring(0, 3)).Substring(0, 32));
                Logger.Log(5, "License decrypted.");
            }
            catch (Exception)
            {
                // The original exception is dropped, so a bad key, bad Base64 or an IO error all
                // read the same to the caller.
                throw new InvalidDataException("Unable to decrypt license file, please contact Support.");
            }

            return result;
        }

        private static string _getLicense(string filename, string secretKey)
        {
            string encryptedText = File.ReadAllText(filename);
            //Decrypt
            string decryptedText = _Decrypt(encryptedText, secretKey);
            return decryptedText;
        }

        private static string _Decrypt(string encryptedText, string secretKey)
        {
            // The file holds Base64 of a 16-byte IV followed by the ciphertext. Aes.Create
            // defaults to CBC with PKCS7 padding. Data shorter than 16 bytes makes the cipher
            // array length negative, which throws.
            byte[] fullCipher = Convert.FromBase64String(encryptedText);

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(secretKey);

                // Get IV from the beginning of the cipher text
                byte[] iv = new byte[aesAlg.BlockSize / 8];
                byte[] cipher = new byte[fullCipher.Length - iv.Length];
                Array.Copy(fullCipher, 0, iv, 0, iv.Length);
                Array.Copy(fullCipher, iv.Length, cipher, 0, cipher.Length);
                aesAlg.IV = iv;
                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
                {
                    // With a wrong key, the padding check in TransformFinalBlock usually fails and
                    // throws CryptographicException.
                    byte[] decryptedBytes = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                    string decryptedText = Encoding.UTF8.GetString(decryptedBytes);
                    return decryptedText;
                }
            }
        }

        private static string _makeHash(string InputString)
        {
            // Perform the hash using SHA256
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes((InputString)));

                return Convert.ToBase64String(hashBytes);
            }
        }
    }
}
