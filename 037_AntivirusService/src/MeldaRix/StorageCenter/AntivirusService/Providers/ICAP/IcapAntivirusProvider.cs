/*
 * Classifies an uploaded file by sending its stream to an ICAP server in response-modification
 * mode and reporting Clean or Infected from the server's answer. Size and extension checks run
 * first and return Clean early. A new ICAP client is built for each classification and for each
 * descriptor or availability check, from the configured URL and client settings. The provider
 * counts as available only when the server returns a non-empty version string and the base class
 * also reports available.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.ScanService;
using MeldaRix.Libraries.ScanService.ICAP;
using MeldaRix.Libraries.ScanService.Models;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.AntivirusService.Providers.ICAP;

public class IcapAntivirusProvider : FileClassificationProviderBase, IAntivirusProvider
{
    private readonly ILogger<IcapAntivirusProvider> _logger;
    private readonly AntivirusFileScanTaskOptions _options;

    public AntivirusProviderType Type => AntivirusProviderType.Icap;

    public IcapAntivirusProvider(ILogger<IcapAntivirusProvider> logger, IOptionsSnapshot<AntivirusFileScanTaskOptions> options)
    {
        _logger = logger;
        _options = options.Value;
        FeatureType = FeatureType.FileClassification;
    }

    public override FileClassification GetClassification(FileClassificationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        ArgumentNullException.ThrowIfNull(request.ContentStream, $"{nameof(request)}.{nameof(request.ContentStream)}");
        ArgumentNullException.ThrowIfNull(_options.IcapRespModUrl, $"{nameof(_options)}.{nameof(_options.IcapRespModUrl)}");

        // Any readable, seekable stream is accepted here, because the content itself is sent
        // rather than a file path.
        if (!request.ContentStream.CanRead || !request.ContentStream.CanSeek)
        {
            throw new ArgumentException("Bad content stream.");
        }

        // The result starts as Clean so the early exits below can return it unchanged.
        var classification = new FileClassification
        {
            ClassificationLevel = FileClassificationLevel.Clean
        };

        // make sure the file is not too large
        var fileLength = request.ContentStream.Length;

        // get the Displayfilename
        var displayFileName = Uri.UnescapeDataString(request.UploadLocation.Segments.Last());
        var fileExt = Path.GetExtension(displayFileName);

        _logger.LogDebug($"File: {request.UploadLocation} Size: {fileLength}");

        // Files over MaxFileSize are returned as Clean without contacting the server.
        if (ScanUtils.IsLargeFile(fileLength, _options.MaxFileSize))
        {
            _logger.LogInformation($"File '{displayFileName}' size ({fileLength}) exceeds configured limit of {_options.MaxFileSize}");

            return classification;
        }

        // only for performance reasons - ICAP command will get the file extension independently
        if (fileExt.HasValue() && _options.GetExcludedExtensions().Any(x => x.Equals(fileExt, StringComparison.InvariantCultureIgnoreCase)))
        {
            _logger.LogInformation("File '" + displayFileName + "' extension is in ignore list.");

            return classification;
        }

        // The MIME type is worked out from the stream and the display name, and it is passed to
        // the scan along with the stream.
        var mime = ScanUtils.GetMimeFromFile(request.ContentStream, displayFileName);

        using var client = GetIcapClient();

        // The configured ClientIp replaces the request's user IP only when the request has none
        // and a ClientIp is set. Otherwise the request's value is sent as is, even when it is
        // empty.
        var userIp = request.UserIpAddress.HasNoValue() && _options.IcapClientSettings.ClientIp.HasValue()
            ? _options.IcapClientSettings.ClientIp
            : request.UserIpAddress;

        // ScanStream returning true maps to Clean and false maps to Infected. Exceptions from the
        // client reach the caller.
        classification.ClassificationLevel = client.ScanStream(request.ContentStream, request.UploadLocation, mime, request.UserIdentity, userIp)
            ? FileClassificationLevel.Clean
            : FileClassificationLevel.Infected;

        return classification;
    }

    public override string GetServiceDescriptor()
    {
        using var client = GetIcapClient();
        // The descriptor is the ICAP server's version, fetched through a fresh client, so each
        // call contacts the server.
        return client.GetIcapProviderVersion();
    }

    public override bool IsAvailable()
    {
        var connected = false;

        try
        {
            // Any exception while fetching the version is logged and counted as unavailable
            // instead of being thrown.
            connected = !string.IsNullOrEmpty(GetServiceDescriptor());
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Could not get availability from Icap server");
        }

        return connected && base.IsAvailable();
    }

    private IcapClient GetIcapClient()
    {
        // A null URL becomes an empty string, for which the Uri constructor throws. In IsAvailable
        // that exception is caught and logged.
        return new IcapClient(
            new Uri(_options.IcapRespModUrl ?? String.Empty),
            _options.IcapClientSettings.IcapResponseTimeout,
            _options.IcapClientSettings.OptionsTTL,
            _options.IcapClientSettings.SendIetfCompatibleUserIdentity,
            _logger,
            icapMode: IcapMode.responseModification
        );
    }
}
