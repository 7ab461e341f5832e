/*
 * Carries encrypted bytes with their authentication tag and initialization vector, all three
 * required.
 */
namespace MeldaRix.StorageCenter.CheckInCheckOutService.Models;

public class Request
{
    public required byte[] EncryptedData{ get; set; }
    public required byte[] AuthTag { get; set; }
    public required byte[] InitVector { get; set; }
}
