/*
 * Declares one method that validates a request against a validation key and returns the resulting
 * CicoRequestsPayload.
 */
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Services;

public interface IRequestValidator
{
    CicoRequestsPayload ValidateAndFetchPayload(Request request, string validationKey);
}
