/*
 * Target of ApiHelper's AutoMapper map from ZoneSecretRotationTelemetryEntry. Properties are
 * filled by matching member names, so a property renamed here stays at its default unless the map
 * is configured for it.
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
        public string LastItemIdInBatch { get; set; }
    }
}
