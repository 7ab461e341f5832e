/*
 * Describes how to recognise a file type from its bytes: a MIME type, a byte pattern expected at a
 * start offset, and optionally a second offset and pattern, which stay null when not given.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Models.Thumbnail;

public class ThumbnailIdentifier
{
    public string MimeType { get; set; }

    public int OffsetStart { get; }

    public byte[] MatchStart { get; }

    public int? OffsetEnd { get; }

    public byte[] MatchEnd { get; }

    public ThumbnailIdentifier(string mimeType, int offsetStart, byte[] matchStart, int? offsetEnd = null, byte[] matchEnd = null)
    {
        MimeType = mimeType;
        OffsetStart = offsetStart;
        MatchStart = matchStart;
        OffsetEnd = offsetEnd;
        MatchEnd = matchEnd;
    }
}
