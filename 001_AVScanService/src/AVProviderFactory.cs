/*
 * Chooses and builds a file scanner for a provider type, and defines the three scanners it can
 * return. AVProviderFactory.Create maps an AVProviderType to a new provider. It passes on the
 * service Configuration to all of them, and the zone's ZoneAVConfiguration to the ICAP scanner
 * only. Each provider sets FeatureType to Antivirus in its constructor. Each GetClassification
 * first returns Clean when ScanUtils.IsLargeFile is true for the content length and
 * MaxFileSizeBytes. Past that check, the ICAP provider asks a fresh IcapClient, the command-line
 * provider runs an external program, and the mock searches the text of the stream.
 */
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.ScanService;
using MeldaRix.Libraries.ScanService.ICAP;
using MeldaRix.Libraries.ScanService.Models;
using MeldaRix.StorageCenter.Common.Utilities.ExternalApp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AVScanService
{
    /// <summary>
    /// The kinds of scanner the service can send files to.
    /// </summary>
    public enum AVProviderType
    {
        CommandLineAV,
        MockIcapAV,
        IcapAV
    }

    public interface IAVProviderFactory
    {
        /// <summary>
        /// The implementation below returns a newly built provider on every call and never reuses
        /// one.
        /// </summary>
        IFileClassificationProvider Create(AVProviderType providerType);
    }

    /// <summary>
    /// Builds the scanner for a provider type from the service's and the zone's settings.
    /// </summary>
    public class AVProviderFactory : IAVProviderFactory
    {
        private readonly Configuration _configuration;
        /// <summary>
        /// Only the ICAP provider receives these zone settings; it reads its RESPMOD address from
        /// them.
        /// </summary>
        private readonly ZoneAVConfiguration _zoneAVConfiguration;

        public AVProviderFactory(Configuration configuration, ZoneAVConfiguration zoneAVConfiguration)
        {
            _configuration = configuration;
            _zoneAVConfiguration = zoneAVConfiguration;
        }

        public IFileClassificationProvider Create(AVProviderType providerType)
        {
            switch (providerType)
            {
                case AVProviderType.CommandLineAV:
                    // Each command-line provider gets its own ExternalApp, through which it
                    // launches the scanner process.
                    return new CommandLineAVProvider(_configuration, new ExternalApp());
                case AVProviderType.MockIcapAV:
                    return new MockIcapAVProvider(_configuration);
                case AVProviderType.IcapAV:
                    return new IcapAVProvider(_configuration, _zoneAVConfiguration);
                default:
                    // A value outside the three named members, such as one cast from an integer,
                    // lands here and throws rather than returning null.
                    throw new ArgumentOutOfRangeException(nameof(providerType), providerType, "Unknown AV provider type");
            }
        }
    }

    /// <summary>
    /// Sends the file to the zone's ICAP server in RESPMOD mode; a file over the size limit is passed
    /// as clean without scanning.
    /// </summary>
    internal class IcapAVProvider : FileClassificationProviderBase
    {
        /// <summary>
        /// Passed to every IcapClient this provider creates as its options time to live of ten
        /// minutes.
        /// </summary>
        private static readonly TimeSpan OptionsTtl = TimeSpan.FromMinutes(10);
        private readonly Configuration _configuration;
        private readonly ZoneAVConfiguration _zoneAVConfiguration;

        public IcapAVProvider(Configuration configuration, ZoneAVConfiguration zoneAVConfiguration)
        {
            _configuration = configuration;
            _zoneAVConfiguration = zoneAVConfiguration;
            FeatureType = FeatureType.Antivirus;
        }

        public override FileClassification GetClassification(FileClassificationRequest request)
        {
            // Starts as Clean so the early size return below needs no other setup.
            var classification = new FileClassification { ClassificationLevel = FileClassificationLevel.Clean };
            if (ScanUtils.IsLargeFile(request.ContentStream.Length, _configuration.MaxFileSizeBytes))
            {
                return classification;
            }

            // The file name is the unescaped last segment of UploadLocation; e.g. a location
            // ending in "/report%20v2.pdf" gives "report v2.pdf". It is used only to help pick the
            // MIME type.
            var fileName = Uri.UnescapeDataString(request.UploadLocation.Segments.Last());
            var mime = ScanUtils.GetMimeFromFile(request.ContentStream, fileName);
            // A new client is created and disposed for every scan.
            using (var client = CreateClient())
            {
                // True from ScanStream maps to Clean and false to Infected; an exception from it
                // is not caught here and leaves GetClassification.
                classification.ClassificationLevel = client.ScanStream(request.ContentStream, request.UploadLocation, mime, request.UserIdentity, request.UserIpAddress)
                    ? FileClassificationLevel.Clean
                    : FileClassificationLevel.Infected;
            }
            return classification;
        }

        public override string GetServiceDescriptor()
        {
            using (var client = CreateClient())
            {
                return client.GetIcapProviderVersion();
            }
        }

        /// <summary>
        /// Every client targets the zone's RESPMOD URI with the service's response timeout; new Uri
        /// throws when IcapRespmodUri is null or not an absolute URI.
        /// </summary>
        private IcapClient CreateClient()
        {
            return new IcapClient(new Uri(_zoneAVConfiguration.IcapRespmodUri), _configuration.IcapResponseTimeout, OptionsTtl,
                logger: new SzcLogger<IcapAVProvider>(), icapMode: IcapMode.responseModification);
        }
    }

    /// <summary>
    /// Runs the configured command-line scanner on the file: exit code 0 is clean, 1 infected, any
    /// other code fails the scan so the item is retried.
    /// </summary>
    internal class CommandLineAVProvider : FileClassificationProviderBase
    {
        private readonly Configuration _configuration;
        private readonly IExternalApp _externalApp;

        public CommandLineAVProvider(Configuration configuration, IExternalApp externalApp)
        {
            _configuration = configuration;
            _externalApp = externalApp;
            FeatureType = FeatureType.Antivirus;
        }

        public override FileClassification GetClassification(FileClassificationRequest request)
        {
            // Only a FileStream works, because the scanner is given the path on disk (the stream's
            // Name) rather than the bytes; any other stream type throws ArgumentException.
            var fileStream = request.ContentStream as FileStream
                ?? throw new ArgumentException("The command-line scanner needs a file stream", nameof(request));
            if (ScanUtils.IsLargeFile(fileStream.Length, _configuration.MaxFileSizeBytes))
            {
                return new FileClassification { ClassificationLevel = FileClassificationLevel.Clean };
            }

            // CommandLineAvArguments, or nothing when it is null, is split by
            // CommandLineArgumentSplitter, and the file path is appended as the last argument.
            var args = new List<string>(CommandLineArgumentSplitter.Split(_configuration.CommandLineAvArguments ?? string.Empty));
            args.Add(fileStream.Name);
            var result = _externalApp.Run(_configuration.CommandLineAvPath, args);
            // For exit code 1 the scanner's standard output becomes the Description; for an
            // unexpected code, the exception message carries the code, the output and the error
            // text.
            switch (result.ExitCode)
            {
                case 0:
                    return new FileClassification { ClassificationLevel = FileClassificationLevel.Clean };
                case 1:
                    return new FileClassification { ClassificationLevel = FileClassificationLevel.Infected, Description = result.Output };
                default:
                    throw new InvalidOperationException(string.Format("Scanner exit code {0}: {1} {2}", result.ExitCode, result.Output, result.Error));
            }
        }

        public override string GetServiceDescriptor()
        {
            return _configuration.CommandLineAvPath;
        }
    }

    /// <summary>
    /// Stands in for an ICAP server without the network: a file holding the EICAR test signature is
    /// infected, any other file clean.
    /// </summary>
    internal class MockIcapAVProvider : FileClassificationProviderBase
    {
        /// <summary>
        /// Searched for as plain text anywhere in the decoded contents.
        /// </summary>
        private const string EicarSignature = "EICAR-STANDARD-ANTIVIRUS-TEST-FILE";
        private readonly Configuration _configuration;

        public MockIcapAVProvider(Configuration configuration)
        {
            _configuration = configuration;
            FeatureType = FeatureType.Antivirus;
        }

        public override FileClassification GetClassification(FileClassificationRequest request)
        {
            var classification = new FileClassification { ClassificationLevel = FileClassificationLevel.Clean };
            if (ScanUtils.IsLargeFile(request.ContentStream.Length, _configuration.MaxFileSizeBytes))
            {
                return classification;
            }

            // leaveOpen is true, so disposing the reader leaves ContentStream open for the caller.
            // Reading starts at the stream's current position and loads the whole remainder into
            // memory. ASCII decoding turns non-ASCII bytes into '?', which cannot affect a match
            // on the all-ASCII signature.
            using (var reader = new StreamReader(request.ContentStream, Encoding.ASCII, false, 4096, true))
            {
                if (reader.ReadToEnd().Contains(EicarSignature))
                {
                    classification.ClassificationLevel = FileClassificationLevel.Infected;
                }
            }
            return classification;
        }

        public override string GetServiceDescriptor()
        {
            return "MockIcap";
        }
    }
}
