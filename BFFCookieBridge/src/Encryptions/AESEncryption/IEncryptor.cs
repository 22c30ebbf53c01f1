/*
 * Encrypts a string into a result that carries the cipher text and its key.
 */
namespace BFFCookieBridge.Encryptions.AESEncryption
{
    public interface IEncryptor
    {
        EncryptionResult Encrypt(string plainText);
    }
}
