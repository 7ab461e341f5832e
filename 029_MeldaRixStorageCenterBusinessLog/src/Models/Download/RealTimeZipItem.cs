/*
 * Describes one file or folder entry of a zip built on the fly. The entry round-trips through a
 * pipe-delimited string using ToString and FromString. Its expanded size is stored apart from
 * FileSize and is read and written only through its setter and getter pair.
 */
using System;

namespace MeldaRix.StorageCenter.BusinessLogic.Models.Download;

/// <summary>
/// Represents a file in a zip file
/// </summary>
public class RealTimeZipItem
{
    private long _expandedZipItemSize;

    public string FileName { get; set; }
    public string FilePath { get; set; }
    public string FileId { get; set; }
    public bool IsEncrypted { get; set; }
    public bool IsFolder { get; set; }
    public long FileSize { get; set; }

    public string Key { get; set; }
    public string Bucket { get; set; }


    public RealTimeZipItem(string fileName, string filePath, bool isEncrypted = false)
    {
        FileName = fileName;
        FilePath = filePath;
        IsEncrypted = isEncrypted;
    }
    
    public void SetExpandedZipItemSize(long size)
    {
        _expandedZipItemSize = size;
    }

    public long GetExpandedZipItemSize()
    {
        return _expandedZipItemSize;
    }

    /// <summary>
    /// Parts must follow the ToString order: name, path, bucket, key, encrypted flag, size, folder
    /// flag, then an optional file id. Seven or eight parts are accepted; any other count throws
    /// ApplicationException.
    /// </summary>
    public static RealTimeZipItem FromString(string serialized)
    {
        string[] split = serialized.Split('|');
        if (!(split.Length == 7 || split.Length == 8))
        {
            throw new ApplicationException("invalid serialized string!");
        }
        return new RealTimeZipItem(split[0], split[1])
        {
            Bucket = split[2],
            Key = split[3],
            IsEncrypted = Convert.ToBoolean(split[4]),
            FileSize = Convert.ToInt64(split[5]),
            IsFolder = Convert.ToBoolean(split[6]),
            FileId = split.Length == 8 ? split[7] : null
        };
    }

    /// <summary>
    /// Declared with new, so this hides object.ToString only when the call goes through a
    /// RealTimeZipItem reference. A null FileId still leaves an empty eighth field, and FromString
    /// reads that field back as an empty string, not null.
    /// </summary>
    public new string ToString()
    {
        return $"{this.FileName}|{this.FilePath}|{this.Bucket}|{this.Key}|{this.IsEncrypted}|{this.FileSize}|{this.IsFolder}|{this.FileId}";
    }

}
