/*
 * Creates an RSA key pair and encrypts text under a given public key.
 */
namespace BFFCookieBridge.Encryptions.RsaEncryption
{
    public interface IRsaEncryption
    {
        (string privateKey, string publicKey) GenerateKeys();
        string EncryptString(string plainText, string publicKey);
    }
}
