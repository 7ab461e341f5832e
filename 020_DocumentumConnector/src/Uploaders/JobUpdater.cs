using MeldaRix.Libraries.StorageCenter;
using System;

namespace DocumentumConnector.Uploaders
{
    /// <summary>
    /// Maps a sub-task's progress onto a slice of the job's overall percentage.
    /// </summary>
    public class JobUpdater : IStatusUpdater
    {
        private readonly JobStatus _job;
        private readonly int _minPercent;
        private readonly int _maxPercent;
        private readonly int _taskId = 0;

        public JobUpdater(JobStatus job)
        {
            _job = job;
            //by default we want updates to refer to the entire job.
            _minPercent = 0;
            _maxPercent = 100;
        }
        public JobUpdater(JobStatus job, int minPercent, int maxPercent, int taskID)
        {
            _job = job;
            _minPercent = minPercent;
            _maxPercent = maxPercent;
            _taskId = taskID;
        }
        public JobUpdater(JobUpdater parentUpdater, int minPercent, int maxPercent)
        {
            _job = parentUpdater._job;
            // Scales against the parent's span: with a parent of 20 to 60, asking
            // for 50 to 100 gives 40 to 60.
            _minPercent = minPercent == 0 ?
                parentUpdater._minPercent :  //we're already at 0%, so continue using the original starting point.
                parentUpdater._minPercent + (parentUpdater._maxPercent - parentUpdater._minPercent) * minPercent / 100; //respect the percent that this job represents in the original job.
            _maxPercent = parentUpdater._minPercent + (parentUpdater._maxPercent - parentUpdater._minPercent) * maxPercent / 100;
            _taskId = parentUpdater._taskId;
        }

        public void Update(long amountComplete, long amountTotal)
        {
            // Keeps a zero total from dividing by zero; progress is then reported as complete
            // amount over 1.
            if (amountTotal == 0) amountTotal = 1;

            // Multiplies before dividing so the fraction is not truncated to zero: with 0 to 100,
            // 3 of 4 gives 75.
            int percent = _minPercent + (int)((_maxPercent - _minPercent) * amountComplete / amountTotal);
            // Only writes when the whole percentage changes, since each write can rewrite the
            // status file.
            if (_job.PercentComplete != percent)
            {
                try
                {
                    if (_taskId > 0)
                        AppStatus.UpdateTask(_taskId, string.Format("complete: {0}% of {1:0,0}", percent, amountTotal));
                }
                catch (Exception ex)
                {
                    // Task status is only reported here; failing to report it still lets the job's
                    // percentage be updated.
                    LogManager.WriteLog1(LogLevel.Errors, LogMessageType.DATABASE, "Exception thrown. Message: " + ex.Message + " Stacktrace: " + ex.StackTrace);
                }
                _job.PercentComplete = percent;
            }
        }
    }
}
