/*
 * Holds a private key together with the time it stops being valid.
 */
namespace RSAKeyEncryptionManagement.Models
{
    public class KeyData
    {
        public string? PrivateKey { get; set; }

        public DateTime ExpiresAt { get; set; }
    }
}
