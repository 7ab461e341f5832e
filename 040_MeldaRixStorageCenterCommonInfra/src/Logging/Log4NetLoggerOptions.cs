/*
 * Holds the file output settings; the folder defaults to the shared logs folder, and a null file
 * name means no file appender.
 */
namespace MeldaRix.StorageCenter.Common.Infrastructure.Logging;

public class Log4NetLoggerOptions
{
    public string LogFilePath { get; set; } = CommonAppFolders.LogsFolder;
    public string? LogFileName { get; set; }
    public bool NoCache { get; set; }
}
