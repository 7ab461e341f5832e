/*
 * Declares a scanner: availability check, descriptor text, and classifying one request.
 */
namespace MeldaRix.Libraries.ScanService.Models
{
    public interface IFileClassificationProvider
    {
        FeatureType FeatureType { get; set; }

        bool IsAvailable();

        string GetServiceDescriptor();

        FileClassification GetClassification(FileClassificationRequest request);
    }
}
