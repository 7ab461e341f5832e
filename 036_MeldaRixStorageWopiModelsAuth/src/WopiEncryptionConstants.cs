namespace MeldaRix.Storage.Wopi.Models.Auth
{
    /// <summary>
    /// Fixed lengths of the access-token layout: a random prefix, then the salt, then the
    /// ciphertext. Tokens already issued depend on these values.
    /// </summary>
    public static class WopiEncryptionConstants
    {
        public const int SaltCount = 8;

        public const int FirstRandomCharCount = 8;
    }
}
