/*
 * Holds an AES ciphertext and its key as base64 strings, with the IV packed in front of the
 * ciphertext, so the pair can be stored or sent as one string and split apart again before
 * decryption.
 */
namespace BFFCookieBridge.Encryptions.AESEncryption
{

    public class EncryptionResult
    {
        public string EncryptedData { get; set; } = string.Empty;

        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// For example, a 16-byte IV and 32 bytes of ciphertext combine into 48 bytes, which encode
        /// to 64 base64 characters.
        /// </summary>
        public static EncryptionResult CreateEncryptedData(byte[] data, byte[] iv, string key)
        {
            var combinedData = new byte[iv.Length + data.Length];
            Array.Copy(iv, 0, combinedData, 0, iv.Length);
            Array.Copy(data, 0, combinedData, iv.Length, data.Length);

            return new EncryptionResult()
            {
                EncryptedData = Convert.ToBase64String(combinedData),
                Key = key
            };
        }

        /// <summary>
        /// Always treats the first 16 bytes as the IV, whatever IV length was passed when the
        /// result was created.
        /// </summary>
        public (byte[] iv, byte[] encryptedData) GetIVAndEncryptedData()
        {
            var combinedData = Convert.FromBase64String(EncryptedData);
            var iv = new byte[16];
            var encryptedData = new byte[combinedData.Length - 16];

            Array.Copy(combinedData, 0, iv, 0, 16);
            Array.Copy(combinedData, 16, encryptedData, 0, encryptedData.Length);

            return (iv, encryptedData);
        }
    }
}
