// Plain stand-in for an Azure Service Bus namespace (the service is not reachable here): a loopback topic kept in
// a folder on this machine, shared by every process that names the same folder. Connection string:
//   Endpoint=file:///path/to/folder[;LockDurationSeconds=30][;MaxDeliveryCount=10]
// Layout: <folder>/<topic>/<subscription>/{active,locked,deadletter,deferred}/<enqueued ticks>_<message id>.json.
// A message sent to the topic is copied to each of its subscriptions. Receiving moves it to locked/ (one receiver
// wins) and counts the delivery; a lock left unsettled past the lock duration puts it back, and past
// MaxDeliveryCount deliveries it is dead-lettered, as the service does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.ServiceBus.Messaging
{
    internal sealed class FolderTopic
    {
        private readonly string _folder;
        private readonly TimeSpan _lockDuration;
        private readonly int _maxDeliveryCount;

        public string Name { get; }

        private FolderTopic(string root, string name, TimeSpan lockDuration, int maxDeliveryCount)
        {
            Name = name;
            _folder = Path.Combine(root, name);
            _lockDuration = lockDuration;
            _maxDeliveryCount = maxDeliveryCount;
            Directory.CreateDirectory(_folder);
        }

        public static FolderTopic Open(string connectionString, string topicPath)
        {
            var parts = (connectionString ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
            if (!parts.TryGetValue("Endpoint", out var endpoint) || !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || !uri.IsFile)
            {
                throw new ArgumentException("The loopback topic needs a connection string with Endpoint=file:///<folder>.", nameof(connectionString));
            }
            // Without LockDurationSeconds a lock lasts 30 seconds here, while a subscription the
            // service creates with default settings locks a message for one minute; the fallback
            // of 10 deliveries matches the service's default.
            var lockSeconds = parts.TryGetValue("LockDurationSeconds", out var l) ? int.Parse(l) : 30;
            var maxDeliveries = parts.TryGetValue("MaxDeliveryCount", out var m) ? int.Parse(m) : 10;
            return new FolderTopic(uri.LocalPath, topicPath, TimeSpan.FromSeconds(lockSeconds), maxDeliveries);
        }

        /// <summary>
        /// Naming a subscription creates its folders at once, so it exists from then on. The
        /// service needs the subscription created beforehand and fails when receiving from one that
        /// does not exist.
        /// </summary>
        public Subscription GetSubscription(string name) => new Subscription(this, name);

        public void Send(BrokeredMessage message)
        {
            var stored = new StoredMessage
            {
                MessageId = message.MessageId ?? Guid.NewGuid().ToString("N"),
                Body = message.Body,
                EnqueuedTimeUtc = DateTime.UtcNow
            };
            var fileName = $"{stored.EnqueuedTimeUtc.Ticks:D20}_{stored.MessageId}.json";
            // Every subscription folder gets a copy, with no filter or rule applied. Only the
            // message id and body are kept, so any other message properties are lost on the way.
            foreach (var subscription in Directory.GetDirectories(_folder))
            {
                var active = Path.Combine(subscription, "active");
                Directory.CreateDirectory(active);
                var temp = Path.Combine(subscription, fileName + ".tmp");
                File.WriteAllText(temp, JsonConvert.SerializeObject(stored));
                File.Move(temp, Path.Combine(active, fileName));
            }
        }

        internal sealed class StoredMessage
        {
            public string MessageId { get; set; }
            public string Body { get; set; }
            public DateTime EnqueuedTimeUtc { get; set; }
            public int DeliveryCount { get; set; }
        }

        internal sealed class Subscription
        {
            private readonly string _active, _locked, _deadLetter, _deferred;

            public FolderTopic Topic { get; }
            public string Name { get; }

            public Subscription(FolderTopic topic, string name)
            {
                Topic = topic;
                Name = name;
                var folder = Path.Combine(topic._folder, name);
                _active = Path.Combine(folder, "active");
                _locked = Path.Combine(folder, "locked");
                _deadLetter = Path.Combine(folder, "deadletter");
                _deferred = Path.Combine(folder, "deferred");
                foreach (var dir in new[] { _active, _locked, _deadLetter, _deferred })
                {
                    Directory.CreateDirectory(dir);
                }
            }

            /// <summary>The oldest active message, locked for this receiver; null when there is none.</summary>
            public BrokeredMessage Receive()
            {
                ReturnExpiredLocks();
                foreach (var file in Directory.GetFiles(_active, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    var lockedFile = Path.Combine(_locked, Path.GetFileName(file));
                    try
                    {
                        File.Move(file, lockedFile);
                    }
                    catch (IOException)
                    {
                        continue; // another receiver took it
                    }
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                    var stored = JsonConvert.DeserializeObject<StoredMessage>(File.ReadAllText(lockedFile));
                    stored.DeliveryCount++;
                    File.WriteAllText(lockedFile, JsonConvert.SerializeObject(stored));
                    File.SetLastWriteTimeUtc(lockedFile, DateTime.UtcNow);
                    return new BrokeredMessage
                    {
                        MessageId = stored.MessageId,
                        Body = stored.Body,
                        EnqueuedTimeUtc = stored.EnqueuedTimeUtc,
                        DeliveryCount = stored.DeliveryCount,
                        Owner = this,
                        LockedFile = lockedFile
                    };
                }
                // This gives null at once when nothing is active, while the service's Receive
                // first waits up to its server wait time for a message to arrive.
                return null;
            }

            public void Complete(BrokeredMessage message) => Take(message, null);
            public void Abandon(BrokeredMessage message) => Release(message.LockedFile);
            public void DeadLetter(BrokeredMessage message) => Take(message, _deadLetter);
            public void Defer(BrokeredMessage message) => Take(message, _deferred);

            private void Take(BrokeredMessage message, string toFolder)
            {
                if (!File.Exists(message.LockedFile))
                {
                    throw new MessageLockLostException($"The lock of message {message.MessageId} was lost.");
                }
                if (toFolder == null)
                {
                    File.Delete(message.LockedFile);
                }
                else
                {
                    File.Move(message.LockedFile, Path.Combine(toFolder, Path.GetFileName(message.LockedFile)));
                }
            }

            /// <summary>Puts a locked message back, or dead-letters it once it was delivered MaxDeliveryCount times.</summary>
            private void Release(string lockedFile)
            {
                if (!File.Exists(lockedFile))
                {
                    throw new MessageLockLostException($"The lock of {Path.GetFileName(lockedFile)} was lost.");
                }
                var stored = JsonConvert.DeserializeObject<StoredMessage>(File.ReadAllText(lockedFile));
                var to = stored.DeliveryCount >= Topic._maxDeliveryCount ? _deadLetter : _active;
                File.Move(lockedFile, Path.Combine(to, Path.GetFileName(lockedFile)));
            }

            private void ReturnExpiredLocks()
            {
                foreach (var file in Directory.GetFiles(_locked, "*.json"))
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > Topic._lockDuration)
                    {
                        try
                        {
                            Release(file);
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
        }
    }
}
