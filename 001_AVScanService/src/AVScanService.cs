/*
 * Runs as a Windows service that periodically processes a queue of items through an antivirus
 * provider. The constructor builds configuration, a provider factory, a queue client and a queue
 * processor, using any instances passed in instead. OnStart arms a one-shot timer. Each tick stops
 * the timer, refreshes configuration, runs the processor only when a scanner is configured, and
 * then restarts the timer, so passes run one after another. OnStop halts the timer.
 */
using log4net;
using log4net.Config;
using MeldaRix.Libraries.ScanService;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;

namespace AVScanService
{
    public class AVScanService : ServiceBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AVScanService));

        private readonly ZoneAVConfiguration _zoneAVConfig;
        private readonly Configuration _commonConfig;
        /// <summary>
        /// With AutoReset off, the timer fires once per Start, so the handler must restart it after
        /// each pass. It stays disabled until OnStart sets the interval.
        /// </summary>
        private readonly Timer _scanTimer = new Timer { AutoReset = false, Enabled = false };
        private readonly IAVProviderFactory _avProviderFactory;
        private readonly IQueueProcessor _queueProcessor;
        private readonly IQueueApiClient _queueApiClient;
        private IContainer components;

        public AVScanService(IAVProviderFactory avProviderFactory = null, IQueueApiClient queueApiClient = null, IQueueProcessor queueProcessor = null)
        {
            // This must run first so that components exists to own the timer, which is then
            // disposed along with it in Dispose.
            InitializeComponent();

            if (components != null)
            {
                components.Add(_scanTimer);
            }

            _commonConfig = new Configuration();
            _zoneAVConfig = new ZoneAVConfiguration(_commonConfig);
            _avProviderFactory = avProviderFactory ?? new AVProviderFactory(_commonConfig, _zoneAVConfig);

            _queueApiClient = queueApiClient ?? new QueueApiClient(Configuration.QueueApiUri, QueueType.sfmeta.ToString().ToLower(),
                "00000000-0000-0000-0000-000000000000",
                _commonConfig.MaxQueueItemsToProcess, _commonConfig.LockQueueItems);

            // The provider is created once here, so the type chosen by GetAVProviderType is fixed
            // for the life of the service.
            _queueProcessor = queueProcessor ?? new QueueProcessor(new QueueProcessorEntity
            {
                MaxQueueProcessingThreads = _commonConfig.MaxQueueProcessingThreads,
                MaxFileSizeBytes = _commonConfig.MaxFileSizeBytes,
                FileClassificationProviderBase = _avProviderFactory.Create(GetAVProviderType()),
                MaxQueueItemRetries = _commonConfig.MaxQueueItemRetries,
            }, _queueApiClient, null);
        }

        protected override void OnStart(string[] args)
        {
            Log.Debug("starting...");
            base.OnStart(args);

            _scanTimer.Interval = _zoneAVConfig.ScanInterval.TotalMilliseconds;
            _scanTimer.Elapsed += OnInitiateScan;
            _scanTimer.Start();

            Log.Debug("started");
        }

        protected override void OnStop()
        {
            Log.Debug("stopping...");

            if (_scanTimer.Enabled)
            {
                _scanTimer.Stop();
            }

            base.OnStop();

            Log.Debug("stopped");
        }

        private void OnInitiateScan(object source, ElapsedEventArgs e)
        {
            Log.DebugFormat("entry. signal time: {0}", e.SignalTime);

            try
            {
                _scanTimer.Stop();
                Configuration.Refresh();

                // If AV is enabled but the ICAP URI is blank and command-line AV is off, the tick
                // is skipped. If command-line AV is on, processing runs whatever the zone settings
                // are.
                if ((_zoneAVConfig.AVEnabled && !string.IsNullOrWhiteSpace(_zoneAVConfig.IcapRespmodUri)) || _commonConfig.UseCommandLineAv)
                {
                    _queueProcessor.Process();
                }
            }
            catch (Exception ex)
            {
                Log.Error("exception", ex);
            }
            finally
            {
                // Runs even after an exception, so scanning resumes. Re-reading the interval lets
                // a refreshed ScanInterval apply to the next wait.
                if (!_scanTimer.Enabled)
                {
                    _scanTimer.Interval = _zoneAVConfig.ScanInterval.TotalMilliseconds;
                    _scanTimer.Start();
                }
            }

            Log.Debug("exit");
        }

        /// <summary>
        /// Command-line AV takes precedence over the mock provider, which takes precedence over
        /// ICAP. For example, if both flags are true, the result is CommandLineAV.
        /// </summary>
        private AVProviderType GetAVProviderType()
        {
            if (_commonConfig.UseCommandLineAv)
            {
                return AVProviderType.CommandLineAV;
            }

            if (_commonConfig.UseMockIcapAv)
            {
                return AVProviderType.MockIcapAV;
            }

            return AVProviderType.IcapAV;
        }

        #region "Dispose"

        /// <summary>
        /// Disposing components also disposes the scan timer added in the constructor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion 

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }
    }
}
