/*
 * Classifies an uploaded file by running an external scanner program on the file's path and
 * mapping the program's exit code to Clean or Infected. The request must carry a readable,
 * seekable FileStream, because the scanner is given the path rather than the content. Files over
 * the size limit, or with an excluded extension, are reported Clean without running the scanner.
 * Exit codes that match neither configured list raise FileNotScannedException with the program's
 * output.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.ScanService;
using MeldaRix.Libraries.ScanService.Models;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Utilities.ExternalApp;

namespace MeldaRix.StorageCenter.AntivirusService.Providers.Commandline;

public class CommandLineAntivirusProvider : FileClassificationProviderBase, IAntivirusProvider
{
    private readonly IExternalApp _externalApp;

    private readonly ILogger<CommandLineAntivirusProvider> _logger;

    private readonly AntivirusFileScanTaskOptions _options;
    private readonly CommandLineScannerSettings _cmdSettings;

    public AntivirusProviderType Type => AntivirusProviderType.CommandLine;

    public CommandLineAntivirusProvider(IExternalApp externalApp, ILogger<CommandLineAntivirusProvider> logger, IOptionsSnapshot<AntivirusFileScanTaskOptions> options)
    {
        FeatureType = FeatureType.FileClassification;

        _externalApp = externalApp;
        _logger = logger;
        _options = options.Value;
        _cmdSettings = _options.CommandLineScannerSettings;
    }

    public override FileClassification GetClassification(FileClassificationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        ArgumentNullException.ThrowIfNull(request.ContentStream, $"{nameof(request)}.{nameof(request.ContentStream)}");
        // FileToRun is checked on each call, so a scanner that is not configured fails on the
        // first request rather than at construction.
        ArgumentNullException.ThrowIfNull(_cmdSettings.FileToRun, $"{nameof(_cmdSettings)}.{nameof(_cmdSettings.FileToRun)}");

        var fileStream = request.ContentStream as FileStream;
        // The property pattern rejects a stream that is not a FileStream (the cast yields null),
        // as well as one that cannot be read or sought.
        if (fileStream is not { CanRead: true, CanSeek: true })
        {
            throw new ArgumentNullException("ContentStream", "Incoming stream is not readable seekable file stream");
        }

        _logger.LogDebug($"Processing file: {request.UploadLocation}");

        // The display name is the last URI segment unescaped, for example "a%20b.exe" gives "a
        // b.exe", and its extension ".exe" drives the exclusion check.
        var displayFileName = Uri.UnescapeDataString(request.UploadLocation.Segments.Last());
        var fileLength = request.ContentStream.Length;

        var fileExt = Path.GetExtension(displayFileName);

        // Oversized files return Clean and are never passed to the scanner.
        if (ScanUtils.IsLargeFile(fileLength, _options.MaxFileSize))
        {
            _logger.LogInformation($"File '{displayFileName}' size ({fileLength}) exceeds configured limit of {_options.MaxFileSize}");

            return new FileClassification
            {
                ClassificationLevel = FileClassificationLevel.Clean
            };
        }

        // The comparison ignores case, so ".EXE" matches an excluded ".exe". A file with no
        // extension goes on to the scan.
        if (fileExt.HasValue() && _options.GetExcludedExtensions().Any(x => x.Equals(fileExt, StringComparison.InvariantCultureIgnoreCase)))
        {
            _logger.LogInformation("File '" + displayFileName + "' extension is in ignore list.");

            return new FileClassification
            {
                ClassificationLevel = FileClassificationLevel.Clean
            };
        }

        _logger.LogDebug($"File: {request.UploadLocation} Size: {fileLength} Location: {(fileStream).Name}");
        
        var args = new List<string>();
        // Configured parameters are split into separate arguments and come first. The file path is
        // appended last as one argument.
        if (!string.IsNullOrEmpty(_cmdSettings.CommandLineParameters))
        {
            args.AddRange(CommandLineArgumentSplitter.Split(_cmdSettings.CommandLineParameters));
        }
        args.Add(fileStream.Name);

        var callResult = _externalApp.Run(_cmdSettings.FileToRun, args, _cmdSettings.Timeout);

        // Clean codes are checked before infected ones, so a code in both lists yields Clean. With
        // clean [0] and infected [1], exit 1 gives Infected and exit 2 throws.
        var returnStatus = callResult.ExitCode;

        // clean
        if (_cmdSettings.GetReturnCodesForCleanFile().Contains(returnStatus))
        {
            return new FileClassification()
            {
                ClassificationLevel = FileClassificationLevel.Clean
            };
        }

        // infected
        if (_cmdSettings.GetReturnCodesForInfectedFile().Contains(returnStatus))
        {
            return new FileClassification()
            {
                ClassificationLevel = FileClassificationLevel.Infected
            };
        }

        // For an unrecognised exit code, the message carries the code, stdout and stderr for
        // diagnosis.
        throw new FileNotScannedException(fileStream.Name, $"Invocation result: {callResult.ExitCode} StdOut: {callResult.Output} StdErr: {callResult.Error}");
    }

    public override string GetServiceDescriptor()
    {
        // Falls back to "CommandLine" when no program is configured.
        return _cmdSettings.FileToRun ?? "CommandLine";
    }
}
