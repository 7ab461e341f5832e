/*
 * Health result with upload and download counters for files, bytes and failures, free space, a CPU
 * value held as text, and nested disk health; numeric counters start at zero.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels
{
    public class HealthStats : Health
    {
        public long FreeSpace { get; set; } = 0;
        public string CPUVal { get; set; }
        public int UploadFiles { get; set; } = 0;
        public long UploadBytes { get; set; } = 0;
        public int UploadFails { get; set; } = 0;
        public int DownloadFiles { get; set; } = 0;
        public int DownloadFails { get; set; } = 0;
        public long DownloadBytes { get; set; } = 0;
        public SpaceHealth DiskHealth { get; set; }
    }
}
