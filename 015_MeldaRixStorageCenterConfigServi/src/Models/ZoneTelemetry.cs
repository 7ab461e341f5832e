/*
 * Local copy of a zone's secret rotation telemetry, filled by ApiHelper through AutoMapper, which
 * copies the properties whose names match those of ZoneSecretRotationTelemetryEntry.
 */
using System;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class ZoneTelemetry
    {
        public string ZoneId { get; set; }

        public bool IsEncryptionNeeded { get; set; }

        public bool IsMultitenant { get; set; }

        public long TotalNumberOfUnencryptedFiles { get; set; }

        public bool WasEncryptionToggledBack { get; set; }

        public DateTime ZoneSecretRotationToolRunTime { get; set; }

        public long SuccessFileCount { get; set; }

        public long FailureFileCount { get; set; }

        /// <summary>
        /// Declared nullable, so readers must allow for null.
        /// </summary>
        public string? LastItemIdInBatch { get; set; }
    }
}
