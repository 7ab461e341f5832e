/*
 * Serves a queue management API as an ASP.NET page: each request names an operation in the op
 * query parameter, and the page runs the matching handler. The handlers manage queues and the
 * items inside them. Each handler checks its required parameters, validates the queue and item
 * identifiers, calls a queue or item service, and writes a success or error response through
 * ApiHelper. Queue lists are cached in an in-memory cache provider. Create, update and delete
 * clear that cache so that a later list request rebuilds it from the service. Items are flattened
 * into CompoundResponse key/value sets, and the same mapping both shapes the output and builds the
 * JSON that item create and update send to storage.
 */
namespace StorageCenter.rest
{
    using global::MeldaRix.Api.Common;
    using global::MeldaRix.Libraries.Common.Caching;
    using global::MeldaRix.Libraries.Common.Models;
    using global::MeldaRix.Libraries.Filters;
    using global::MeldaRix.Libraries.StorageCenter;
    using global::MeldaRix.Libraries.StorageCenter.Utilities;
    using global::MeldaRix.StorageCenter.BusinessLogic;
    using global::MeldaRix.StorageCenter.BusinessLogic.Services.QueueServices;
    using global::MeldaRix.StorageCenter.BusinessLogic.Utils;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.UI;
    using Configuration = global::MeldaRix.StorageCenter.BusinessLogic.Configuration;

    /// <summary>
    /// A new page instance is built for each request, so the service and validator fields below are
    /// created fresh on every call; only QueueCache comes from the provider's shared Instance.
    /// </summary>
    public class RestQueue : System.Web.UI.Page
    {
        /// <summary>
        /// Holds the queue list under a fixed key; QueueListAsync fills it, and the create, update
        /// and delete handlers clear it.
        /// </summary>
        private readonly ICacheProvider QueueCache = InMemoryCacheProvider.Instance;
        private readonly ILogger<RestQueue> _logger = new MeldaRix.Libraries.Logging.SzcLogger<RestQueue>();
        private readonly IQueueUtility _queueUtility = new QueueUtility();
        private readonly IQueueService _queueService = new QueueService();
        private readonly IQueueItemService _queueItemService = new QueueItemService();
        private readonly IInputParameterValidator _inputParameterValidator = new InputParameterValidator();

        /// <summary>
        /// The op dispatch is not run here. It is queued with RegisterAsyncTask and runs when the
        /// page reaches its async point, so the handlers can await the services.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The handler runs as a page async task, so the page must be marked Async in its
            // directive. (PageTask gives it in the form Mono's System.Web also has.)
            RegisterAsyncTask(SCUtils.PageTask.Create(QueueServiceAsync));
        }

        /// <summary>
        /// Handles one request: applies the local-only restriction, reads op, and calls one
        /// handler. Any response body is written by that handler or by the default case.
        /// </summary>
        private async Task QueueServiceAsync()
        {
            // Deny access if disallowed by config and not local
            if (Configuration.QueueSDKRestricted && !HttpContext.Current.Request.IsLocal)
            {
                // Clearing first drops any output buffered so far, so the client gets only the
                // bare 403; the return keeps this method from going on if Response.End does not
                // stop execution.
                HttpContext.Current.Response.Clear();
                HttpContext.Current.Response.StatusCode = 403; // 403 = Access Forbidden
                HttpContext.Current.Response.End();
                return;
            }

            // Request.QueryString is used here, while the handlers read Request[...], which also
            // searches form fields, cookies and server variables.
            var op = Request.QueryString["op"];
            if (string.IsNullOrWhiteSpace(op))
            {
                // A missing or blank op ends the request without writing any body.
                return;
            }
            // Lowercasing makes op case-insensitive: op=GetQItem and op=getqitemS from the sample
            // URLs match "getqitem" and "getqitems".
            op = op.ToLower();

            // Only deleteqitem and countqitem call synchronous handlers; every other case awaits
            // its handler before the switch ends.
            switch (op)
            {
                case "list":
                    _logger.LogDebug("QueueService:: processing list request");
                    await QueueListAsync();
                    break;
                case "get":
                    _logger.LogDebug("QueueService:: processing get request");
                    await QueueGetAsync();
                    break;
                case "create":
                    _logger.LogDebug("QueueService:: processing create request");
                    await QueueCreateAsync();
                    break;
                case "update":
                    _logger.LogDebug("QueueService:: processing update request");
                    await QueueUpdateAsync();
                    break;
                case "delete":
                    _logger.LogDebug("QueueService:: processing delete request");
                    await QueueDeleteAsync();
                    break;
                case "getqitem":
                    _logger.LogDebug("QueueService:: processing getqitem request");
                    await QueueItemGetAsync();
                    break;
                case "getqitems":
                    _logger.LogDebug("QueueService:: processing getqitems request");
                    await QueueItemsGetAsync();
                    break;
                case "createqitem":
                    _logger.LogDebug("QueueService:: processing createqitem request");
                    await QueueItemCreateAsync();
                    break;
                case "updateqitem":
                    _logger.LogDebug("QueueService:: processing updateqitem request");
                    await QueueItemUpdateAsync();
                    break;
                case "deleteqitem":
                    _logger.LogDebug("QueueService:: processing deleteqitem request");
                    QueueItemDelete();
                    break;
                case "countqitem":
                    _logger.LogDebug("QueueService:: processing countqitem request");
                    QueueItemCount();
                    break;
                // The raw lowercased op is put into the error text, so the client sees exactly
                // which value was rejected.
                default:
                    _logger.LogDebug("QueueService:: received an Unsupported request '{Operation}'", op);
                    ApiHelper.WriteError("Unsupported operation '" + op + "'");
                    break;
            }
        }

        /// <summary>
        /// Returns every queue. The whole list is cached under one key, so a cache hit skips the
        /// service completely.
        /// </summary>
        private async Task QueueListAsync()
        {
            /* http://localhost:3100/Rest/Queue.aspx?op=list */

            // get from cache
            var queueList = QueueCache.Get<List<CompoundResponse>>("rest_queue_QueueList");
            // A null from the cache means a miss or an expired entry; only then is the service
            // called and the result stored with the TTL given by the queue utility.
            if (queueList == null)
            {
                var queues = await _queueService.GetListAsync();
                // Only a null result counts as "not found". An empty collection is cached and
                // returned as an empty Queue array.
                if (queues == null)
                {
                    ApiHelper.WriteError("No Queues found");
                    return;
                }

                queueList = new List<CompoundResponse>();
                queueList.AddRange(queues.Select(QueueToCompoundResponse));

                // put in the cache for faster subsequent access
                QueueCache.Set("rest_queue_QueueList", queueList, _queueUtility.GetQueueCacheTTL());
            }

            // Both the cached path and the fresh path end here, so the response shape is the same
            // either way.
            ApiHelper.WriteSuccessCompoundArray(
                "Queue",
                queueList.ToArray()
            );
        }

        /// <summary>
        /// Returns one queue as a one-element Queue array, so clients can handle get and list
        /// responses the same way.
        /// </summary>
        private async Task QueueGetAsync()
        {
            /* http://localhost:3100/Rest/Queue.aspx?op=get&qId=queueName */

            ApiUtils.RequireParams("qid");
            // Request[...] keys compare case-insensitively, which is why qId in the sample URL
            // matches "qid".
            var queueId = ApiUtils.TrimParam(Request["qid"], "qid", false);

            if (!IsInputParamsValid(queueId))
            {
                return;
            }

            // get from cache
            var cacheKey = "rest_queue_GetQueueById_" + queueId;
            // The key includes the queue id, for example "rest_queue_GetQueueById_orders" for
            // qid=orders, so each queue has its own cache slot.
            var queueList = QueueCache.Get<List<CompoundResponse>>(cacheKey);
            if (queueList == null)
            {
                // On a miss the queue is loaded from the service; a null result ends the request
                // with a not-found error.
                var queue = await _queueService.GetByIdAsync(queueId);
                if (queue == null)
                {
                    ApiHelper.WriteError("Queue " + queueId + " not found");
                    return;
                }

                queueList = new List<CompoundResponse>
                {
                    QueueToCompoundResponse(queue)
                };
            }

            ApiHelper.WriteSuccessCompoundArray(
                "Queue",
                queueList.ToArray()
            );
        }

        /// <summary>
        /// Requires qid, name and operation. The queue id is checked by the validator before name
        /// and operation are read.
        /// </summary>
        private async Task QueueCreateAsync()
        {
            /* http://localhost:3100/Rest/Queue.aspx?op=create&qId=queueName&name=name&operation=upload */

            ApiUtils.RequireParams("qid", "name", "operation");
            var queueId = ApiUtils.TrimParam(Request["qid"], "qid", false);
            if (!IsInputParamsValid(queueId))
            {
                return;
            }

            var queueName = ApiUtils.TrimParam(Request["name"], "name", false);
            var queueOperation = ApiUtils.TrimParam(Request["operation"], "operation", false);

            // The cache is cleared before the service call and whatever the call returns, so even
            // a failed create leaves the next list or get to reload from the service.
            QueueCache.ClearAll();

            // The service reports failure by returning null; any non-null result counts as a
            // successful create.
            if (await _queueService.CreateAsync(queueId, queueName, queueOperation) == null)
            {
                ApiHelper.WriteError("Queue " + queueId + " not created");
            }
            else
            {
                ApiHelper.WriteSuccess("Queue " + queueId + " created");
            }
        }

        /// <summary>
        /// Has the same parameters, validation and cache clearing as create; only the service call
        /// and the messages differ.
        /// </summary>
        private async Task QueueUpdateAsync()
        {
            /* http://localhost:3100/Rest/Queue.aspx?op=update&qId=queueName&name=name&operation=upload */

            ApiUtils.RequireParams("qid", "name", "operation");
            var queueId = ApiUtils.TrimParam(Request["qid"], "qid", false);
            if (!IsInputParamsValid(queueId))
            {
                return;
            }

            var queueName = ApiUtils.TrimParam(Request["name"], "name", false);
            var queueOperation = ApiUtils.TrimParam(Request["operation"], "operation", false);

            QueueCache.ClearAll();

            if (await _queueService.UpdateAsync(queueId, queueName, queueOperation) == null)
            {
                ApiHelper.WriteError("Queue " + queueId + " could not be updated");
            }
            else
            {
                ApiHelper.WriteSuccess("Queue " + queueId + " updated");
            }
        }

        /// <summary>
        /// Unlike create and update, DeleteAsync returns a bool, and that bool alone chooses the
        /// success or error message.
        /// </summary>
        private async Task QueueDeleteAsync()
        {
            /* http://localhost:3100/Rest/Queue.aspx?op=delete&qId=queueName */

            ApiUtils.RequireParams("qid");
            var queueId = ApiUtils.TrimParam(Request["qid"], "qid", false);
            if (!IsInputParamsValid(queueId))
            {
                return;
            }

            QueueCache.ClearAll();

            if (await _queueService.DeleteAsync(queueId))
            {
                ApiHelper.WriteSuccess("Queue " + queueId + " deleted");
            }
            else
            {
                ApiHelper.WriteError("Queue " + queueId + " could not be deleted");
            }
        }

        /// <summary>
        /// Returns a single item as one compound object rather than an array, unlike the get of a
        /// queue.
        /// </summary>
        private async Task QueueItemGetAsync()
        {
            /*http://localhost:3100/Rest/Queue.aspx?op=GetQItem&qId=queueName&itemID=qItemID */
            ApiUtils.RequireParams("qid", "itemID");

            var queueId = ApiUtils.TrimParam(Request["qid"], "qid", false);
            var itemId = ApiUtils.TrimParam(Request["itemID"], "itemID", false);
            // Both ids are checked before the service is called; the first invalid one writes a
            // PARAMETER_INCORRECT error and stops the request.
            if (!IsInputParamsValid(queueId, itemId))
            {
                return;
            }

            var item = await _queueItemService.GetAsync(queueId, itemId);
            if (item == null)
            {
                ApiHelper.WriteError("Item " + itemId + " not found in Queue " + queueId);
                return;
            }

            ApiHelper.WriteSuccessCompound(
                    QueueItemToCompoundResponse(item)
            );
        }

        /// <summary>
        /// Lists items of one queue. Only qid is required; the search pattern and TopNumber are
        /// optional and passed to the service unchanged.
        /// </summary>
        private async Task QueueItemsGetAsync()
        {
            /* http://localhost:3100/Rest/Queue.aspx?op=getqitemS&qId=queueName&searchpattern=item-creationtimestamp-mid&itemID=qItemID */
            ApiUtils.RequireParams("qid");

            var queueId = ApiUtils.TrimParam(Request["qid"], "qid", false);
            if (!IsInputParamsValid(queueId))
            {
                return;
            }

            // optional params
            var searchPattern = ApiUtils.TrimParam(ApiUtils.GetOptional("searchpattern", ""), "searchpattern", true);
            // TopNumber defaults to 0 when absent, and that 0 is passed to GetItemsAsync as is.
            var topNumber = ApiUtils.GetOptional("TopNumber", 0);

            var items = await _queueItemService.GetItemsAsync(queueId, searchPattern, topNumber);
            if (items == null)
            {
                ApiHelper.WriteError("No items found in Queue " + queueId);
                return;
            }

            var itemResponses = new List<CompoundResponse>();
            itemResponses.AddRange(items.Select(QueueItemToCompoundResponse));

            ApiHelper.WriteSuccessCompoundArray(
                "QueueItem",
                itemResponses.ToArray()
            );
        }

        /// <summary>
        /// Builds a new item from request values, serialises it with the same mapping used for
        /// output, and asks the service to store it under the queue and item ids.
        /// </summary>
        private async Task QueueItemCreateAsync()
        {
            /* http://localhost:3100/Rest/Queue.aspx?op=createqitem&qId=queueName&itemID=qItemID&createTimeStamp=0124556&operation=copy&ErrorMsg=none&ErrorCode=none&ItemBlob=b64569&userId=293874 */

            ApiUtils.RequireParams("qid", "itemID", "Operation", "CreateTimeStamp", "ErrorCode", "ItemBlob");
            var queueId = ApiUtils.TrimParam(Request["qid"], "qid", false);
            var itemId = ApiUtils.TrimParam(Request["itemID"], "itemID", false);
            if (!IsInputParamsValid(queueId, itemId))
            {
                return;
            }

            // LockTimeStamp and RetryTimeStamp both copy CreateTimeStamp, LockServerID starts as
            // "none" and Version as "1". For example, createTimeStamp=0124556 gives all three
            // timestamps the value 0124556.
            var sfQItem = new MeldaRixApiV1QItem
            {
                QItemID = itemId,
                QId = queueId,
                SourceOpr = ApiUtils.TrimParam(Request["Operation"], "operation", false),
                CreateTimeStamp = ApiUtils.TrimParam(Request["CreateTimeStamp"], "CreateTimeStamp", false),
                LockTimeStamp = ApiUtils.TrimParam(Request["CreateTimeStamp"], "CreateTimeStamp", false),
                LockServerID = "none",
                UserID = ApiUtils.TrimParam(
                        ApiUtils.GetOptional("UserID", ""),
                        "UserID",
                        true),
                ItemBlob = Request["ItemBlob"],
                ErrorCode = ApiUtils.TrimParam(Request["ErrorCode"], "ErrorCode", false),
                ErrorMsg = ApiUtils.TrimParam(
                        ApiUtils.GetOptional("ErrorMsg", string.Empty),
                        "ErrorMsg",
                        true),
                RetryTimeStamp = ApiUtils.TrimParam(
                    Request["CreateTimeStamp"], "CreateTimeStamp", false),
                Version = "1"
            };

            // The stored JSON uses the response key names, for example "DataBlob" for ItemBlob and
            // "operation" for SourceOpr, so renaming a key in QueueItemToCompoundResponse also
            // changes the stored format.
            var qItem = ApiHelper.ConvertSuccessSingleToJson(
                QueueItemToCompoundResponse(sfQItem));

            // A false result covers both failure cases named in the message: the queue does not
            // exist, or the item id is already present.
            var success = await _queueItemService.CreateAsync(qItem, queueId, itemId);
            if (success)
            {
                ApiHelper.WriteSuccess("Item " + sfQItem.QItemID + " created in Queue " + sfQItem.QId);
            }
            else
            {
                ApiHelper.WriteError("Queue " + sfQItem.QId + " not found or item " + sfQItem.QItemID + " already exists in queue");
            }
        }

        /// <summary>
        /// Replaces every field of the item with the request values. The stored record is not read
        /// first, so all listed parameters are required.
        /// </summary>
        private async Task QueueItemUpdateAsync()
        {
            /* updates only values specified in the update query */

            /*http://localhost:43031/Rest/Queue.aspx?op=UpdateQItem&qId=QueueNamefirst&itemID=qitemname9876&createTimeStamp=number&lockTimeStamp=number&lockServerID=none&errorCode=none&errorMsg=none&operation=copy&userId=234&ItemBlob=b64569&retryTimeStamp=987654666&version=1 */

            ApiUtils.RequireParams("qid", "itemID", "Operation", "CreateTimeStamp",
                "LockTimeStamp", "LockServerID", "ErrorCode", "RetryTimeStamp", "ItemBlob", "Version");
            var queueId = ApiUtils.TrimParam(Request["qid"], "qid", false);
            var itemId = ApiUtils.TrimParam(Request["itemID"], "itemID", false);
            if (!IsInputParamsValid(queueId, itemId))
            {
                return;
            }

            // This is the version the client last saw. It is sent unchanged to UpdateAsync as the
            // expected version, while the item stores the next one.
            var version = ApiUtils.TrimParam(Request["Version"], "Version", false);

            var sfQItem = new MeldaRixApiV1QItem
            {
                QItemID = itemId,
                QId = queueId,
                SourceOpr = ApiUtils.TrimParam(Request["Operation"], "Operation", false),
                CreateTimeStamp = ApiUtils.TrimParam(Request["CreateTimeStamp"], "CreateTimeStamp", false),
                LockTimeStamp = ApiUtils.TrimParam(Request["LockTimeStamp"], "LockTimeStamp", false),
                LockServerID = ApiUtils.TrimParam(Request["LockServerID"], "LockServerID", false),
                UserID = ApiUtils.TrimParam(
                    ApiUtils.GetOptional("UserID", ""),
                        "UserID",
                        true),
                ItemBlob = Request["ItemBlob"],
                ErrorCode = ApiUtils.TrimParam(Request["ErrorCode"], "ErrorCode", false),
                ErrorMsg = ApiUtils.TrimParam(
                        ApiUtils.GetOptional("ErrorMsg", string.Empty),
                        "ErrorMsg",
                        true),
                RetryTimeStamp = ApiUtils.TrimParam(Request["RetryTimeStamp"], "RetryTimeStamp", false),
                Version = (int.Parse(version) + 1).ToString(),
            };

            var qItem = ApiHelper.ConvertSuccessSingleToJson(
                QueueItemToCompoundResponse(sfQItem));

            // The lock server id, the lock timestamp and the previous version go to the service
            // beside the JSON. A false result gives one generic error, whatever the cause.
            var success = await _queueItemService.UpdateAsync(
                   qItem,
                   queueId,
                   itemId,
                   sfQItem.LockServerID,
                   sfQItem.LockTimeStamp,
                   version);
            if (success)
            {
                ApiHelper.WriteSuccess("Item " + sfQItem.QItemID + " in Queue " + sfQItem.QId + " updated");
            }
            else
            {
                ApiHelper.WriteError("Error updating item " + sfQItem.QItemID + " in the Queue " + sfQItem.QId);
            }
        }

        /// <summary>
        /// Runs synchronously. A false result from Delete gives an error without telling a missing
        /// item apart from a failed delete.
        /// </summary>
        private void QueueItemDelete()
        {
            /* http://localhost:3100/Rest/Queue.aspx?op=deleteqitem&qId=queueName&itemID=qItemID */

            ApiUtils.RequireParams("qid", "itemID");
            var queueId = ApiUtils.TrimParam(Request["qid"], "qid", false);
            var itemId = ApiUtils.TrimParam(Request["itemID"], "itemID", false);
            if (!IsInputParamsValid(queueId, itemId))
            {
                return;
            }

            if (_queueItemService.Delete(queueId, itemId))
            {
                ApiHelper.WriteSuccess("Item " + itemId + " in Queue " + queueId + " deleted");
            }
            else
            {
                ApiHelper.WriteError("Item " + itemId + " in Queue " + queueId + " could not be deleted");
            }
        }

        /// <summary>
        /// Writes the item count of a queue as the bare success message.
        /// </summary>
        private void QueueItemCount()
        {
            /* http://localhost:3100/Rest/Queue.aspx?op=countqitem&qId=queueName */

            ApiUtils.RequireParams("qid");
            var queueId = ApiUtils.TrimParam(Request["qid"], "qid", false);
            if (!IsInputParamsValid(queueId))
            {
                return;
            }

            var count = _queueItemService.GetItemsCount(queueId);
            // A negative count means the queue was not found. Zero is a valid result, so an empty
            // queue answers "0".
            if (count >= 0)
            {
                ApiHelper.WriteSuccess(count.ToString());
            }
            else
            {
                ApiHelper.WriteError("Queue " + queueId + " not found");
            }
        }

        #region utilities

        /// <summary>
        /// Queue responses carry exactly three keys: id, name and operation.
        /// </summary>
        private CompoundResponse QueueToCompoundResponse(MeldaRixApiV1Queue queue)
        {
            var cr = new CompoundResponse();
            cr.Add("id", queue.Id); // queueId
            cr.Add("name", queue.Name);
            cr.Add("operation", queue.Operation); // operation
            return cr;
        }

        /// <summary>
        /// Key casing is mixed and must stay as it is: clients read these names, and create and
        /// update store JSON built from them.
        /// </summary>
        private CompoundResponse QueueItemToCompoundResponse(MeldaRixApiV1QItem item)
        {
            var cr = new CompoundResponse();
            cr.Add("id", item.QItemID);
            cr.Add("operation", item.SourceOpr);
            cr.Add("CreateTimestamp", item.CreateTimeStamp);
            cr.Add("LockTimestamp", item.LockTimeStamp);
            cr.Add("LockServerID", item.LockServerID);
            cr.Add("UserID", item.UserID);
            cr.Add("ErrorCode", item.ErrorCode);
            cr.Add("ErrorMsg", item.ErrorMsg);
            cr.Add("RetryTimeStamp", item.RetryTimeStamp);
            cr.Add("DataBlob", item.ItemBlob);

            cr.Add("version", item.Version);
            return cr;
        }
        /// <summary>
        /// Wraps the single id in a one-entry map so that all checks go through the dictionary
        /// overload.
        /// </summary>
        private bool IsInputParamsValid(string queueId)
        {
            return IsInputParamsValid(new Dictionary<string, QueueParameter>()
            {
                [queueId] = QueueParameter.qId
            });
        }
        /// <summary>
        /// The map is built with indexer assignments, so each id string becomes a key and its value
        /// says which rule applies to it.
        /// </summary>
        private bool IsInputParamsValid(string queueId, string itemId)
        {
            return IsInputParamsValid(new Dictionary<string, QueueParameter>()
            {
                [queueId] = QueueParameter.qId,
                [itemId] = QueueParameter.itemID
            });
        }
        /// <summary>
        /// Checks each entry against the rule its QueueParameter names. It stops at the first
        /// failure, writes one PARAMETER_INCORRECT error naming that parameter, and returns false,
        /// so the caller must return without writing anything more.
        /// </summary>
        private bool IsInputParamsValid(Dictionary<string, QueueParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                switch (parameter.Value)
                {
                    case QueueParameter.qId:
                        if (!_inputParameterValidator.IsQueueIdValid(parameter.Key))
                        {
                            ApiHelper.WriteError(ApiErrorCode.PARAMETER_INCORRECT,
                                $"Invalid request; incorrect '{parameter.Value}'.");
                            return false;
                        }
                        break;
                    case QueueParameter.itemID:
                        if (!_inputParameterValidator.IsItemIdValid(parameter.Key))
                        {
                            ApiHelper.WriteError(ApiErrorCode.PARAMETER_INCORRECT,
                                $"Invalid request; incorrect '{parameter.Value}'.");
                            return false;
                        }
                        break;
                }
            }
            return true;
        }

        #endregion
    }
}
