/*
 * Hosts a Windows service that relays email requests from a Service Bus topic subscription to
 * SMTP. OnStart only starts a polling timer. On each tick, SubscribeIfRegistered stops the service
 * on a registered zone where the restricted-zone feature is off. Otherwise, once a zone ID and
 * SMTP settings exist, it subscribes with OnReceiveAsync as the handler and leaves the timer
 * stopped. Each received message becomes an EmailManager and is sent. The outcome goes into the
 * shared StatusMonitor and decides whether the message is completed, left for another delivery or
 * dead-lettered.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using log4net;
using Microsoft.ServiceBus.Messaging;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.ConfigService.Models;
using MeldaRix.Libraries.StorageCenter;

namespace ProxyEmailService
{
    public class ProxyEmailService : ServiceBase
    {
        private string _zoneid;
        private IContainer components;
        private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(ProxyEmailService));
        /// <summary>
        /// Static, so every handler invocation records into one shared set of message outcomes.
        /// </summary>
        private static readonly StatusMonitor _monitor = new StatusMonitor();

        private static int TimerIntervalSeconds
        {
            // Both settings are read on each access. The interval is taken once when the timer
            // starts, while the delivery limit is read for each failed message.
            get { return Convert.ToInt32(ConfigurationManager.AppSettings["isRegisteredCheckIntervalSeconds"] ?? "60"); }
        }

        private static int MaxFailedDeliveries
        {
            get { return Convert.ToInt32(ConfigurationManager.AppSettings["maxFailedDeliveries"] ?? "10"); }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by default, which
        /// is why the tick handler stops it while it works.
        /// </summary>
        private readonly Timer _configCheckTimer = new Timer();
        private readonly TopicSubscription _subscription = new TopicSubscription();

        public ProxyEmailService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Log.Debug("ProxyEmailService.OnStart() entry");
            base.OnStart(args);
            StartConfigCheckTimer();
            Log.Debug("ProxyEmailService.OnStart() exit");
        }

        protected override void OnStop()
        {
            Log.Debug("ProxyEmailService.OnStop() entry");

            // The timer is stopped before unsubscribing so that no later tick can subscribe again.
            if (_configCheckTimer.Enabled)
            {
                _configCheckTimer.Stop();
            }
            _subscription.Unsubscribe();

            base.OnStop();
            Log.Debug("ProxyEmailService.OnStop() entry");
        }

        private void StartConfigCheckTimer()
        {
            Log.Debug("ProxyEmailService.StartConfigCheckTimer() entry");
            _configCheckTimer.Interval = TimeSpan.FromSeconds(TimerIntervalSeconds).TotalMilliseconds;
            // The handler is attached on every call, so a second call would run
            // SubscribeIfRegistered twice per tick. The first tick fires only after one full
            // interval.
            _configCheckTimer.Elapsed += SubscribeIfRegistered;
            _configCheckTimer.Start();
            Log.Debug("ProxyEmailService.StartConfigCheckTimer() exit");
        }

        private void SubscribeIfRegistered(object source, ElapsedEventArgs eventArgs)
        {
            Log.DebugFormat("ProxyEmailService.SubscribeIfRegistered() entry. Signal time: {0}", eventArgs.SignalTime);
            bool subscribed = false;
            try
            {
                // A StorageCenterID in the registry marks this host as a registered zone. If the
                // remote config server reports the restricted-zone feature off, the service stops
                // itself. An empty value skips this check and goes on to the subscription attempt.
                var regValue = OnPremise.getRegistryValue("StorageCenterID", null);
  
                // On this zone before restricted zone feature is enabled  
                if (!string.IsNullOrEmpty(regValue) && !OnPremise.IsRZEnabled(ConfigServiceHelpers.ConfigServerType.RemoteConfigServer))
                {
                    Log.Info("This zone is not a restricted zone. Shutting down the email service.");
                    Stop();
                }
                else if (_configCheckTimer.Enabled)
                {
                    _configCheckTimer.Stop();

                    string zoneId = GetZoneId();

                    if (!string.IsNullOrEmpty(zoneId))
                    {
                        if(IsZkEmailConfigured())
                        {
                            _zoneid = zoneId;

                            // Blocks this timer thread until the subscribe call completes. _zoneid
                            // is set first because SubscribeAsync reads it.
                            subscribed = SubscribeAsync().Result;
                            Log.DebugFormat("ProxyEmailService.SubscribeIfRegistered() zone: {0}, subscribed: {1}", _zoneid, subscribed);
                        }
                        else
                        {
                            Log.DebugFormat("ProxyEmailService.SubscribeIfRegistered() email smtp settings not configured");
                        }

                    }
                    else
                    {
                        Log.DebugFormat("ProxyEmailService.SubscribeIfRegistered() not registered");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("ProxyEmailService.SubscribeIfRegistered() exception. {0} {1}", ex.Message, ex.StackTrace);
            }
            finally
            {
                // Restart the timer if subscription is not established
                if (!subscribed)
                {
                    // Every path that did not subscribe, including an exception, restarts the
                    // timer so a later tick retries. A successful subscription leaves the timer
                    // stopped.
                    _configCheckTimer.Start();
                }
            }
            Log.Debug("ProxyEmailService.SubscribeIfRegistered() exit");
        }

        private async Task<bool> SubscribeAsync()
        {
            Log.Debug("ProxyEmailService.SubscribeAsync() entry");
            bool subscribed = false;
            if (!string.IsNullOrEmpty(_zoneid))
            {
                subscribed = await _subscription.SubscribeAsync(_zoneid, OnReceiveAsync);
            }
            else
            {
                Log.Error("ProxyEmailService.SubscribeAsync() zone ID not configured");
            }
            Log.DebugFormat("ProxyEmailService.SubscribeAsync() exit. subscribed: {0}", subscribed);
            return subscribed;
        }

        /// <summary>
        /// Handle messages received from servicebus subscription
        /// </summary>
        /// <param name="message">servicebus message</param>
        /// <returns></returns>
        private static async Task OnReceiveAsync(BrokeredMessage message)
        {
            Log.Debug("ProxyEmailService.OnReceiveAsync() entry");
            bool processed = false;
            // Process the message
            if (message != null)
            {
                // The message is disposed when handling ends, after it has been settled.
                using (message)
                {
                    try
                    {
                        // Record this message in monitor
                        _monitor.Record(message.MessageId, StatusMonitor.StatusType.New);
                        await ProcessMessageAsync(message);
                        processed = true;
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("ProxyEmailService.OnReceiveAsync() exception. {0} {1}", ex.Message, ex.StackTrace);
                    }

                    // Only a send that finished without throwing completes the message. The
                    // Succeeded record also asks the monitor to refresh the registry statistics.
                    if (processed)
                    {
                        await message.SafeCompleteAsync();
                        _monitor.Record(message.MessageId, StatusMonitor.StatusType.Succeeded, true);
                    }
                    else
                    {
                        // DeliveryCount includes the current delivery. With the default limit of
                        // 10, failures on deliveries 1 to 9 are only recorded as Abandoned, and
                        // the tenth failure dead-letters the message.
                        if (message.DeliveryCount < MaxFailedDeliveries)
                        {
                            _monitor.Record(message.MessageId, StatusMonitor.StatusType.Abandoned);
                            Log.WarnFormat("ProxyEmailService.OnReceiveAsync() ID: {0} failed {1} times, will be tried again later", message.MessageId, message.DeliveryCount);
                        }
                        else
                        {
                            Log.ErrorFormat("ProxyEmailService.OnReceiveAsync() ID: {0} failed {1} times, will be dead-lettered", message.MessageId, message.DeliveryCount);
                            await message.SafeDeadLetterAsync();
                            _monitor.Record(message.MessageId, StatusMonitor.StatusType.Failed, true);
                        }
                    }
                }
            }
            else
            {
                Log.Warn("ProxyEmailService.OnReceiveAsync() null brokered message received");
            }
            Log.DebugFormat("ProxyEmailService.OnReceiveAsync() exit. sent: {0}", processed);
        }

        /// <summary>
        /// process email service bus message
        /// translate message to an email and send it through the configured smtp server
        /// </summary>
        /// <param name="message">service bus message</param>
        /// <returns></returns>
        private static async Task ProcessMessageAsync(BrokeredMessage message)
        {
            Log.Debug("ProxyEmailService.ProcessMessageAsync() entry");
            if (message == null)
            {
                return;
            }
            Log.DebugFormat("ProxyEmailService.ProcessMessageAsync() message: id={0}, size={1}, enqueued={2}", message.MessageId, message.Size, message.EnqueuedTimeUtc.ToLocalTime());
            // get data from message object
            var email = SafeJsonConverter.Deserialize<EmailManager>(message.GetBody<string>());
            Log.InfoFormat("ProxyEmailService.ProcessMessageAsync() send to: {0}", email.To);
            // The body string was mapped onto an EmailManager by SafeJsonConverter. Any exception
            // from that step or from SendAsync reaches OnReceiveAsync as a failed delivery.
            await email.SendAsync();
        }

        /// <summary>
        /// Get zone-id
        /// </summary>
        public static string GetZoneId()
        {
            // Reads the zone ID from the local config server. A null config yields null, which
            // SubscribeIfRegistered treats as not registered.
            var config = ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.LocalConfigServer, false, null, true);
            return config?.ZoneID;
        }

        public static bool IsZkEmailConfigured()
        {
            // Uses the same remote-then-local lookup as EmailConfiguration.Get. SMTP counts as
            // configured only when smtpConfigured is "true" in any case and a non-blank server is
            // set.
            var config = ConfigServiceHelpers.GetRestrictedZonesConfigfromCS(ConfigServiceHelpers.ConfigServerType.RemoteConfigServer, true) ??
                         (!ConfigServiceHelpers.IsPrimaryConfigServer() ? ConfigServiceHelpers.GetRestrictedZonesConfigfromCS(ConfigServiceHelpers.ConfigServerType.LocalConfigServer, true) : null);

            return config != null && string.Equals(config.smtpConfigured, "true", StringComparison.OrdinalIgnoreCase) &&
                   !string.IsNullOrWhiteSpace(config.smtpServer);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "ProxyEmailService";
        }
    }
}
