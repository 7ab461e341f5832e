/*
 * Builds a JPEG thumbnail at quality 75 from an image file, resizing so the longer side fits its
 * limit while keeping the proportions.
 */
using Aspose.Imaging.ImageOptions;
using System.IO;
namespace MeldaRix.StorageCenter.BusinessLogic.Models.Thumbnail;

public class DynamicImageThumbnail : IThumbnail
{
    public string SourceFile { get; }

    public DynamicImageThumbnail(string sourceFile)
    {
        SourceFile = sourceFile;
    }

    public byte[] GenerateThumbnail(int maxWidth, int maxHeight)
    {
        using JpegOptions jpegOptions = new()
        {
            Quality = 75
        };
        // The image is loaded and resized in memory, and the output goes to a new stream rather
        // than back to the source file.
        using var image = Aspose.Imaging.Image.Load(SourceFile);

        // Only the longer side is fitted: a 400x200 image with maxWidth 100 becomes 100x50, and
        // maxHeight is not checked against the resulting height.
        if (image.Width > image.Height)
        {
            image.ResizeWidthProportionally(maxWidth, Aspose.Imaging.ResizeType.NearestNeighbourResample);
        }
        else if (image.Height > image.Width)
        {
            image.ResizeHeightProportionally(maxHeight, Aspose.Imaging.ResizeType.NearestNeighbourResample);
        }
        else
        {
            // A square image is stretched to maxWidth by maxHeight, which distorts it whenever the
            // two limits differ.
            image.Resize(maxWidth, maxHeight, Aspose.Imaging.ResizeType.NearestNeighbourResample);
        }

        using MemoryStream outputStream = new MemoryStream();
        image.Save(outputStream, jpegOptions);

        return outputStream.ToArray();
    }

}
