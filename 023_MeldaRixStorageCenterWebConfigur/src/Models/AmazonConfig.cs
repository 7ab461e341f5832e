/*
 * Holds the Amazon S3 access key, secret and bucket name. Request carries the test-connection flag
 * and its result, which AdminModel.CheckAmazonService reads and resets.
 */
using System.ComponentModel.DataAnnotations;

namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class AmazonConfig
    {
        [DataType(DataType.Text)]
        public string S3AccessKey { get; set; }

        /// <summary>
        /// DataType.Password marks the secret for masked input.
        /// </summary>
        [DataType(DataType.Password)]
        public string S3SecretAccessKey { get; set; }

        [DataType(DataType.Text)]
        public string BucketName { get; set; }

        public ServiceRequestBase Request { get; set; } = new ServiceRequestBase();
    }
}
