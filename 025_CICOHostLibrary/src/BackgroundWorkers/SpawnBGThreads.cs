/*
 * Starts three long-running background tasks: heartbeat sending and config-change monitoring, both
 * on the shared HeartBeatThread singleton, and the file processor's refresh-queue loop.
 */
using CICOHostLibrary.ApiHelpers;
using CICOHostLibrary.PersistenceManager;
using log4net;
using System.Threading.Tasks;

namespace CICOHostLibrary.BackgroundWorkers
{
    public class SpawnBGThreads
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SpawnBGThreads));
        private static IFileProcessor fileProcessor;
        public static void Process(IApiUtil apiUtil, IFileProcessor _fileProcessor = null)
        {
            log.Info("SpawnBGThreads.Process started");
            // Each GetHeartBeatThread call resets ServiceStartedAt, so the config monitor compares
            // against the time of the second call.
            Task.Factory.StartNew(HeartBeatThread.GetHeartBeatThread().Start);
            Task.Factory.StartNew(HeartBeatThread.GetHeartBeatThread().CicoConfigMonitor);
            fileProcessor = _fileProcessor ?? FileProcessor.GetFileProcessor();
            Task.Factory.StartNew(fileProcessor.ProcessRefreshQueue);
        }
    }
}
