/*
 * Checks a Request with a validation key and an encryption service, and returns its
 * CICORequestsPayload.
 */
using CICOHostLibrary.Model;
using MeldaRix.Libraries.Security.Cryptography;

namespace CICOHostLibrary.Common
{
    public interface IRequestValidator
    {
        CICORequestsPayload ValidateAndFetchPayload(Request request, string validationKey, IEncryptionService encryptionService);
    }
}
