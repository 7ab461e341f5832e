/*
 * Returned by GetS3BucketList: the base result fields plus the bucket names found.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class S3CredentialsValidationResult : BaseActionResult
    {
        public List<string> BucketNames { get; set; }
    }
}
