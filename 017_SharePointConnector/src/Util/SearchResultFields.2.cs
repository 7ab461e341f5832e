/*
 * Names the nine fields of a search result, from rank through size.
 */
namespace SharePointConnector.Util
{
    public enum SearchResultFields
    {
        Rank,
        Title,
        SiteName,
        Path,
        IsDocument,
        WriteDate,
        Author,
        Filename,
        Size
    }
}
