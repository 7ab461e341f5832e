// Stands in for Microsoft.ServiceBus.Messaging.SubscriptionClient and OnMessageOptions of the Azure Service Bus
// client (not served): receives the messages of one subscription of a topic and hands them to a callback,
// here over the loopback folder topic named by the connection string.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.ServiceBus.Messaging
{
    public class OnMessageOptions
    {
        public bool AutoComplete { get; set; } = true;
        public int MaxConcurrentCalls { get; set; } = 1;
        public TimeSpan AutoRenewTimeout { get; set; }
    }

    public sealed class SubscriptionClient
    {
        private readonly FolderTopic.Subscription _subscription;
        private CancellationTokenSource _cts;

        private SubscriptionClient(FolderTopic.Subscription subscription)
        {
            _subscription = subscription;
        }

        public string TopicPath => _subscription.Topic.Name;
        public string Name => _subscription.Name;
        public bool IsClosed { get; private set; }

        /// <summary>Opens (and creates when absent) the subscription of the topic.</summary>
        public static SubscriptionClient CreateFromConnectionString(string connectionString, string topicPath, string name)
        {
            return new SubscriptionClient(FolderTopic.Open(connectionString, topicPath).GetSubscription(name));
        }

        /// <summary>
        /// Starts the message pump: each message is handed to the callback; without AutoComplete the callback
        /// settles it, and a message left unsettled goes back to the subscription when its lock runs out.
        /// </summary>
        public void OnMessageAsync(Func<BrokeredMessage, Task> callback, OnMessageOptions onMessageOptions)
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            var options = onMessageOptions ?? new OnMessageOptions();
            for (int i = 0; i < Math.Max(1, options.MaxConcurrentCalls); i++)
            {
                Task.Run(async () =>
                {
                    while (!token.IsCancellationRequested)
                    {
                        var message = _subscription.Receive();
                        if (message == null)
                        {
                            try { await Task.Delay(200, token); } catch (TaskCanceledException) { }
                            continue;
                        }
                        try
                        {
                            await callback(message);
                            if (options.AutoComplete && !message.Settled)
                            {
                                await message.CompleteAsync();
                            }
                        }
                        catch (Exception)
                        {
                            if (options.AutoComplete && !message.Settled)
                            {
                                await message.AbandonAsync();
                            }
                        }
                    }
                });
            }
        }

        public void Close()
        {
            _cts?.Cancel();
            IsClosed = true;
        }
    }
}
