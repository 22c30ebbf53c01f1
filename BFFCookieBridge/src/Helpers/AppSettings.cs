namespace BFFCookieBridge.Helpers
{
    /// <summary>
    /// Bound from the AppSettings section
    /// </summary>
    public class AppSettings
    {
        public string MerchantCode { get; set; } = string.Empty;

        /// <summary>
        /// Months until a stored encryption key expires
        /// </summary>
        public int EncryptionKeyExpires { get; set; }
    }
}
