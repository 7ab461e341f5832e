/*
 * Flat record of one queue item: file, account and zone ids, direction, paths and names, sizes and
 * retry count. Every field is a string, sizes and counts included, so numbers must be parsed
 * before any arithmetic.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Models.QueueModels;

public class SFQItemBlobData
{
    public string FileId { get; set; }
    public string AccountId { get; set; }
    public string ZoneId { get; set; }
    public string OpId { get; set; }
    public string PId { get; set; }
    public string Subdomain { get; set; }
    public string Bp { get; set; }
    public string Direction { get; set; }
    public string FilePath { get; set; }
    public string FileName { get; set; }
    public string DestinationFileName { get; set; }
    public string FileSize { get; set; }
    public string OpSize { get; set; }
    public string UploadedSize { get; set; }
    public string RetryCount { get; set; }
    public string P { get; set; }
}
