/*
 * Exception whose message combines the file name with the reason it went unscanned.
 */
namespace MeldaRix.StorageCenter.AntivirusService.Providers.Commandline;
public class FileNotScannedException : Exception
{
    public FileNotScannedException(string filename, string reason) : base("File Not Scanned: " + filename + " Reason: " + reason)
    {
    }
}
