using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.StorageCenter.BusinessLogic.Models.Download;
using MeldaRix.StorageCenter.BusinessLogic.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    public class ZipUtils
    {
        private static readonly ILogger<ZipUtils> _logger = new SzcLogger<ZipUtils>();

        /// <summary>
        /// Builds the list of cached files to stream for one zip entry. Unencrypted items map to
        /// their own path and size. Encrypted items are looked up in the storage cache, one entry
        /// per part for multi-part keys. Parts not found in the cache are skipped without error, so
        /// the result may be shorter than the part list or empty.
        /// </summary>
        public static IEnumerable<CachedFileDownload> GetCachedFiles(RealTimeZipItem item)
        {
            var cachedFilesList = new List<CachedFileDownload>();
            if (!item.IsEncrypted)
            {
                cachedFilesList.Add(new CachedFileDownload(item.FilePath, item.FileSize));
            }
            else
            {
                if (SplitFileName.IsMultiPartFilename(item.Key))
                {
                    // Cache lookups follow the order of this list, so the streamed parts keep that
                    // order.
                    var filePaths = SplitFileName.GetMultiPartFilePaths(item.Key);
                    foreach (var filePath in filePaths)
                    {
                        var cachedFile = PrivateCloudStorageProvider.GetCachedFile(item.Bucket, filePath, false);
                        if (cachedFile != null)
                        {
                            cachedFilesList.Add(new CachedFileDownload(cachedFile));
                        }
                    }
                }
                else
                {
                    var cachedFile = PrivateCloudStorageProvider.GetCachedFile(item.Bucket, item.Key, false);
                    if (cachedFile != null)
                    {
                        cachedFilesList.Add(new CachedFileDownload(cachedFile));
                    }
                }
            }
            return cachedFilesList;
        }

        /// <summary>
        /// True if any file name has a character at or above 128, meaning it is not plain ASCII.
        /// The entry name size estimate then has to count UTF-8 bytes instead of characters.
        /// </summary>
        public static bool DetermineUTF8(IEnumerable<RealTimeZipItem> files)
        {
            return (from item in files select item.FileName.ToCharArray() into fileNamesArray from chars in fileNamesArray where chars >= 128 select chars).Any();
        }

        /// <summary>
        /// Any one of these three conditions switches the archive to ZIP64. If the flag used here
        /// differs from the one used in CalculateFileSize, the size estimate will not match the
        /// streamed bytes.
        /// </summary>
        public static bool DetermineZip64(IEnumerable<RealTimeZipItem> items)
        {
            // If the number of entries in the ZIP64 archive exceeds 65,534.
            if (items.Count() > 65534)
            {
                return true;
            }
            // If a ZIP64 entry exceeds 4,294,967,295 bytes (uncompressed).
            if (items.FirstOrDefault(i => i.FileSize > uint.MaxValue) != null)
            {
                return true;
            }
            // If the size of the extracted archive of all files (total size) reaches 97.5% of 4 GiB.
            if ((double)items.Sum(i => i.FileSize) >= 4187593113.6)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calculates the zip file size.
        ///
        /// Check https://msdn.microsoft.com/en-us/library/dd859274.aspx for ZIP64 specification
        /// </summary>
        ///
        /// <remarks>
        /// All numbers are in little-endian byte order.
        /// </remarks>
        ///
        /// <returns>Number in bytes of estimated/calculated zip file size.</returns>
        public static long CalculateFileSize(IEnumerable<RealTimeZipItem> items, bool useZip64, bool useUTF8)
        {
            // local file headers
            long localheadersL = 0L; // zip both files and dirs
            long itemLengthsL = 0L; // zip files only
            long descriptorsL = 0L; // zip files only
            long centralDirectoryL = 0L; // zip both files and dirs

            // Each item's share is also stored on the item through SetExpandedZipItemSize, so this
            // loop mutates its input.
            foreach (var item in items)
            {
                long itemHeaderL = 0L;
                long itemLengthsL_item = 0L; // zip files only
                long descriptorsL_item = 0L; // zip files only
                long centralDirectoryL_item = 0L;

                // ------------ local file header
                // 4 bytes : signature
                // 26 bytes: header (abstract) fields
                // + n bytes: file name
                // and optionally
                // + 0 bytes: extra fields
                var headerfixedsizeL = 4 + 26; // constant of Abstract Header fields
                // In UTF-8 mode non-ASCII characters take more than one byte, so the name is
                // counted in bytes rather than characters.
                var nameLength = useUTF8 ? Encoding.UTF8.GetByteCount(item.FileName) : item.FileName.Length;
                localheadersL += headerfixedsizeL + nameLength;
                itemHeaderL = headerfixedsizeL + nameLength;

                // zip64
                if (useZip64)
                {
                    localheadersL += 20; // size of zip64 extra fields
                    itemHeaderL += 20;
                }

                // ------ item - This is Standard file part - n bytes - Raw data
                // ------ (descriptor) Only for files, not dirs
                if (!item.IsFolder)
                {
                    itemLengthsL += item.FileSize;
                    itemLengthsL_item = item.FileSize;

                    // Empty files and folders get no data descriptor. Example without ZIP64:
                    // "a.txt" of 100 bytes needs 30+5 for the local header, 100 for data, 16 for
                    // the descriptor and 46+5 for its central entry, 202 in all. Alone in an
                    // archive it totals 224 with the 22-byte end record.
                    if (item.FileSize > 0)
                    {
                        descriptorsL += useZip64 ? 24 : 16;
                        descriptorsL_item = useZip64 ? 24 : 16;
                    }
                }

                // ------------ Central directory
                // 4 bytes signature
                // 42 bytes header (abstract) fields
                // + n bytes file name
                // and optionally
                // + n bytes file comment
                // + n bytes extra data
                // STORE number of bytes in the central directory
                if (useZip64)
                {
                    centralDirectoryL += 46 + 32; // the constant part of the ZipCentralDirectoryFile
                    centralDirectoryL += nameLength;
                    centralDirectoryL_item = 46 + 32 + nameLength;
                }
                else
                {
                    centralDirectoryL += 46 + nameLength;
                    centralDirectoryL_item = 46 + nameLength;
                }

                // Create a value containing the total expanded size in bytes that this item would require
                item.SetExpandedZipItemSize(itemHeaderL + itemLengthsL_item + descriptorsL_item + centralDirectoryL_item);
                _logger.LogDebug(
                    $"ZipUtils.cs CalculateFileSize() : zip name='{item.FileName}', headerL={itemHeaderL}, itemL={itemLengthsL_item}, descriptorL={descriptorsL_item}, " +
                    $"header to descriptor length={itemHeaderL + itemLengthsL_item + descriptorsL_item}, directoryL={centralDirectoryL_item}, expanded size={item.GetExpandedZipItemSize()}");
            }

            // Each per-item sum matches one item's share of these totals. The ZIP64 records and
            // the end record are added once per archive.
            long estZipFileSize = localheadersL + itemLengthsL + descriptorsL + centralDirectoryL;

            if (useZip64)
            {
                // zip64 end of central directory record is 56 bytes.
                estZipFileSize += 56;
                // zip64 locator is 20 bytes.
                estZipFileSize += 20;
            }

            // The "end of central directory" record takes 22 bytes when no comment is provided.
            estZipFileSize += 22;
            return estZipFileSize;
        }
    }
}
