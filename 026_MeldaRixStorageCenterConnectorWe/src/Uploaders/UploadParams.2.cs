/*
 * A plain settable bag of upload settings. UnZip is static, obsolete and always false, so callers
 * can still reference it but never turn it on.
 */
using System;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders
{
    public class UploadParams
    {
        public String UploadId { get; set; }
        public String ParentId { get; set; }
        public String FileName { get; set; }

        [Obsolete("Unzip on upload is deprecated")]
        // ReSharper disable once UnusedMember.Global
        public static Boolean UnZip => false;
        public Boolean ZeroByte { get; set; }
        public Boolean Raw { get; set; }
        public Boolean Overwrite { get; set; }
        public String OutputFormat { get; set; }
    }
}
