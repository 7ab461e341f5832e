/*
 * Wraps the four Service Bus settlement calls so that a failed settlement is logged and returned
 * as false instead of thrown. Each wrapper returns true when the broker accepts the call.
 * MessageLockLostException and MessagingException give false. Any other exception is logged and
 * rethrown to the caller.
 */
using System;
using System.Threading.Tasks;
using log4net;
using Microsoft.ServiceBus.Messaging;

namespace ProxyEmailService
{
    public static class BrokeredMessageExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BrokeredMessageExtensions));

        /// <summary>
        /// Marks the message as handled on the broker. The caller in ProxyEmailService awaits this
        /// without checking the returned flag.
        /// </summary>
        public static async Task<bool> SafeCompleteAsync(this BrokeredMessage message)
        {
            try
            {
                await message.CompleteAsync();
                return true;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("BrokeredMessageExtensions.SafeCompleteAsync() exception {0} {1}", ex, ex.StackTrace);
                // Lock loss and other messaging failures during settlement become a false result;
                // every other exception propagates after it is logged.
                if (ex is MessageLockLostException || ex is MessagingException)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Same pattern as SafeCompleteAsync, but it returns the message to the subscription
        /// through AbandonAsync.
        /// </summary>
        public static async Task<bool> SafeAbandonAsync(this BrokeredMessage message)
        {
            try
            {
                await message.AbandonAsync();
                return true;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("BrokeredMessageExtensions.SafeAbandonAsync() exception {0} {1}", ex, ex.StackTrace);
                if (ex is MessageLockLostException || ex is MessagingException)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Moves the message to the dead-letter queue. ProxyEmailService calls this once the
        /// delivery count reaches its configured limit.
        /// </summary>
        public static async Task<bool> SafeDeadLetterAsync(this BrokeredMessage message)
        {
            try
            {
                await message.DeadLetterAsync();
                return true;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("BrokeredMessageExtensions.SafeDeadLetterAsync() exception {0} {1}", ex, ex.StackTrace);
                if (ex is MessageLockLostException || ex is MessagingException)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Same pattern, deferring the message on the broker through DeferAsync.
        /// </summary>
        public static async Task<bool> SafeDeferAsync(this BrokeredMessage message)
        {
            try
            {
                await message.DeferAsync();
                return true;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("BrokeredMessageExtensions.SafeDeferAsync() exception {0} {1}", ex, ex.StackTrace);
                if (ex is MessageLockLostException || ex is MessagingException)
                {
                    return false;
                }
                throw;
            }
        }
    }
}
