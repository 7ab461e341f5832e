// Stands in for Microsoft.ServiceBus.Messaging.TopicClient of the Azure Service Bus client (not served): puts a
// message on a topic, here the loopback folder topic; the message reaches every subscription the topic has.
namespace Microsoft.ServiceBus.Messaging
{
    public sealed class TopicClient
    {
        private readonly FolderTopic _topic;

        private TopicClient(FolderTopic topic)
        {
            _topic = topic;
        }

        public static TopicClient CreateFromConnectionString(string connectionString, string path)
        {
            return new TopicClient(FolderTopic.Open(connectionString, path));
        }

        public void Send(BrokeredMessage message)
        {
            _topic.Send(message);
        }
    }
}
