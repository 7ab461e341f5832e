/*
 * Decrypts protected strings and computes keyed hashes; ApiUtil signs request URIs with
 * GenerateHash.
 */
using System.Security.Cryptography;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Common
{
    public interface IEncryption
    {
        string Unprotect(string encryptedString);
        string GenerateHash(string data, string secret);
    }
}
