/*
 * Classifies uploaded file content as Allow or Deny by scanning it on an ICAP server.
 * GetClassification first checks the request and its stream. Files over the size limit, or with an
 * excluded extension, are allowed without a scan. Other files get a detected MIME type and go to a
 * new IcapClient, whose boolean result becomes Allow or Deny. GetServiceDescriptor and IsAvailable
 * use the same client factory to ask for the server version. Every call builds its own client from
 * options and disposes it.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.ScanService;
using MeldaRix.Libraries.ScanService.ICAP;
using MeldaRix.Libraries.ScanService.Models;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using System.IO;
using FileClassification = MeldaRix.Libraries.ScanService.Models.FileClassification;
using FileClassificationLevel = MeldaRix.Libraries.ScanService.Models.FileClassificationLevel;
using FileClassificationRequest = MeldaRix.Libraries.ScanService.Models.FileClassificationRequest;

namespace MeldaRix.StorageCenter.DataLossPreventionService;

public class IcapDlpProvider : FileClassificationProviderBase
{
    private readonly ILogger<IcapDlpProvider> _logger;
    private readonly DlpFileScanTaskOptions _options;

    public IcapDlpProvider(ILogger<IcapDlpProvider> logger, IOptionsSnapshot<DlpFileScanTaskOptions> options)
    {
        _logger = logger;
        _options = options.Value;
    }

    public override FileClassification GetClassification(FileClassificationRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (request.ContentStream == null)
        {
            throw new ArgumentNullException("request.ContentStream");
        }

        // Length is read below, and reading Length requires a seekable stream.
        if (!request.ContentStream.CanRead || !request.ContentStream.CanSeek)
        {
            throw new ArgumentException("Bad content stream.");
        }

        // Allow is the default, so every early return lets the file through unscanned.
        var classification = new FileClassification { ClassificationLevel = FileClassificationLevel.Allow };

        var contentLength = request.ContentStream.Length;

        // The name is the last URI segment, unescaped: ".../My%20Report.pdf" gives "My
        // Report.pdf", and then the extension ".pdf".
        var filename = Uri.UnescapeDataString(request.UploadLocation.Segments.Last());
        var fileExt = System.IO.Path.GetExtension(filename);

        _logger.LogDebug($"File: {request.UploadLocation} Size: {contentLength}");

        if (ScanUtils.IsLargeFile(contentLength, _options.MaxFileSize))
        {
            _logger.LogInformation($"File '{filename}' size ({contentLength}) exceeds configured limit of {_options.MaxFileSize}");
            return classification;
        }

        // The match ignores case, so ".PDF" matches a configured ".pdf". A file with no extension
        // skips this check.
        if (fileExt.HasValue() && _options.GetExcludedExtensions().Any(x => x.Equals(fileExt, StringComparison.InvariantCultureIgnoreCase)))
        {
            _logger.LogInformation($"File '{filename}' extension is in ignore list.");
            return classification;
        }

        var mimeType = ScanUtils.GetMimeFromFile(request.ContentStream, filename);

        using (var iCapClient = GetIcapClient())
        {
            // The configured ClientIp is used only when the request has no user IP and a ClientIp
            // is set. Otherwise the request's own value is sent.
            var userIp = request.UserIpAddress.HasNoValue() && _options.IcapClientSettings.ClientIp.HasValue() ? 
                _options.IcapClientSettings.ClientIp:request.UserIpAddress;
            // A true scan result means Allow and false means Deny. Exceptions from the scan are
            // not caught here.
            classification.ClassificationLevel = iCapClient.ScanStream(request.ContentStream,
                request.UploadLocation,
                mimeType,
                request.UserIdentity,
                userIp)
                    ? FileClassificationLevel.Allow
                    : FileClassificationLevel.Deny;

            return classification;
        }
    }

    public override string GetServiceDescriptor()
    {
        using (var iCapClient = GetIcapClient())
        {
            return iCapClient.GetIcapProviderVersion();
        }
    }

    public override bool IsAvailable()
    {
        var isConnected = false;
        try
        {
            // Any exception, whether from building the client or from the version query, is logged
            // and counts as unavailable.
            isConnected = !string.IsNullOrEmpty(GetServiceDescriptor());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not get availability from Icap server");
        }

        // The base check runs only when the ICAP server returned a non-empty descriptor.
        return isConnected && base.IsAvailable();
    }

    private IcapClient GetIcapClient()
    {
        // When IcapReqModUrl is unset, the Uri constructor gets an empty string and throws.
        // IsAvailable catches that and reports the server as unavailable.
        return new IcapClient(
            new Uri(_options.IcapReqModUrl ?? string.Empty),
            _options.IcapClientSettings.IcapResponseTimeout,
            _options.IcapClientSettings.OptionsTTL,
            _options.IcapClientSettings.SendIetfCompatibleUserIdentity,
            _logger,
            _options.IcapClientSettings.ReqModHttpVerb);
    }
}
