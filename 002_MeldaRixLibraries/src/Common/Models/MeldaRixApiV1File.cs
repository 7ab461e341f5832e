using System;

namespace MeldaRix.Libraries.Common.Models
{
    /// <summary>
    /// A file as the v1 API describes it.
    /// </summary>
    public class MeldaRixApiV1File
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string ParentId { get; set; }

        public string ZoneId { get; set; }

        public long Size { get; set; }

        public string MD5 { get; set; }

        public DateTime ExpirationDate { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// Reply of the v1 API to an upload request: where to send the parts and how to resume.
    /// </summary>
    public class MeldaRixApiV1UploadSpecification
    {
        public string Uploadurl { get; set; }

        public string Finishurl { get; set; }

        public bool CanResume { get; set; }

        public int ResumeIndex { get; set; }

        public long ResumeFileSize { get; set; }

        public string ResumeFileHash { get; set; }
    }
}
