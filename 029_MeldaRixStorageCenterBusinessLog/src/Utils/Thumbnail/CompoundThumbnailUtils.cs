using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.BusinessLogic.Models.Thumbnail;
using MeldaRix.StorageCenter.BusinessLogic.Operations;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;


namespace MeldaRix.StorageCenter.BusinessLogic.Utils.Thumbnail
{
    /// <summary>
    /// This class is used :
    /// - to convert images (files having a mime type of image) to compound thumbnail
    /// - to convert compound thumbnail to array of the contained images.
    /// </summary>
    public class CompoundThumbnailUtils : ICompoundThumbnailUtils
    {
        /// <summary>
        /// Header and footer are written as-is by ToCompoundByteArray. Bytes 4–7 of the header hold
        /// version 1 in little-endian order, which GetCompoundThumbnails requires.
        /// </summary>
        private readonly byte[] header;
        private readonly byte[] footer;
        private readonly ILogger<ICompoundThumbnailUtils> _logger;

        public string[] SupportedThumbnailFormats { get; }

        /// <summary>
        /// Identifiers to compare using <see cref="IsThumbnailIdentifierMatches">IsThumbnailIdentifierMatches</see>
        /// </summary>
        public ThumbnailIdentifier[] ThumbnailMIMETypes { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public CompoundThumbnailUtils()
            : this(new SzcLogger<ICompoundThumbnailUtils>())
        {
        }

        public CompoundThumbnailUtils(ILogger<ICompoundThumbnailUtils> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            header = new byte[] { 0x54, 0x48, 0x4D, 0x42, 0x01, 0x00, 0x00, 0x00 };
            // The footer has the same layout as an entry: a 2-byte name length of 8, the 8-byte
            // name "_footer_", a 4-byte content length of 4, then 4 content bytes. That is 18
            // bytes, and GetCompoundThumbnails stops when it reads it.
            footer = new byte[] { 0x08, 0x00, 0x5F, 0x66, 0x6f, 0x6f, 0x74, 0x65, 0x72, 0x5F, 0x04, 0x00, 0x00, 0x00, 0x42, 0x4d, 0x48, 0x54 };
            SupportedThumbnailFormats = new[] { "bmp", "gif", "jpg", "jpeg", "pdf", "png", "tif", "tiff" };
            // GetThumbnailMimeTypeFromDisc tries these in order and stops at the first match, so
            // the order matters. The short two-byte BMP signature is last.
            ThumbnailMIMETypes = new[] {
                new ThumbnailIdentifier("image/jpeg", 0, new byte[] { 0xFF, 0xD8, 0xFF }),
                new ThumbnailIdentifier("image/png", 0, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }),
                new ThumbnailIdentifier("image/gif", 0, new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 }),
                new ThumbnailIdentifier("image/gif", 0, new byte[] { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 }),
                new ThumbnailIdentifier("image/tiff", 0, new byte[] { 0x49, 0x49, 0x2A, 0x00 }),
                new ThumbnailIdentifier("image/tiff", 0, new byte[] { 0x4D, 0x4D, 0x00, 0x2A }),
                new ThumbnailIdentifier("image/bmp", 0, new byte[] { 0x42, 0x4D }),
                new ThumbnailIdentifier("application/pdf", 0, new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D }),
            };

            AsposeLicenseInitializer.InitAsposeLicense();
        }

        /// <summary>
        /// Generate ArrayList of MemoryThumbItem from byte[]
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ArrayList GetCompoundThumbnails(byte[] data)
        {
            // Only the first four header bytes are compared here; the version is checked
            // separately below.
            foreach (int headerIndex in Enumerable.Range(0, 4))
            {
                if (header[headerIndex] != data[headerIndex])
                {
                    throw new ArgumentException("Invalid .thumb header");
                }
            }

            var retItems = new ArrayList();

            // version
            int numVersion = BitConverter.ToInt32(data, 4);
            if (1 != numVersion)
            {
                throw new ArgumentException("Invalid .thumb header (wrong version)");
            }

            // number of items
            int numItems = BitConverter.ToInt32(data, 8);
            // The count is range-checked only. Parsing is driven by the remaining bytes and the
            // footer, not by numItems.
            if (numItems < 0 || numItems > 1000)
            {
                throw new ArgumentException("Invalid .thumb header (too many items)");
            }

            int index = 12;
            var remain = data.Length - 12;
            // A truncated entry ends parsing with no error. The items read so far are returned, so
            // a damaged file can yield a partial list.
            while (remain > 0)
            {
                // 2 bytes : length of filename (coded on 2 bytes)
                if (remain < 2)
                {
                    break;
                }
                var filenameLength = BitConverter.ToUInt16(data, index);
                index += 2;
                remain -= 2;

                // x bytes : file name (value of length of filename)
                if (remain < filenameLength)
                {
                    break;
                }
                var filename = Encoding.UTF8.GetString(data, index, filenameLength);
                index += filenameLength;
                remain -= filenameLength;

                // 4 bytes : length of file content (coded on 4 bytes)
                if (remain < 4)
                {
                    break;
                }

                int fileContentLength = BitConverter.ToInt32(data, index);
                index += 4;
                remain -= 4;

                // y bytes : file content (value of length of file content)
                if (remain < fileContentLength)
                {
                    break;
                }

                var bytes = new byte[fileContentLength];
                Array.Copy(data, index, bytes, 0, fileContentLength);
                index += fileContentLength;
                remain -= fileContentLength;

                // if footer, can leave now
                if (filename == "_footer_"
                    && fileContentLength == 4
                    && bytes[0] == 'B'
                    && bytes[1] == 'M'
                    && bytes[2] == 'H'
                    && bytes[3] == 'T')
                {
                    break;
                }

                retItems.Add(new ThumbItem(filename, bytes));
            }

            return retItems;
        }

        /// <summary>
        /// Names are compared case-insensitively. Stored names are lowercased by
        /// AddToCompoundThumbnail but may have any case when parsed.
        /// </summary>
        public bool IsCompoundThumbnailExists(string filename, ArrayList items)
        {
            filename = filename.ToLower();
            int existingIndex = -1;
            for (int i = 0; i < items.Count; i++)
            {
                if (((ThumbItem)items[i]).Filename.ToLower() == filename)
                {
                    existingIndex = i;
                }
            }
            return (existingIndex >= 0);
        }

        /// <summary>
        /// Extract one compound thumbnail from the list of ArrayList of compound thumbnails
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        public byte[] GetCompoundThumbnail(string filename, ArrayList items)
        {
            filename = filename.ToLower();
            int existingIndex = -1;
            // If names repeat, the last matching index is used. Returns null when there is no
            // match.
            for (int i = 0; i < items.Count; i++)
            {
                if (((ThumbItem)items[i]).Filename.ToLower() == filename)
                {
                    existingIndex = i;
                }
            }

            if (existingIndex == -1)
            {
                return null;
            }

            return ((ThumbItem)items[existingIndex]).Data;
        }

        /// <summary>
        /// Add a new compound to list of compounds
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="data"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        public ArrayList AddToCompoundThumbnail(string filename, byte[] data, ArrayList items = null)
        {
            // Replaces an existing entry of the same name (case-insensitive) instead of adding a
            // duplicate. The new entry goes at the end; ToCompoundByteArray sorts later. The list
            // passed in is changed and returned.
            items = items ?? new ArrayList();
            filename = filename.ToLower();
            int existingIndex = -1;
            for (int i = 0; i < items.Count; i++)
            {
                if (((ThumbItem)items[i]).Filename.ToLower() == filename)
                {
                    existingIndex = i;
                }
            }

            if (existingIndex != -1)
            {
                items.RemoveAt(existingIndex);
            }
            items.Add(new ThumbItem(filename, data));
            return items;
        }

        /// <summary>
        /// Generate thumbnail and write file to disk
        /// </summary>
        /// <param name="imageFilename"></param>
        /// <param name="tempFilename"></param>
        /// <param name="thumbFilename"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public bool GenerateThumbToDisk(string imageFilename, string tempFilename, string thumbFilename, string extension)
        {
            // Returns false without writing anything when generation fails, so an existing thumb
            // file stays as it was.
            byte[] data = GenerateThumbToBytes(imageFilename, tempFilename, extension);
            if (data == null)
            {
                return false;
            }
            WriteToDisk(thumbFilename, data);
            return true;
        }

        public void WriteToDisk(string filename, byte[] data)
        {
            // FileMode.Create truncates any existing file at this path.
            using (var fileStream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                fileStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Generate thumbnail generation
        /// </summary>
        /// <param name="imageFilename"></param>
        /// <param name="tempFilename"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public byte[] GenerateThumbToBytes(string imageFilename, string tempFilename, string extension)
        {
            //we only support thumbnail for image files
            if (!GetThumbnailMimeTypeFromDisc(imageFilename).StartsWith("image", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            byte[] b600 = null;

            //process GIF and TIFFs differently
            try
            {
                var img = GetCompoundThumbnailImage(imageFilename, extension);
                b600 = img.GenerateThumbnail(600, 600);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Thumbnail generation failed");
            }

            if (b600 == null)
            {
                return null;
            }

            //copy into array list and sort correctly
            var items = AddToCompoundThumbnail("600.jpg", b600);

            return ToCompoundByteArray(items);
        }

        public byte[] ToCompoundByteArray(ArrayList items)
        {
            //set the size of the array: first 12 byte will be in the header
            int byteLength = 30;

            // Sorting reorders the caller's list in place, using ThumbItem's own comparison. The
            // size total and the write pass then use the same order.
            items.Sort();

            //copy all data
            for (int i = 0; i < items.Count; i++)
            {
                byteLength += ((ThumbItem)items[i]).SerializedLength;
            }

            var array = new byte[byteLength];

            //copy headers
            Array.Copy(header, 0, array, 0, 8);

            //number of items
            Array.Copy(BitConverter.GetBytes(items.Count), 0, array, 8, 4);

            //now add the rest in
            int index = 12;
            for (int i = 0; i < items.Count; i++)
            {
                index += SerializeThumbnailTo(array, index, (ThumbItem)items[i]);
            }

            //footer
            Array.Copy(footer, 0, array, index, 18);

            return array;
        }

        public string GetThumbnailMimeTypeFromDisc(string filename)
        {
            byte[] firstBytes;
            byte[] lastBytes;
            using (var input = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Files shorter than 256 bytes are read whole, both as the start and as the end,
                // so both buffers can be short. The identifiers check lengths before indexing.
                var firstLength = 256;
                if (input.Length < firstLength)
                {
                    firstLength = (int)input.Length;
                }
                firstBytes = new byte[firstLength];//256
                input.Read(firstBytes, 0, firstLength);

                var lastLength = 256;
                if (input.Length < lastLength)
                {
                    lastLength = (int)input.Length;
                }
                input.Seek(input.Length - lastLength, SeekOrigin.Begin);
                lastBytes = new byte[lastLength];//256
                input.Read(lastBytes, 0, lastLength);
            }
            foreach (var thumbnailMIMEType in ThumbnailMIMETypes)
            {
                if (IsThumbnailIdentifierMatches(thumbnailMIMEType, firstBytes, lastBytes))
                {
                    return thumbnailMIMEType.MimeType;
                }
            }
            return "application/octet-stream";
        }

        /// <summary>
        /// Should we use DynamicImageThumbnail or StaticImageThumbnail?
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public IThumbnail GetCompoundThumbnailImage(string sourceFile, string extension)
        {
            var extUpper = extension.ToUpper();
            if (extUpper == ".TIFF" || extUpper == ".TIF" || extUpper == ".GIF")
            {
                return new DynamicImageThumbnail(sourceFile);
            }
            else
            {
                return new StaticImageThumbnail(sourceFile);
            }
        }

        /// <summary>
        /// Copy one thumbnail into the big array
        /// </summary>
        /// <param name="destArray"></param>
        /// <param name="index"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public int SerializeThumbnailTo(byte[] destArray, int index, ThumbItem item)
        {
            byte[] theFileName = Encoding.UTF8.GetBytes(item.Filename);
            int data_len = item.Data.Length;
            // The name length is written in 2 bytes, matching the ushort the parser reads.
            var fileName_len = (ushort)theFileName.Length;
            //2 bytes for filename length
            Array.Copy(BitConverter.GetBytes(fileName_len), 0, destArray, index, 2);
            //filename
            Array.Copy(theFileName, 0, destArray, index + 2, fileName_len);
            //file data len
            Array.Copy(BitConverter.GetBytes(data_len), 0, destArray, index + fileName_len + 2, 4);
            //file data
            Array.Copy(item.Data, 0, destArray, index + fileName_len + 6, data_len);

            // The returned size is 2 + name bytes + 4 + data bytes. It must equal
            // ThumbItem.SerializedLength, or ToCompoundByteArray's buffer will be sized wrong.
            return fileName_len + 6 + data_len;
        }

        /// <summary>
        /// Compares the start and end of a file to a <see cref="ThumbnailIdentifier"/>
        /// </summary>
        /// <param name="identifierToCompare"></param>
        /// <param name="startOfFile">The start of a file to compare to. Must be at least as many bytes as defined in the <see cref="ThumbnailIdentifier.MatchStart">MatchStart</see></param>
        /// <param name="endOfFile">The end of a file to compare to. May be null, in which case it won't be compared.
        /// Must be at least as many bytes as defined in the <see cref="ThumbnailIdentifier.MatchEnd">MatchEnd</see></param>
        /// <returns></returns>
        public bool IsThumbnailIdentifierMatches(ThumbnailIdentifier identifierToCompare, byte[] startOfFile, byte[] endOfFile)
        {
            int byteArrayToCompareLength = identifierToCompare.MatchStart.Length;
            // A start signature that does not fit inside startOfFile, or has a negative offset,
            // counts as no match rather than an error.
            if (identifierToCompare.OffsetStart >= 0 && startOfFile.Length >= identifierToCompare.OffsetStart + byteArrayToCompareLength)
            {
                for (int i = identifierToCompare.OffsetStart; i < identifierToCompare.OffsetStart + byteArrayToCompareLength; i++)
                {
                    if (startOfFile[i] != identifierToCompare.MatchStart[i - identifierToCompare.OffsetStart])
                    {
                        return false;
                    }
                }

                // The end check runs only when both OffsetEnd and MatchEnd are set. Example: with
                // 256 end bytes, a 4-byte MatchEnd and offset 0, the compare begins at 256 − 4 − 0
                // = 252.
                if (identifierToCompare.OffsetEnd != null && identifierToCompare.MatchEnd != null)
                {
                    if (identifierToCompare.OffsetEnd < 0 || endOfFile.Length < identifierToCompare.MatchEnd.Length + identifierToCompare.OffsetEnd)
                    {
                        return false;
                    }

                    var byteArrayToCompareEndLength = identifierToCompare.MatchEnd.Length;
                    int endStart = endOfFile.Length - byteArrayToCompareEndLength - (int)identifierToCompare.OffsetEnd;
                    for (int i = 0; i < byteArrayToCompareEndLength; i++)
                    {
                        if (identifierToCompare.MatchEnd[i] != endOfFile[endStart + i])
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }
    }
}
