using System.Net;
using MeldaRix.Storage.Wopi.Models.OfficeModels;

namespace MeldaRix.Storage.Wopi.Models.Http
{
    /// <summary>
    /// Outcome of a WOPI operation in the business logic: the status to answer with, plus the
    /// lock, version and body details the host puts into headers or the response body.
    /// </summary>
    public class WopiResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// The Office lock id currently on the file, sent back in X-WOPI-Lock.
        /// </summary>
        public string ExistingLockId { get; set; }

        /// <summary>
        /// "true" when the file is locked through another interface than WOPI.
        /// </summary>
        public string LockedByOtherInterface { get; set; }

        public string ExceptionMessage { get; set; }

        public string RequestedName { get; set; }

        public string SFLatestFileId { get; set; }

        public string SFLatestFileHash { get; set; }

        public ItemInfo FileDetails { get; set; }

        public ContainerDetails ContainerDetails { get; set; }

        public ShareInfo ShareDetails { get; set; }
    }
}
