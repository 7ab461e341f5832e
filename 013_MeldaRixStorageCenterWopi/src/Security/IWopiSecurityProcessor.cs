/*
 * Internal enums that classify WOPI access tokens by kind and by the family they serve.
 */
namespace MeldaRix.StorageCenter.Wopi.Security
{
    internal enum WopiTokenKind
    {
        Unknown,
        File,
        Container,
        Ecosystem,
        Partial
    }

    internal enum WopiTokenFamily
    {
        Files,
        Containers,
        Ecosystem
    }
}
