namespace MeldaRix.StorageCenter.NetworkShareConnector.Models
{
    /// <summary>
    /// query parameter class for the stream file upload
    /// </summary>
    public class StreamedFileUploadRequest
    {
        /// <summary>
        /// Property names are lowercase to match the query keys.
        /// </summary>
        public string uploadid { get; set; } = string.Empty;
        public string parentid { get; set; } = string.Empty;
        public string hash { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Java" when the request does not name a tool.
        /// </summary>
        public string tool { get; set; } = "Java";
        /// <summary>
        /// finish, filesize, overwrite and fmt stay null when absent, unlike the fields above,
        /// which default to empty.
        /// </summary>
        public string finish { get; set; }
        // mandatory to create the item
        public string filehash { get; set; } = string.Empty;
        public string filesize { get; set; }
        public string overwrite { get; set; }
        public string fmt { get; set; }
    }
}
