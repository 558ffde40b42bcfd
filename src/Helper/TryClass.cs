/*
 * Encrypts and decrypts strings with AES, carrying ciphertext as Base-64. The key and IV come from
 * the pinKey and pinInitVector app settings and are read again on every call, so encrypt and
 * decrypt are inverses only while those settings stay unchanged.
 */
using log4net;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace DranoTec.Helper
{
    public class TryClass
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static string key => ConfigurationManager.AppSettings.Get("pinKey");
        private static string initVector => ConfigurationManager.AppSettings.Get("pinInitVector");

        private static System.Security.Cryptography.AesManaged CreateAes()
        {
            System.Security.Cryptography.AesManaged aes = new System.Security.Cryptography.AesManaged();
            // The settings' UTF-8 bytes are used directly, so the key must come to 16, 24 or 32
            // bytes and the IV to 16 bytes; other lengths make these setters throw. AesManaged
            // defaults to CBC mode with PKCS7 padding.
            aes.Key = System.Text.Encoding.UTF8.GetBytes(key);
            aes.IV = System.Text.Encoding.UTF8.GetBytes(initVector);
            return aes;
        }

        public string encrypt(string text)
        {
            using (System.Security.Cryptography.AesManaged aes = CreateAes())
            {
                var encryptor = aes.CreateEncryptor();
                using (MemoryStream to = new MemoryStream())
                {
                    using (CryptoStream writer = new CryptoStream(to, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter toEncrypt = new StreamWriter(writer))
                        {
                            toEncrypt.Write(text);
                        }
                        // This is read only after the StreamWriter's using block ends. Disposing
                        // the writer closes the CryptoStream, which writes the final padded block;
                        // ToArray still works on the closed MemoryStream.
                        return Convert.ToBase64String(to.ToArray());
                    }
                }
            }
        }

        public string decrypt(string text)
        {
            using (System.Security.Cryptography.AesManaged aes = CreateAes())
            {
                ICryptoTransform decryptor = aes.CreateDecryptor();
                using (MemoryStream from = new MemoryStream(Convert.FromBase64String(text)))
                {
                    using (CryptoStream reader = new CryptoStream(from, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader fromEncrypt = new StreamReader(reader))
                        {
                            // StreamReader decodes the plaintext as UTF-8, matching the
                            // StreamWriter default used by encrypt.
                            return fromEncrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
