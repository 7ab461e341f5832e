/*
 * The API, signing and admin-access flags and the replay directory can change after construction;
 * the primary request timeout and queue display size are init-only.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration;

/// <summary>
/// Configuration for the storage center itself.
/// </summary>
public class ConfigurationServiceOptions : ComponentOptionsBase
{
    public bool ValidateApiRequests { get; set; }
    public bool EnableSignedMutations { get; set; }
    public bool RequireSignedMutations { get; set; }
    public string? SignedMutationReplayDirectory { get; set; }
    public bool RestrictAdminPageAccess { get; set; }
    public bool RestrictApiAccess { get; set; }
    public TimeSpan RequestToPrimaryTimeout { get; init; }
    public int MaxQueueDisplaySize { get; init; }
}
