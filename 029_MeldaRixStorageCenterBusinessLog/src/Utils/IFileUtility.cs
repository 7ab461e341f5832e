using System.IO;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils;

public interface IFileUtility
{
    /// <summary>
    /// Asynchronously reads data from the local file.
    /// </summary>
    Task<string> ReadFromFileAsync(string path, StreamReader reader);

    /// <summary>
    /// Asynchronously writes data in the local file.
    /// </summary>
    Task WriteToFileAsync(string data, string path, StreamWriter writer);
}
