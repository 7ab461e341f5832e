/*
 * Contract for compound thumbnails, which are several named ThumbItem images packed into one byte
 * array and handled as an ArrayList that can be parsed, searched, extended and serialized back. It
 * also generates single thumbnails to disk or to bytes. It detects a MIME type from file bytes
 * using ThumbnailIdentifier patterns and picks an IThumbnail by extension.
 */
using MeldaRix.StorageCenter.BusinessLogic.Models.Thumbnail;
using System.Collections;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils.Thumbnail;

public interface ICompoundThumbnailUtils
{
    ThumbnailIdentifier[] ThumbnailMIMETypes { get; }
    string[] SupportedThumbnailFormats { get; }
    ArrayList GetCompoundThumbnails(byte[] data);
    byte[] GetCompoundThumbnail(string filename, ArrayList items);
    bool IsCompoundThumbnailExists(string filename, ArrayList items);
    ArrayList AddToCompoundThumbnail(string filename, byte[] data, ArrayList items = null);
    bool GenerateThumbToDisk(string imageFilename, string tempFilename, string thumbFilename, string extension);
    void WriteToDisk(string filename, byte[] data);
    byte[] GenerateThumbToBytes(string imageFilename, string tempFilename, string extension);
    byte[] ToCompoundByteArray(ArrayList items);
    string GetThumbnailMimeTypeFromDisc(string filename);
    IThumbnail GetCompoundThumbnailImage(string sourceFile, string extension);
    /// <summary>
    /// Writes one item into destArray starting at index; ThumbItem.SerializedLength gives the
    /// number of bytes that item takes.
    /// </summary>
    int SerializeThumbnailTo(byte[] destArray, int index, ThumbItem item);
    bool IsThumbnailIdentifierMatches(ThumbnailIdentifier identifierToCompare, byte[] startOfFile, byte[] endOfFile);
}
