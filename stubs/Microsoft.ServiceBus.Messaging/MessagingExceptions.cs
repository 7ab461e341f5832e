// Stands in for Microsoft.ServiceBus.Messaging.MessagingException and MessageLockLostException of the Azure
// Service Bus client (not served): thrown by the settle calls of BrokeredMessage.
using System;

namespace Microsoft.ServiceBus.Messaging
{
    public class MessagingException : Exception
    {
        public MessagingException(string message) : base(message) { }
        public MessagingException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The message was settled already, or its lock ran out and it went back to the subscription.</summary>
    public class MessageLockLostException : MessagingException
    {
        public MessageLockLostException(string message) : base(message) { }
    }
}
