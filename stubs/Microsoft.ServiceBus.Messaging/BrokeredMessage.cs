// Stands in for Microsoft.ServiceBus.Messaging.BrokeredMessage of the Azure Service Bus client (not served):
// a message with its body, id, delivery count and enqueue time, settled (complete, abandon, dead-letter, defer)
// against the loopback topic it was received from.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.ServiceBus.Messaging
{
    public sealed class BrokeredMessage : IDisposable
    {
        internal FolderTopic.Subscription Owner;
        internal string LockedFile;
        internal bool Settled;

        /// <summary>A message whose body is the given object (a string body is kept as it is).</summary>
        public BrokeredMessage(object serializableObject)
        {
            Body = serializableObject as string ?? JsonConvert.SerializeObject(serializableObject);
            MessageId = Guid.NewGuid().ToString("N");
        }

        internal BrokeredMessage()
        {
        }

        public string MessageId { get; set; }
        public int DeliveryCount { get; internal set; }
        public DateTime EnqueuedTimeUtc { get; internal set; }
        public long Size => Body == null ? 0 : System.Text.Encoding.UTF8.GetByteCount(Body);

        internal string Body { get; set; }

        public T GetBody<T>()
        {
            if (typeof(T) == typeof(string))
            {
                return (T)(object)Body;
            }
            return JsonConvert.DeserializeObject<T>(Body);
        }

        public Task CompleteAsync() => Settle(s => s.Complete(this));
        public Task AbandonAsync() => Settle(s => s.Abandon(this));
        public Task DeadLetterAsync() => Settle(s => s.DeadLetter(this));
        public Task DeferAsync() => Settle(s => s.Defer(this));

        private Task Settle(Action<FolderTopic.Subscription> action)
        {
            if (Owner == null)
            {
                throw new InvalidOperationException("The message was not received from a subscription.");
            }
            if (Settled)
            {
                throw new MessageLockLostException($"Message {MessageId} is settled already or its lock was lost.");
            }
            return Task.Run(() =>
            {
                action(Owner);
                Settled = true;
            });
        }

        public void Dispose()
        {
        }
    }
}
