using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.ManagementService.Tasks;

/// <summary>
///   Archives log files by date. It packs log files to logs/archive/logs-yyyy-MM-dd.zip files.
/// </summary>
public class LogsArchiverTask : IServiceTask
{
  private readonly ILogger<LogsArchiverTask> _logger;

  public LogsArchiverTask(ILogger<LogsArchiverTask> logger)
  {
    _logger = logger;
  }

  private static readonly Regex DateSelector = new Regex(@"\d{4}-\d{2}-\d{2}", RegexOptions.Compiled);
  
  public Task Execute(CancellationToken ct)
  {
    // let's group them by dates as sometimes there are more files than one for a day
    var byDate = Directory.EnumerateFiles(CommonAppFolders.LogsFolder, "*.log")
      .GroupBy(x => DateSelector.Match(x).Value);

    foreach (var grp in byDate)
    {
      // Today's logs, by local date, stay in place while they are still being written.
      if(grp.Key == DateTime.Now.ToString("yyyy-MM-dd"))
        continue; // skip current logs - let's them to be logged to
      
      // ensure there are some files
      if (!grp.Any())
        continue;
      
      _logger.LogDebug($"Found {grp.Count()} log files of date {grp.Key}");

      // let's check if can even take those files in exlusive
      bool anyTaken = false;
      // Opening with only FileShare.Delete fails while another process holds the file. One free
      // file is enough to archive the whole date group.
      foreach (var file in grp)
      {
        try
        {
          // if this is taken, this will throw exception.if other program (SF client, nlog) has it opened, it won't throw exception due to sharing.
          using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete)) 
          {
          }
          anyTaken = true;
          break;
        }
        catch
        {
          
        }
      }
      if (!anyTaken)
      {
        _logger.LogDebug("No new files to archive. Files most likely in use.");
        continue;
      }

      var dirPath     = Path.Combine(CommonAppFolders.LogsFolder, "archive", "logs-" + grp.Key);
      var archivePath = dirPath + ".zip";

      dirPath.EnsureEndsWithDirectorySeparator().EnsureDirectoryExists();

      // if archive with the same name already exists, extract it, delete, and pack again with filtered files
      if (File.Exists(archivePath))
      {
        _logger.LogDebug("Existing archive found, extracting " + archivePath + " to " + dirPath);
        // An earlier archive for the same date is unpacked first so its contents survive the
        // rebuild.
        ZipFile.ExtractToDirectory(archivePath, dirPath, Encoding.UTF8, overwriteFiles: true);
        _logger.LogDebug("Removing " + archivePath);
        // Deleted because CreateFromDirectory below throws if the target zip already exists.
        File.Delete(archivePath); // once all is moved, we can delete the archive
      }

      // move individual files, if there are files that were already processed and included in the archive.
      foreach (var logFile in grp)
      {
        _logger.LogDebug("Moving " + logFile + " to " + dirPath);
        try
        {
          // Overwrite lets a same-named log replace the copy taken from the old archive. A file
          // that fails to move stays in the logs folder for a later run.
          File.Move(logFile, Path.Combine(dirPath, Path.GetFileName(logFile)), overwrite: true);
        }
        catch (Exception ex)
        {
          _logger.LogError(ex, "File " + logFile + " cannot be moved.");
        }
      }

      // pack it all
      _logger.LogDebug("Packing " + dirPath + " to " + archivePath);
      // includeBaseDirectory is false, so entries sit at the zip root. An exception here leaves
      // Execute and skips the remaining dates.
      ZipFile.CreateFromDirectory(dirPath, archivePath, CompressionLevel.SmallestSize, false, Encoding.UTF8);
      _logger.LogDebug("Removing " + dirPath);
      // The extracted and moved files now exist only inside the zip.
      Directory.Delete(dirPath, true); // once all is packed, we can delete the archive content
    }
    
    return Task.CompletedTask;
  }
}
