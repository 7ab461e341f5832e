/*
 * Connects one zone to its subscription on the e-mail topic and passes its messages to the
 * caller's async handler. SubscribeAsync first closes any earlier client, so a second call
 * replaces the listener rather than adding one. Unsubscribe closes the client and forgets it.
 * Failures are logged and returned as false instead of thrown.
 */
using System;
using System.Threading.Tasks;
using log4net;
using Microsoft.ServiceBus.Messaging;
using ProxyEmailService.Utility;

namespace ProxyEmailService
{
    /// <summary>
    /// The zone's subscription to the e-mail topic: hands each message to the service's handler, which settles it
    /// (complete or dead-letter; an unsettled message comes back when its lock runs out).
    /// </summary>
    public class TopicSubscription
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TopicSubscription));
        private SubscriptionClient _client;

        public Task<bool> SubscribeAsync(string zoneId, Func<BrokeredMessage, Task> onReceiveAsync)
        {
            Log.DebugFormat("TopicSubscription.SubscribeAsync() entry. zone: {0}", zoneId);
            try
            {
                Unsubscribe();
                _client = SubscriptionClient.CreateFromConnectionString(Settings.ServiceBusConnectionString, Settings.EmailTopicName, zoneId);
                // With AutoComplete off, a message is not completed when the handler returns; up
                // to MaxConcurrentCalls messages are handled at once.
                _client.OnMessageAsync(onReceiveAsync, new OnMessageOptions
                {
                    AutoComplete = false,
                    MaxConcurrentCalls = Settings.MaxConcurrentCalls
                });
                Log.InfoFormat("TopicSubscription.SubscribeAsync() listening on {0}/{1}", Settings.EmailTopicName, zoneId);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("TopicSubscription.SubscribeAsync() exception. {0}", ex);
                // Cleared so a failed attempt leaves no client for Unsubscribe to close.
                _client = null;
                return Task.FromResult(false);
            }
        }

        public void Unsubscribe()
        {
            if (_client != null && !_client.IsClosed)
            {
                _client.Close();
            }
            _client = null;
        }
    }
}
