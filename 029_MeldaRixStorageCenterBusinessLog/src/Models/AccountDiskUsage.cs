/*
 * Disk usage of one account in bytes; UsageGb divides by 2^30, so 2147483648 bytes reads as 2.0.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Models
{
    public class AccountDiskUsage
    {
        public string AccountId { get; set; }
        public long UsageBytes { get; set; }
        public double UsageGb => this.UsageBytes / 1.073741824E+09;
    }
}
