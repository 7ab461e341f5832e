/*
 * Holds an S3 access key, secret key and chosen bucket name as plain strings.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class S3Info
    {
        public string AccessKey { get; set; }

        public string SecretKey { get; set; }

        public string BucketName { get; set; }
    }
}
