using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace DranoTec.Helper
{
    /// <summary>
    /// Encrypts and decrypts strings with a key derived from a passphrase. The IV and key size are
    /// fixed per instance, so text only decrypts with an instance built from the same IV, key size
    /// and passphrase.
    /// </summary>
    class EncryptDecryptHelper
    {
        // Initialization vector used for the CBC cipher.
        private string INITVECTOR;

        // This constant is used to determine the keysize of the encryption algorithm.
        private int KEYSIZE;

        // constructor to set IV and keysize
        public EncryptDecryptHelper(string initVector, int keySize)
        {
            // The IV string is turned into bytes on every call. For CBC its byte length must equal
            // the cipher block size, which is 16 bytes with the default Rijndael settings, or
            // creating the encryptor or decryptor throws.
            INITVECTOR = initVector;
            // Key size is in bits and is divided by 8 to get the key length, so 256 gives a
            // 32-byte key. Rijndael accepts 128, 192 or 256.
            KEYSIZE = keySize;
        }

        //Encrypt
        public string EncryptString(string plainText, string passPhrase)
        {
            // Convert strings defining encryption key characteristics into byte arrays.
            byte[] initVectorBytes = Encoding.UTF8.GetBytes(INITVECTOR);
            // A null plainText throws here. An empty string still produces one padded block: 16
            // bytes, which is 24 Base64 characters.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // First, we must create a password, from which the key will be derived.
            // This password will be generated from the specified passphrase.
            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);

            // Use the password to generate pseudo-random bytes for the encryption
            // key. Specify the size of the key in bytes (instead of bits).
            byte[] keyBytes = password.GetBytes(KEYSIZE / 8);

            // Create uninitialized Rijndael encryption object.

            RijndaelManaged symmetricKey = new RijndaelManaged();

            // It is reasonable to set encryption mode to Cipher Block Chaining
            // (CBC). Use default options for other symmetric key parameters.
            symmetricKey.Mode = CipherMode.CBC;

            // Generate encryptor from the existing key bytes and initialization 
            // vector. Key size will be defined based on the number of the key 
            // bytes.
            ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes,
                                                            initVectorBytes);

            // Define memory stream which will be used to hold encrypted data.
            MemoryStream memoryStream = new MemoryStream();

            // Define cryptographic stream (always use Write mode for encryption).
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                encryptor,
                CryptoStreamMode.Write);
            // Start encrypting.
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);

            // Finish encrypting.
            cryptoStream.FlushFinalBlock();

            // Convert our encrypted data from a memoryStream into a byte array.
            byte[] cipherTextBytes = memoryStream.ToArray();

            // Close both streams.
            memoryStream.Close();
            // ToArray has already copied the output and the final block was flushed above, so
            // closing the memory stream first loses nothing.
            cryptoStream.Close();

            // Convert encrypted data into a base64-encoded string.
            string cipherText = Convert.ToBase64String(cipherTextBytes);

            // Return encrypted string.
            return cipherText;
        }

        //Decrypt
        public string DecryptString(string cipherText, string passPhrase)
        {
            // Decryption must rebuild the same IV bytes and key as EncryptString. When the IV has
            // only ASCII characters, these bytes match the UTF-8 bytes used there.
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(INITVECTOR);
            // Throws FormatException when cipherText is not valid Base64. A wrong passphrase or IV
            // usually shows up as a padding error while reading below.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            // No salt is given, so the same passphrase always derives the same key bytes, which
            // lets this method reproduce the key EncryptString used.
            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);

            // Use the password to generate pseudo-random bytes for the encryption
            // key. Specify the size of the key in bytes (instead of bits).
            byte[] keyBytes = password.GetBytes(KEYSIZE / 8);

            // Create uninitialized Rijndael encryption object.
            RijndaelManaged symmetricKey = new RijndaelManaged();

            // It is reasonable to set encryption mode to Cipher Block Chaining
            // (CBC). Use default options for other symmetric key parameters.
            symmetricKey.Mode = CipherMode.CBC;

            // Generate decryptor from the existing key bytes and initialization 
            // vector. Key size will be defined based on the number of the key 
            // bytes.
            ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

            // Define memory stream which will be used to hold encrypted data.
            MemoryStream memoryStream = new MemoryStream(cipherTextBytes);

            // Define cryptographic stream (always use Read mode for decryption).
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

            // Since at this point we don't know what the size of decrypted data
            // will be, allocate the buffer long enough to hold ciphertext;
            // plaintext is never longer than ciphertext.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

            // Start decrypting.
            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

            // Close both streams.
            memoryStream.Close();
            // Only the first decryptedByteCount bytes hold plaintext. The buffer is sized to the
            // ciphertext, which is never shorter than the plaintext.
            cryptoStream.Close();

            // Convert decrypted data into a string. 
            string plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);

            // Return decrypted string.  
            return plainText;
        }
    }
}
