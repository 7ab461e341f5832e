using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.Security.ZoneAuthentication;
using MeldaRix.Security.ZoneAuthentication.QueryEncryption;
using MeldaRix.StorageCenter.BusinessLogic.Utils.Thumbnail;
using System.Collections;
using System.IO;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.ThumbnailService
{
    public class ThumbnailService : IThumbnailService
    {
        private readonly ILogger<ThumbnailService> _logger;
        private readonly ICompoundThumbnailUtils _compoundThumbnailUtils;

        public ThumbnailService()
            : this(new SzcLogger<ThumbnailService>(), new CompoundThumbnailUtils())
        {
        }

        public ThumbnailService(ILogger<ThumbnailService> logger, ICompoundThumbnailUtils compoundThumbnailUtils)
        {
            _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
            _compoundThumbnailUtils = compoundThumbnailUtils ?? throw new System.ArgumentNullException(nameof(compoundThumbnailUtils));
        }

        /// <summary>
        /// Writes the sentinel for worker nodes to tell them to leave this file alone for a little bit, to allow the sending node to move it into place
        /// </summary>
        /// <param name="localFile"></param>
        public void WriteSentinel(string localFile)
        {
            //write the file sentinel
            var sentinelStream = new FileStream(localFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            byte[] sentinel = { 0 };
            sentinelStream.Write(sentinel, 0, 1);
            sentinelStream.Close();
        }

        public void ReportThumbnailGenerationTime(bool success, string requestURI, System.DateTime thumbGenerationTime)
        {
            try
            {
                // The logged value is the Seconds component of the elapsed TimeSpan. Logging
                // failures are caught so reporting never throws to the caller.
                _logger.LogDebug(
                    $"ReportThumbnailGenerationTime for Url:{requestURI} " +
                    $"ProcessingTime:{System.DateTime.Now.Subtract(thumbGenerationTime).Seconds} sec " +
                    $"Status:{success}");
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, $"Exception in ReportThumbnailGenerationTime for Url:{requestURI}");
            }
        }

        /// <summary>
        /// Generates the thumbnail and writes the files to local disk.
        /// </summary>
        /// <param name="localFile"></param>
        /// <param name="localThumbFile"></param>
        /// <param name="extension"></param>
        public long GenerateThumbnail(string localFile, string localThumbFile, string extension)
        {
            // A new GUID per call gives each generation its own temp name under ThumbTempDir.
            string tempFilename = Configuration.ThumbTempDir + "temp-" + System.Guid.NewGuid().ToString("n");

            if (_compoundThumbnailUtils.GenerateThumbToDisk(localFile, tempFilename, localThumbFile, extension))
            {
                return ((long)ThumbnailStatus.Success);
            }
            else
            {
                return ((long)ThumbnailStatus.FailedToMakeThumb);
            }
        }

        /// <summary>
        /// Return whether thumbnails can be created from this type of file
        /// </summary>
        /// <remarks>
        /// This is a strict list of file types supported, otherwise we will default to displaying the .gif
        /// </remarks>
        /// <param name="extension"></param>
        /// <returns></returns>
        public bool IsThumbnailExtensionSupported(string extension)
        {
            // Matching ignores case and leading dots, so ".JPG" and "jpg" both match "jpg".
            string parsed = extension.ToLower().TrimStart('.');
            return System.Array.IndexOf(_compoundThumbnailUtils.SupportedThumbnailFormats, parsed) != -1;
        }

        /// <summary>
        /// Get the thumbnail decrypter for encrypted thumbnails
        /// </summary>
        /// <param name="zoneSecret"></param>
        /// <param name="zoneId"></param>
        /// <returns></returns>
        public IQueryDecrypter GetQueryDecryptor(string zoneSecret, string zoneId)
        {
            return new AesQueryDecrypter(new ZoneSecretFinder(new ZoneSecretRepository(zoneId, zoneSecret, null)));
        }

        /// <summary>
        /// Reads the specified file and returns in bytes
        /// </summary>
        /// <param name="localFilename"></param>
        /// <returns></returns>
        public byte[] GetFileBytes(string localFilename)
        {
            // FileShare.ReadWrite lets other writers keep the file open while it is read. The int
            // cast limits the size to what a single byte array can hold.
            var fs = new FileStream(localFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var data = new byte[(int)fs.Length];
            fs.Read(data, 0, data.Length);
            fs.Close();
            return data;
        }

        public byte[] GetLargeThumbnailIcon(string serverPath, string extension)
        {
            // Every dot is removed, not just the leading one. If no icon named after the extension
            // exists, misc_big.gif is used; if that is also missing, GetFileBytes throws.
            extension = extension.Replace(".", string.Empty);
            // Build the actual file path
            var serverThumbPath = serverPath + extension + "_big.gif";
            //look for the default if the extension thumb does not exist
            if (!File.Exists(serverThumbPath))
            {
                serverThumbPath = serverPath + "misc_big.gif";
            }
            return GetFileBytes(serverThumbPath);
        }

        #region Compound Thumbnail
        /// <summary>
        /// Generate ArrayList of MemoryThumbItem from byte[]
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ArrayList GetCompoundThumbnails(byte[] data)
        {
            return _compoundThumbnailUtils.GetCompoundThumbnails(data);
        }

        public bool IsCompoundThumbnailExists(string filename, ArrayList items)
        {
            return _compoundThumbnailUtils.IsCompoundThumbnailExists(filename, items);
        }

        /// <summary>
        /// Extract one compound thumbnail from the list of ArrayList of compound thumbnails
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        public byte[] GetCompoundThumbnail(string filename, ArrayList items)
        {
            return _compoundThumbnailUtils.GetCompoundThumbnail(filename, items);
        }
        #endregion
    }
}
