/*
 * Talks to a remote queue service over HTTP for a single queue, fixed by the queue id and expected
 * operation type given at construction. Every public method builds a query string with an op
 * parameter and fmt=json, then hands it to GetQueueResponse. GetQueueResponse sends a GET, or a
 * form POST when an item is supplied, and unwraps the JSON envelope MeldaRixResponse<T>.
 * LockQueueItem writes this storage center's id into an item and then re-reads the item to see
 * which server's lock survived. All instances share one static logger.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace MeldaRix.Libraries.ScanService
{
    public class QueueApiClient : IQueueApiClient
    {
        private static readonly ILogger<QueueApiClient> _logger = new SzcLogger<QueueApiClient>();

        private readonly string QueueEndpointUri;
        private readonly string QueueType;
        private readonly string QueueId;
        private int MaxQueueItemsToProcess;
        private bool LockQueueItems;

        /// <summary>
        /// No validation happens here: a null endpoint or queue id only shows up as a malformed URI
        /// on the first request. maxQueueItemsToProcess becomes topNumber in GetQueueItems, and
        /// lockQueueItems false makes LockQueueItem grant every lock without a server call.
        /// </summary>
        public QueueApiClient( string queueEndpointUri, string queueType, string queueId, int maxQueueItemsToProcess, bool lockQueueItems )
        {
            this.QueueEndpointUri = queueEndpointUri;
            this.QueueType = queueType;
            QueueId = queueId;
            this.MaxQueueItemsToProcess = maxQueueItemsToProcess;
            LockQueueItems = lockQueueItems;
        }

        public Queue GetQueue()
        {
            var requestUri = $"{QueueEndpointUri}?op=get&qid={QueueId}&fmt=json";
            var queues = GetQueueResponse<List<Queue>>( requestUri, throwExceptionOnError: true );

            // Anything but exactly one queue is an error, including null or an empty list. The
            // server's operation must then match QueueType ignoring case, so a queue of another
            // kind is never returned.
            if ( queues == null || queues.Count != 1 )
            {
                throw new Exception( $"queue {QueueId} missing" );
            }

            var qinstance = queues.First();
            if ( !qinstance.operation.Equals( this.QueueType, StringComparison.OrdinalIgnoreCase ) )
            {
                throw new Exception( $"queue {qinstance.id} is of invalid type {qinstance.operation}" );
            }

            return qinstance;
        }

        public IEnumerable<QueueItem> GetQueueItems()
        {
            var requestUri = $"{QueueEndpointUri}?op=getqitems&qid={QueueId}&topNumber={MaxQueueItemsToProcess}&fmt=json";
            // Error responses throw, so a null result here only comes from a null value inside a
            // successful envelope.
            return GetQueueResponse<List<QueueItem>>( requestUri, throwExceptionOnError: true );
        }

        public void DeleteQueueItem( string itemid )
        {
            var requestUri = $"{QueueEndpointUri}?op=deleteqitem&qid={QueueId}&itemid={itemid}&fmt=json";
            // Passing a QueueItem that carries only the id makes GetQueueResponse POST instead of
            // GET. The form then holds id, ItemID and qid, plus ItemBlob with a null value because
            // DataBlob is unset.
            GetQueueResponse<string>( requestUri, new QueueItem { id = itemid }, throwExceptionOnError: true );
        }

        public QueueItem GetQueueItem( string itemid )
        {
            var requestUri = $"{QueueEndpointUri}?op=getqitem&qid={QueueId}&itemid={itemid}&fmt=json";
            return GetQueueResponse<QueueItem>( requestUri, throwExceptionOnError: true );
        }

        public bool LockQueueItem( QueueItem qitem )
        {
            _logger.LogDebug( "entry. {0}", qitem.id );

            // When locking is turned off, the method reports a lock at once and never touches the
            // server or the item.
            bool hasLock = !LockQueueItems;
            if ( !hasLock )
            {
                var storageCenterId = V6Config.Get<StorageCenterOptions>().StorageCenterId;
                _logger.LogDebug( "item: {0} locked by: {1}, current: {2}", qitem.id, qitem.LockServerID, storageCenterId );

                var lockTime = DateTime.UtcNow;
                // The retry time is ten minutes after the lock time. Both are stored as UTC tick
                // counts in invariant culture, so they differ by 6,000,000,000 ticks of 100 ns
                // each.
                var retryTime = lockTime.AddMinutes( 10 );

                qitem.LockServerID = storageCenterId;
                qitem.LockTimestamp = lockTime.Ticks.ToString( CultureInfo.InvariantCulture );
                qitem.RetryTimeStamp = retryTime.Ticks.ToString( CultureInfo.InvariantCulture );

                _logger.LogDebug( "{0} locking...", qitem.id );
                var requestUri = $"{QueueEndpointUri}?op=updateqitem&itemid={qitem.id}&qid={QueueId}&fmt=json";
                // A failed update only logs a warning, because the re-read below decides the
                // outcome. If another server's update won, its id is what comes back.
                GetQueueResponse<string>( requestUri, qitem, throwExceptionOnError: false );

                // The fresh copy replaces the local reference, so the comparison and exit log see
                // the server's state. The caller's original object still keeps the lock fields set
                // above, even when the lock is lost.
                qitem = GetQueueItem( qitem.id );
                // check there is a queue lock now for this item.
                hasLock = string.Equals( qitem.LockServerID, storageCenterId, StringComparison.InvariantCultureIgnoreCase );
            }

            _logger.LogDebug( "exit. {0} locked? {1}", qitem.id, hasLock );
            return hasLock;
        }

        /// <summary>
        /// Each call opens and disposes its own WebClient and uses the on-premise proxy when one is
        /// configured. With qitem set, the item's non-null public properties plus ItemID, qid and
        /// ItemBlob are sent via UploadValues, which posts a form; otherwise the URI is fetched
        /// with GET. An error flag in the envelope throws when throwExceptionOnError is true;
        /// otherwise it is logged as a warning and the envelope's value is still returned.
        /// </summary>
        private T GetQueueResponse<T>( string uri, QueueItem qitem = null, bool throwExceptionOnError = true )
        {
            _logger.LogDebug( "entry. {0}", uri );

            using ( var webClient = new WebClient() )
            {
                if ( OnPremise.IsProxyConfigured() )
                {
                    webClient.Proxy = OnPremise.GetProxyObject();
                }

                string resultJson;
                if ( qitem != null )
                {
                    // we are updating an item
                    var collection = GetPropertiesCollection( qitem );
                    collection.Add( "ItemID", qitem.id );
                    collection.Add( "qid", QueueId );
                    collection.Add( "ItemBlob", qitem.DataBlob );

                    resultJson = Encoding.UTF8.GetString( webClient.UploadValues( uri, collection ) );
                }
                else
                {
                    resultJson = webClient.DownloadString( uri );
                }

                var response = SafeJsonConverter.Deserialize<MeldaRixResponse<T>>( resultJson );

                if ( response.error )
                {
                    var message = uri + " | " + response.errorMessage;
                    if ( throwExceptionOnError )
                    {
                        throw new Exception( message );
                    }
                    else
                    {
                        _logger.LogWarning( message );
                    }
                }

                return response.value;
            }
        }

        /// <summary>
        /// Reflects over public instance properties, skips null ones and converts the rest to
        /// strings. For a QueueItem every property is a string, so values pass through unchanged,
        /// and id is sent under its own name as well as under ItemID.
        /// </summary>
        private static NameValueCollection GetPropertiesCollection( object o )
        {
            NameValueCollection collection = new NameValueCollection();
            PropertyInfo[] properties = o.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance );

            foreach ( PropertyInfo property in properties )
            {
                object value = property.GetValue( o );
                if ( value != null )
                {
                    collection.Add( property.Name, value.ToString() );
                }
            }

            return collection;
        }
    }

    /// <summary>
    /// Every queue response is deserialized into this envelope. The error flag and errorMessage
    /// drive GetQueueResponse's choice between throwing and warning.
    /// </summary>
    public class MeldaRixResponse<T>
    {
        public bool error { get; set; }
        public T value { get; set; }
        public string errorMessage { get; set; }
    }


    public class Queue
    {
        public string id { get; set; }
        public string name { get; set; }
        public string operation { get; set; }
    }

    /// <summary>
    /// The lock and retry timestamps hold DateTime tick counts as decimal strings, the form
    /// LockQueueItem writes.
    /// </summary>
    public class QueueItem
    {
        public string id { get; set; }
        public string operation { get; set; }

        public string CreateTimestamp { get; set; }
        public string LockTimestamp { get; set; }
        public string RetryTimeStamp { get; set; }
        public string LockServerID { get; set; }
        public string UserID { get; set; }
        public string ErrorCode { get; set; }
        public string DataBlob { get; set; }
        public string version { get; set; }
    }
}
