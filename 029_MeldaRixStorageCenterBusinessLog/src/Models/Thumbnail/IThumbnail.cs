/*
 * Contract for turning a source file into thumbnail bytes within a given maximum width and height.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Models.Thumbnail;

public interface IThumbnail
{
    string SourceFile { get; }
    byte[] GenerateThumbnail(int maxWidth, int maxHeight);
}
