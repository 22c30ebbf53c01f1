/*
 * Recovers plain text from an encryption result, or from separate cipher text and key.
 */
namespace BFFCookieBridge.Encryptions.AESEncryption
{
    public interface IDecryptor
    {
        string Decrypt(EncryptionResult encryptionResult);
        string Decrypt(string encryptedAesData, string aesKey);
    }
}
