/*
 * Declares encrypting one QueueItem asynchronously and returning a bool for the outcome; useAES
 * defaults to true.
 */
using EncryptionService.Models;
using System.Threading.Tasks;

namespace EncryptionService.Services
{
    public interface IFileEncryptionService
    {
        Task<bool> EncryptItemAsync(QueueItem item, bool useAES = true);
    }
}
