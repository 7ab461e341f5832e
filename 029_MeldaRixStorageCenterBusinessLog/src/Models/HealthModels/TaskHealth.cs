/*
 * Health result for tasks, adding a task count and an integer OldestPrep to the base status and
 * text.
 */
using MeldaRix.StorageCenter.BusinessLogic.Enums;

namespace MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels
{
    public class TaskHealth : Health
    {
        public int TaskCount { get; set; }
        public int OldestPrep { get; set; }

        public TaskHealth(HealthStatus status, int taskCount, int oldestPrep, string statusString) : base(status, statusString)
        {
            TaskCount = taskCount;
            OldestPrep = oldestPrep;
        }
    }
}
