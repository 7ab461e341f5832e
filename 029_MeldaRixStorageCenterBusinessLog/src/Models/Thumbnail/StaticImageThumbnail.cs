namespace MeldaRix.StorageCenter.BusinessLogic.Models.Thumbnail;

public class StaticImageThumbnail : IThumbnail
{
    public string SourceFile { get; }

    public StaticImageThumbnail(string sourceFile)
    {
        SourceFile = sourceFile;
    }
    
    public byte[] GenerateThumbnail(int maxWidth, int maxHeight)
    {
        // Unlike the dynamic variant, this keeps the source format instead of converting to JPEG.
        using var image = Aspose.Imaging.Image.Load(SourceFile);
        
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
            image.Resize(maxWidth, maxHeight, Aspose.Imaging.ResizeType.NearestNeighbourResample);
        }

        // Saves to a stream of its own in the source format, so the source file stays as it was.
        using MemoryStream outputStream = new MemoryStream();
        image.Save(outputStream);

        // Returns the resized image in the source format.
        return outputStream.ToArray();
    }

}
