/*
 * Runtime task state holding a last run time that stays null until assigned.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class FileDeleteQueueProcessorTaskState : ComponentStateBase
    {
        public DateTime? LastRunTime { get; set; }
    }
}
