/*
 * Contract that takes a provider name and a path and returns an EncryptPathResult.
 */
using MeldaRix.StorageCenter.BusinessLogic.Models.ResponseModels;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.EncryptPathService;

public interface IEncryptPathService
{
    EncryptPathResult EncryptPath(string provider, string path);
}
