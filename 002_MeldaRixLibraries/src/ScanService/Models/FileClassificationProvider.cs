/*
 * Defines what a classification back end works with. The base provider reports itself available
 * unless a subclass overrides that, and leaves the descriptor and the classification to
 * subclasses. The request carries the file stream, upload location, user identity and client IP,
 * and the result carries a level and a description.
 */
using System;
using System.IO;

using Microsoft.Extensions.Logging;

using MeldaRix.Libraries.Logging;

namespace MeldaRix.Libraries.ScanService.Models
{
    public abstract class FileClassificationProviderBase : IFileClassificationProvider
    {
        public FeatureType FeatureType { get; set; }

        public virtual bool IsAvailable()
        {
            return true;
        }

        public abstract string GetServiceDescriptor();

        public abstract FileClassification GetClassification(FileClassificationRequest request);
    }

    public class FileClassificationRequest
    {
        public Stream ContentStream { get; set; }

        public Uri UploadLocation { get; set; }

        public string UserIdentity { get; set; }

        public string UserIpAddress { get; set; }
    }

    public class FileClassification
    {
        public FileClassificationLevel ClassificationLevel { get; set; }

        public string Description { get; set; }
    }
}
