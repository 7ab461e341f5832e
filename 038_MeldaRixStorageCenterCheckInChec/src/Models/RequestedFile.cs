/*
 * Holds a requested file path and its owner, with the owner defaulting to the current Windows
 * account; Validate rejects a blank path or owner and trims both.
 */
using System.Security.Principal;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Models;

public class RequestedFile
{
    public string FilePath { get; set; }
    public string Owner { get; set; }
    public string SFUserId { get; set; }

    public DateTimeOffset LockExpiryTime { get; set; }
    public string OldFilePath { get; set; }

    public RequestedFile(string owner = null)
    {
        Owner = owner ?? WindowsIdentity.GetCurrent().Name;
    }

    public bool Validate()
    {
        if (string.IsNullOrWhiteSpace(FilePath) || string.IsNullOrWhiteSpace(Owner))
        {
            return false;
        }

        // Trimming runs only after both checks pass, so a failed call leaves both values
        // unchanged.
        FilePath = FilePath.Trim();
        Owner = Owner.Trim();
        return true;
    }
}
