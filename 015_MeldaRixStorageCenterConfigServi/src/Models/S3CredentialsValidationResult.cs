/*
 * Result of an S3 credential check, carrying the bucket names listed.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class S3CredentialsValidationResult : BaseActionResult
    {
        public List<string> BucketNames { get; set; }
    }
}
