/*
 * Settings for one upload: its ids, file name, output format and option flags.
 */
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders
{
    public class UploadParams
    {
        public string UploadId { get; set; }
        public string ParentId { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// UnZip is static and always false, so an individual upload cannot request unzipping.
        /// </summary>
        [Obsolete("Unzip on upload is deprecated")]
        public static bool UnZip => false;
        public bool ZeroByte { get; set; }
        public bool Raw { get; set; }
        public bool Overwrite { get; set; }
        public string OutputFormat { get; set; }
    }
}
