/*
 * Holds an S3 access key, a secret key and a bucket name.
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
