/*
 * Carries the copy task's last run time, which stays null until it is set.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class FileCopyTaskState : ComponentStateBase
{
    public DateTime? LastRunTime { get; set; }
}
