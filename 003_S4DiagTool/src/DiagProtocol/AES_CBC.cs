using System.Security.Cryptography;

namespace DiagProtocol
{
    /// <summary>
    /// AES-CBC with PKCS7 padding for the encrypted service requests: a request travels as
    /// IV followed by its ciphertext; the reply is decrypted with the request's IV.
    /// </summary>
    public static class AES_CBC
    {
        public static byte[] GenerateIV() => RandomNumberGenerator.GetBytes(16);

        public static byte[] EncryptByteArrayPrependIV(byte[] data, byte[] key, byte[] iv)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            byte[] cipher = aes.EncryptCbc(data, iv, PaddingMode.PKCS7);
            byte[] result = new byte[iv.Length + cipher.Length];
            iv.CopyTo(result, 0);
            cipher.CopyTo(result, iv.Length);
            return result;
        }

        public static byte[] DecryptByteArray(byte[] data, byte[] key, byte[] iv)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptCbc(data, iv, PaddingMode.PKCS7);
        }
    }
}
