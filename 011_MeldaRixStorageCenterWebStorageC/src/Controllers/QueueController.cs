/*
 * Serves a single REST endpoint that lists, reads, creates, updates and deletes queues and the
 * items inside them, picking the action from the "op" query value. Handle gates each request by
 * locality, then by method and content type through QueueRequestPolicy, and then hands it to one
 * private handler per operation. Every handler checks its parameters, validates identifiers
 * through ValidateInputParams, calls the queue or queue-item service and formats the outcome
 * through the shared response helpers. Queue reads go through an in-memory cache that the queue
 * write handlers clear in full before they change anything. Failures are carried in the body of an
 * OK result, not as an HTTP error status.
 */
using Microsoft.AspNetCore.Mvc;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common.Caching;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.BusinessLogic.Services.QueueServices;
using MeldaRix.StorageCenter.BusinessLogic.Utils;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using MeldaRix.StorageCenter.Web.StorageCenter.Model;
using MeldaRix.StorageCenter.Web.StorageCenter.Model.Queue;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Controllers
{
    /// <summary>
    /// Dispatcher for queue and queue-item operations; all state between requests lives in the
    /// cache provider and the injected services, not in this class.
    /// </summary>
    [ApiController]
    public class QueueController
    {
        private readonly IHttpContextWrapper _httpContext;
        /// <summary>
        /// Taken from the static Instance property rather than injected, so it holds queue list and
        /// per-queue entries under keys prefixed "rest_queue_".
        /// </summary>
        private readonly ICacheProvider QueueCache = InMemoryCacheProvider.Instance;
        private readonly IQueueUtility _queueUtility;
        private readonly IQueueService _queueService;
        private readonly IQueueItemService _queueItemService;
        private readonly IInputParameterValidator _inputParameterValidator;
        private readonly ILogger<QueueController> _logger;

        /// <summary>
        /// Rejects any null dependency at construction, so the handlers can use every field without
        /// null checks.
        /// </summary>
        public QueueController(IQueueUtility queueUtility, IQueueService queueService, IQueueItemService queueItemService, IInputParameterValidator inputParameterValidator, IHttpContextWrapper httpContext, ILogger<QueueController> logger)
        {
            _queueUtility = queueUtility ?? throw new ArgumentNullException(nameof(queueUtility));
            _queueService = queueService ?? throw new ArgumentNullException(nameof(queueService));
            _queueItemService = queueItemService ?? throw new ArgumentNullException(nameof(queueItemService));
            _inputParameterValidator = inputParameterValidator ?? throw new ArgumentNullException(nameof(inputParameterValidator));
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #region Request Handler

        /// <summary>
        /// Accepts GET and POST at the same route; which method a given operation may use is
        /// decided later by QueueRequestPolicy, not by these attributes.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("~/rest/queue.aspx")]
        public async Task<IResult> Handle()
        {
            // Runs before any parameter is read, so a refused caller learns nothing about which
            // operations exist.
            if (!IsAllowed())
            { return ApiResult.Forbid(); }

            // Lower-casing makes the operation match case-insensitive, so "GetQItem" and
            // "getqitem" reach the same case below.
            string operation = _httpContext.Request.Query["op"].FirstOrDefault()?.ToLower();
            // A request with no operation, or only whitespace, gets a plain success with no body
            // and no work done.
            if (string.IsNullOrWhiteSpace(operation))
            { return ApiResult.Ok(); }

            // The policy sees the operation together with the HTTP method and content type, and
            // its verdict is checked before the output format is even read.
            var decision = QueueRequestPolicy.Evaluate(operation, _httpContext.Request.HttpMethod, _httpContext.Request.ContentType);

            if (decision == QueueRequestDecision.MethodNotAllowed)
            {
                // The status code and Allow header are written straight to the response, and
                // DoNothing keeps the result from overwriting them.
                _httpContext.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                _httpContext.Response.AppendHeader("Allow", "POST");
                return ApiResult.DoNothing();
            }

            if (decision == QueueRequestDecision.UnsupportedMediaType)
            {
                _httpContext.Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
                return ApiResult.DoNothing();
            }

            // Read once here and passed to every handler, so success and error bodies of one
            // request share the same format.
            var outputFormat = ApiHelper.GetOutputFormat();

            switch (operation)
            {
                case "list":
                    _logger.LogDebug("QueueService:: processing list request");
                    return await QueueListAsync(outputFormat);

                case "get":
                    _logger.LogDebug("QueueService:: processing get request");
                    return await QueueGetAsync(outputFormat);

                case "create":
                    _logger.LogDebug("QueueService:: processing create request");
                    return await QueueCreateAsync(outputFormat);

                case "update":
                    _logger.LogDebug("QueueService:: processing update request");
                    return await QueueUpdateAsync(outputFormat);

                case "delete":
                    _logger.LogDebug("QueueService:: processing delete request");
                    return await QueueDeleteAsync(outputFormat);

                case "getqitem":
                    _logger.LogDebug("QueueService:: processing getqitem request");
                    return await QueueItemGetAsync(outputFormat);

                case "getqitems":
                    _logger.LogDebug("QueueService:: processing getqitems request");
                    return await QueueItemsGetAsync(outputFormat);

                case "createqitem":
                    _logger.LogDebug("QueueService:: processing createqitem request");
                    return await QueueItemCreateAsync(outputFormat);

                case "updateqitem":
                    _logger.LogDebug("QueueService:: processing updateqitem request");
                    return await QueueItemUpdateAsync(outputFormat);

                case "deleteqitem":
                    _logger.LogDebug("QueueService:: processing deleteqitem request");
                    // Delete and count call synchronous service methods, so they are returned
                    // directly without await.
                    return QueueItemDelete(outputFormat);

                case "countqitem":
                    _logger.LogDebug("QueueService:: processing countqitem request");
                    return QueueItemCount(outputFormat);
                // Unknown operations are echoed back in the error text, after lower-casing, inside
                // an OK result carrying the general error code.
                default:
                    _logger.LogDebug("QueueService:: received an Unsupported request '{Operation}'", operation);
                    return ErrorResponse(outputFormat, "Unsupported operation '" + operation + "'");
            }

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// With QueueSDKRestricted off every caller passes; with it on, only requests the wrapper
        /// reports as local pass.
        /// </summary>
        private bool IsAllowed()
        {
            return !Configuration.QueueSDKRestricted || _httpContext.Request.IsLocal;
        }

        #region Queues

        /// <summary>
        /// Returns all queues, served from the cache when an entry exists, otherwise loaded from
        /// the service and then cached for the TTL given by the queue utility.
        /// </summary>
        private async Task<IResult> QueueListAsync(OutputFormat outputFormat)
        {
            var queues = QueueCache.Get<List<CompoundResponse>>("rest_queue_QueueList");

            // A cache miss and an entry that has expired both come back as null here and lead to a
            // reload.
            if (queues == null)
            {
                var allQueues = await _queueService.GetListAsync();

                // A null service result is answered as an error and nothing is cached, so the next
                // call asks the service again; an empty list is cached and returned as an empty
                // array.
                if (allQueues == null)
                {
                    return ErrorResponse(outputFormat, "No Queues found");
                }

                queues = new List<CompoundResponse>();
                queues.AddRange(allQueues.Select(QueueToCompoundResponse));

                QueueCache.Set("rest_queue_QueueList", queues, _queueUtility.GetQueueCacheTTL());
            }
            return SuccessCompoundResponse(outputFormat, "Queue", queues.ToArray());
        }

        /// <summary>
        /// Fetches one queue by the "qid" request parameter, validated before it is used to build a
        /// cache key or query the service.
        /// </summary>
        private async Task<IResult> QueueGetAsync(OutputFormat outputFormat)
        {
            ApiUtils.RequireParams("qid");
            string queueId = ApiUtils.TrimParam(_httpContext.Request["qid"], "qid");

            var validationResult = ValidateInputParams(queueId);
            if (!validationResult.IsSuccess)
            { return BadRequestResponse(outputFormat, validationResult.Message); }

            // Looks for a per-queue entry whose key ends in the trimmed queue id, such as
            // "rest_queue_GetQueueById_orders" for qid "orders".
            var queue = QueueCache.Get<List<CompoundResponse>>("rest_queue_GetQueueById_" + queueId);

            if (queue == null)
            {
                var q = await _queueService.GetByIdAsync(queueId);
                if (q == null)
                {
                    return ErrorResponse(outputFormat, "Queue " + queueId + " not found");
                }

                // Wrapped in a one-element list so a hit and a miss share the same array-shaped
                // "Queue" response.
                queue = new List<CompoundResponse> { QueueToCompoundResponse(q) };
            }

            return SuccessCompoundResponse(outputFormat, "Queue", queue);
        }

        /// <summary>
        /// Creates a queue from the form fields qid, name and operation, all required to be
        /// non-empty.
        /// </summary>
        private async Task<IResult> QueueCreateAsync(OutputFormat outputFormat)
        {
            RequireFormParams("qid", "name", "operation");

            var form = _httpContext.Request.Form;
            string queueId = ApiUtils.TrimParam(form["qid"], "qid");
            var validationResult = ValidateInputParams(queueId);
            if (!validationResult.IsSuccess)
            { return BadRequestResponse(outputFormat, validationResult.Message); }

            string name = ApiUtils.TrimParam(form["name"], "name");
            string operation = ApiUtils.TrimParam(form["operation"], "operation");

            // Clears the whole cache, not just the list entry, before the write, so both the list
            // and any per-queue entries are reloaded afterwards even when creation fails.
            QueueCache.ClearAll();

            var sfQueue = await _queueService.CreateAsync(queueId, name, operation);

            // The service signals failure with null, and the handler reports it with no further
            // detail.
            if (sfQueue == null)
            {
                return ErrorResponse(outputFormat, "Queue " + queueId + " not created");
            }

            return SuccessResponse(outputFormat, "Queue " + queueId + " created");

        }

        /// <summary>
        /// Same flow as creation: required form fields, id validation, full cache clear, then the
        /// service call, with null read as failure.
        /// </summary>
        private async Task<IResult> QueueUpdateAsync(OutputFormat outputFormat)
        {
            RequireFormParams("qid", "name", "operation");
            var form = _httpContext.Request.Form;
            string queueId = ApiUtils.TrimParam(form["qid"], "qid");
            var validationResult = ValidateInputParams(queueId);
            if (!validationResult.IsSuccess)
            { return BadRequestResponse(outputFormat, validationResult.Message); }

            string name = ApiUtils.TrimParam(form["name"], "name");
            string operation = ApiUtils.TrimParam(form["operation"], "operation");

            QueueCache.ClearAll();

            var sfQueue = await _queueService.UpdateAsync(queueId, name, operation);

            if (sfQueue == null)
            {
                return ErrorResponse(outputFormat, "Queue " + queueId + " could not be updated");
            }

            return SuccessResponse(outputFormat, "Queue " + queueId + " updated");

        }

        /// <summary>
        /// Deletes a queue named by the form field qid; the service returns a bool and the cache is
        /// cleared before the outcome is known.
        /// </summary>
        private async Task<IResult> QueueDeleteAsync(OutputFormat outputFormat)
        {
            RequireFormParams("qid");
            var form = _httpContext.Request.Form;
            string queueId = ApiUtils.TrimParam(form["qid"], "qid");
            var validationResult = ValidateInputParams(queueId);
            if (!validationResult.IsSuccess)
            { return BadRequestResponse(outputFormat, validationResult.Message); }

            QueueCache.ClearAll();

            var deleted = await _queueService.DeleteAsync(queueId);

            if (deleted)
            {
                return SuccessResponse(outputFormat, "Queue " + queueId + " deleted");
            }

            return ErrorResponse(outputFormat, "Queue " + queueId + " could not be deleted");

        }

        #endregion

        #region QueueItems

        /// <summary>
        /// Reads one item by "qid" and "itemID" request parameters; both are validated together and
        /// the first invalid one decides the error text.
        /// </summary>
        private async Task<IResult> QueueItemGetAsync(OutputFormat outputFormat)
        {
            ApiUtils.RequireParams("qid", "itemID");
            string queueId = ApiUtils.TrimParam(_httpContext.Request["qid"], "qid");
            string itemId = ApiUtils.TrimParam(_httpContext.Request["itemID"], "itemID");

            var validationResult = ValidateInputParams(queueId, itemId);
            if (!validationResult.IsSuccess)
            { return BadRequestResponse(outputFormat, validationResult.Message); }

            MeldaRixApiV1QItem item = await _queueItemService.GetAsync(queueId, itemId);

            if (item == null)
            {
                return ErrorResponse(outputFormat, "Item " + itemId + " not found in Queue " + queueId);
            }

            // A single item is returned as one flat multi-value structure, not as an array, unlike
            // the list calls.
            return SuccessCompoundResponse(outputFormat, QueueItemToCompoundResponse(item));
        }

        /// <summary>
        /// Lists items of a queue, optionally filtered by "searchpattern" (default empty) and
        /// limited by "TopNumber" (default 0); both are passed to the service unchanged after
        /// trimming.
        /// </summary>
        private async Task<IResult> QueueItemsGetAsync(OutputFormat outputFormat)
        {
            ApiUtils.RequireParams("qid");
            string queueId = ApiUtils.TrimParam(_httpContext.Request["qid"], "qid");
            var validationResult = ValidateInputParams(queueId);
            if (!validationResult.IsSuccess)
            { return BadRequestResponse(outputFormat, validationResult.Message); }

            string searchPattern = ApiUtils.TrimParam(ApiUtils.GetOptional("searchpattern", string.Empty), "searchpattern", true);
            int topNumber = ApiUtils.GetOptional("TopNumber", 0);
            List<MeldaRixApiV1QItem> items = await _queueItemService.GetItemsAsync(queueId, searchPattern, topNumber);

            // Only a null result is an error; an empty list yields a success with zero "QueueItem"
            // entries.
            if (items == null)
            {
                return ErrorResponse(outputFormat, "No items found in Queue " + queueId);
            }

            List<CompoundResponse> result = new List<CompoundResponse>();
            result.AddRange(items.Select(QueueItemToCompoundResponse));
            return SuccessCompoundResponse(outputFormat, "QueueItem", result.ToArray());
        }

        /// <summary>
        /// Builds a new item from form fields; UserID and ErrorMsg are optional and default to
        /// empty, while the six listed fields must be non-empty.
        /// </summary>
        private async Task<IResult> QueueItemCreateAsync(OutputFormat outputFormat)
        {
            RequireFormParams(
                "qid",
                "itemID",
                "Operation",
                "CreateTimeStamp",
                "ErrorCode",
                "ItemBlob");

            var form = _httpContext.Request.Form;
            string queueId = ApiUtils.TrimParam(form["qid"], "qid");
            string itemId = ApiUtils.TrimParam(form["itemID"], "itemID");

            var validationResult = ValidateInputParams(queueId, itemId);
            if (!validationResult.IsSuccess)
            { return BadRequestResponse(outputFormat, validationResult.Message); }

            // CreateTimeStamp is copied into the lock and retry timestamps, LockServerID starts as
            // "none" and Version starts at "1"; ItemBlob is kept untrimmed.
            MeldaRixApiV1QItem sfQItem = new MeldaRixApiV1QItem
            {
                QItemID = itemId,
                QId = queueId,
                SourceOpr = ApiUtils.TrimParam(form["Operation"], "operation"),
                CreateTimeStamp = ApiUtils.TrimParam(form["CreateTimeStamp"], "CreateTimeStamp"),
                LockTimeStamp = ApiUtils.TrimParam(form["CreateTimeStamp"], "CreateTimeStamp"),
                LockServerID = "none",
                UserID = ApiUtils.TrimParam(form["UserID"] ?? string.Empty, "UserID", true),
                ItemBlob = form["ItemBlob"],
                ErrorCode = ApiUtils.TrimParam(form["ErrorCode"], "ErrorCode"),
                ErrorMsg = ApiUtils.TrimParam(form["ErrorMsg"] ?? string.Empty, "ErrorMsg", true),
                RetryTimeStamp = ApiUtils.TrimParam(form["CreateTimeStamp"], "CreateTimeStamp"),
                Version = "1"
            };

            // Convert Item to Json
            string inputJson = ApiHelper.ConvertSuccessSingleToJson(QueueItemToCompoundResponse(sfQItem));
            // The item goes to the service as JSON built from the same key set that reads return,
            // such as "DataBlob" and "version", with queue and item ids passed separately because
            // the JSON holds no queue id.
            var inserted = await _queueItemService.CreateAsync(inputJson, queueId, itemId);
            if (inserted)
            {
                return SuccessResponse(outputFormat, "Item " + sfQItem.QItemID + " created in Queue " + sfQItem.QId);
            }

            // A false result is reported with one message covering both a missing queue and an
            // existing item, since the bool cannot tell them apart.
            return ErrorResponse(outputFormat, $"Queue {sfQItem.QId} not found or item {sfQItem.QItemID} already exists in queue");
        }

        /// <summary>
        /// Replaces an item with the posted fields; unlike creation, every timestamp, LockServerID
        /// and Version must be supplied by the caller.
        /// </summary>
        private async Task<IResult> QueueItemUpdateAsync(OutputFormat outputFormat)
        {
            RequireFormParams(
                "qid",
                "itemID",
                "Operation",
                "CreateTimeStamp",
                "LockTimeStamp",
                "LockServerID",
                "ErrorCode",
                "RetryTimeStamp",
                "ItemBlob",
                "Version");

            var form = _httpContext.Request.Form;
            string queueId = ApiUtils.TrimParam(form["qid"], "qid");
            string itemId = ApiUtils.TrimParam(form["itemID"], "itemID");

            var validationResult = ValidateInputParams(queueId, itemId);
            if (!validationResult.IsSuccess)
            { return BadRequestResponse(outputFormat, validationResult.Message); }

            // Kept as posted, because the stored item gets the next version while the service
            // still receives this one.
            string version = ApiUtils.TrimParam(form["Version"], "Version");

            // Version is incremented: a posted "3" is stored as "4"; a non-numeric or out-of-range
            // value makes int.Parse throw rather than return an error body.
            MeldaRixApiV1QItem sfQItem = new MeldaRixApiV1QItem
            {
                QItemID = itemId,
                QId = queueId,
                SourceOpr = ApiUtils.TrimParam(form["Operation"], "Operation"),
                CreateTimeStamp = ApiUtils.TrimParam(form["CreateTimeStamp"], "CreateTimeStamp"),
                LockTimeStamp = ApiUtils.TrimParam(form["LockTimeStamp"], "LockTimeStamp"),
                LockServerID = ApiUtils.TrimParam(form["LockServerID"], "LockServerID"),
                UserID = ApiUtils.TrimParam(form["UserID"] ?? string.Empty, "UserID", true),
                ItemBlob = form["ItemBlob"],
                ErrorCode = ApiUtils.TrimParam(form["ErrorCode"], "ErrorCode"),
                ErrorMsg = ApiUtils.TrimParam(form["ErrorMsg"] ?? string.Empty, "ErrorMsg", true),
                RetryTimeStamp = ApiUtils.TrimParam(form["RetryTimeStamp"], "RetryTimeStamp"),
                Version = (int.Parse(version) + 1).ToString()
            };


            // Convert Item to Json
            string inputJson = ApiHelper.ConvertSuccessSingleToJson(QueueItemToCompoundResponse(sfQItem));
            // Passes the posted LockServerID, LockTimeStamp and prior version next to the JSON, so
            // the service can compare them with the stored item before writing.
            var updated = await _queueItemService.UpdateAsync(inputJson, queueId, itemId, sfQItem.LockServerID, sfQItem.LockTimeStamp, version);

            if (updated)
            {
                return SuccessResponse(outputFormat, $"Item {sfQItem.QItemID} in Queue {sfQItem.QId} updated");
            }

            return ErrorResponse(outputFormat, "Error updating item " + sfQItem.QItemID + " in the Queue " + sfQItem.QId);
        }

        /// <summary>
        /// Deletes one item named by form fields qid and itemID; unlike the queue handlers it
        /// leaves the cache untouched.
        /// </summary>
        private IResult QueueItemDelete(OutputFormat outputFormat)
        {
            RequireFormParams("qid", "itemID");
            var form = _httpContext.Request.Form;
            string queueId = ApiUtils.TrimParam(form["qid"], "qid");
            string itemId = ApiUtils.TrimParam(form["itemID"], "itemID");

            var validationResult = ValidateInputParams(queueId, itemId);
            if (!validationResult.IsSuccess)
            { return BadRequestResponse(outputFormat, validationResult.Message); }

            var deleted = _queueItemService.Delete(queueId, itemId);

            if (deleted)
            {
                return SuccessResponse(outputFormat, $"Item {itemId} in Queue {queueId} deleted");
            }

            return ErrorResponse(outputFormat, $"Item {itemId} in Queue {queueId} could not be deleted");
        }

        /// <summary>
        /// Returns the item count of a queue as the message text; the service reports a missing
        /// queue with a negative count.
        /// </summary>
        private IResult QueueItemCount(OutputFormat outputFormat)
        {
            ApiUtils.RequireParams("qid");
            string queueId = ApiUtils.TrimParam(_httpContext.Request["qid"], "qid");
            var validationResult = ValidateInputParams(queueId);
            if (!validationResult.IsSuccess)
            { return BadRequestResponse(outputFormat, validationResult.Message); }

            int itemCount = _queueItemService.GetItemsCount(queueId);

            // Zero is a valid count, so an empty queue answers "0" as success; only values below
            // zero become "not found".
            if (itemCount >= 0)
            {
                return SuccessResponse(outputFormat, itemCount.ToString());
            }

            return ErrorResponse(outputFormat, "Queue " + queueId + " not found");
        }
        #endregion

        #region Private Utils

        /// <summary>
        /// Checks only for null or empty form values, so a whitespace-only value passes here and is
        /// left to TrimParam.
        /// </summary>
        private void RequireFormParams(params string[] parameterNames)
        {
            var form = _httpContext.Request.Form;

            foreach (string name in parameterNames)
            {
                // Every name in the list is checked in order, and each missing one is reported
                // through ApiUtils.MissingParamError.
                if (string.IsNullOrEmpty(form[name]))
                { ApiUtils.MissingParamError(name); }
            }
        }

        /// <summary>
        /// Maps a queue to the three keys "id", "name" and "operation" used by both list and
        /// single-queue responses.
        /// </summary>
        private CompoundResponse QueueToCompoundResponse(MeldaRixApiV1Queue queue)
        {
            CompoundResponse res = new CompoundResponse();
            res.Add("id", queue.Id);
            res.Add("name", queue.Name);
            res.Add("operation", queue.Operation);

            return res;
        }

        /// <summary>
        /// Item keys mix casing ("CreateTimestamp", "RetryTimeStamp", "version") and expose
        /// ItemBlob as "DataBlob"; this shape is both the read format and the JSON sent on create
        /// and update, so renaming a key changes both.
        /// </summary>
        private CompoundResponse QueueItemToCompoundResponse(MeldaRixApiV1QItem item)
        {
            CompoundResponse res = new CompoundResponse();
            res.Add("id", item.QItemID);
            res.Add("operation", item.SourceOpr);
            res.Add("CreateTimestamp", item.CreateTimeStamp);
            res.Add("LockTimestamp", item.LockTimeStamp);
            res.Add("LockServerID", item.LockServerID);
            res.Add("UserID", item.UserID);
            res.Add("ErrorCode", item.ErrorCode);
            res.Add("ErrorMsg", item.ErrorMsg);
            res.Add("RetryTimeStamp", item.RetryTimeStamp);
            res.Add("DataBlob", item.ItemBlob);
            res.Add("version", item.Version);

            return res;
        }

        /// <summary>
        /// The value being checked is the dictionary key, so a null queueId makes the collection
        /// initializer's Add throw ArgumentNullException.
        /// </summary>
        private BaseValidationResult ValidateInputParams(string queueId)
        {
            var parameters = new Dictionary<string, QueueParameter>
            {
                { queueId, QueueParameter.qId},
            };
            return ValidateInputParams(parameters);
        }

        /// <summary>
        /// Built with the indexer, so equal ids collapse: qid "a1" with itemID "a1" leaves one
        /// entry tagged itemID, and only IsItemIdValid runs on it.
        /// </summary>
        private BaseValidationResult ValidateInputParams(string queueId, string itemId)
        {
            var parameters = new Dictionary<string, QueueParameter>
            {
                [queueId] = QueueParameter.qId,
                [itemId] = QueueParameter.itemID
            };
            return ValidateInputParams(parameters);
        }

        /// <summary>
        /// Checks entries in dictionary order and stops at the first invalid one, naming the
        /// parameter kind from the enum, as in "incorrect 'qId'".
        /// </summary>
        private BaseValidationResult ValidateInputParams(Dictionary<string, QueueParameter> parameters)
        {
            foreach (var pair in parameters)
            {
                switch (pair.Value)
                {
                    case QueueParameter.qId:
                        {
                            if (!_inputParameterValidator.IsQueueIdValid(pair.Key))
                            {
                                return new BaseValidationResult
                                {
                                    IsSuccess = false,
                                    Message = @$"Invalid request; incorrect '{pair.Value}'."
                                };
                            }
                            break;
                        }
                    case QueueParameter.itemID:
                        {
                            if (!_inputParameterValidator.IsItemIdValid(pair.Key))
                            {
                                return new BaseValidationResult
                                {
                                    IsSuccess = false,
                                    Message = @$"Invalid request; incorrect '{pair.Value}'."
                                };
                            }
                            break;
                        }
                }
            }

            // Reached only when every entry passed, including an empty dictionary, which validates
            // as success.
            return new BaseValidationResult { IsSuccess = true };
        }

        private static IResult SuccessResponse(OutputFormat outputFormat, string message)
        {
            return ApiResult.Ok(ApiHelper.ConvertSuccess(outputFormat, message), ApiHelper.GetContentType(outputFormat));
        }

        private static IResult SuccessCompoundResponse(OutputFormat outputFormat, string structureName, IEnumerable<CompoundResponse> values)
        {
            return ApiResult.Ok(ApiHelper.ConvertSuccessCompoundArray(outputFormat, structureName, values.ToArray()), ApiHelper.GetContentType(outputFormat));
        }

        private static IResult SuccessCompoundResponse(OutputFormat outputFormat, CompoundResponse value)
        {
            return ApiResult.Ok(ApiHelper.ConvertSuccessMulti(outputFormat, value.ToArray()), ApiHelper.GetContentType(outputFormat));
        }

        /// <summary>
        /// Errors are sent as an OK result whose body carries the message and code, defaulting to
        /// SF_General, so clients must read the body to detect failure.
        /// </summary>
        private static IResult ErrorResponse(OutputFormat outputFormat, string errorMessage, ApiErrorCode errorCode = ApiErrorCode.SF_General)
        {
            return ApiResult.Ok(ApiHelper.ConvertError(outputFormat, errorMessage, errorCode), ApiHelper.GetContentType(outputFormat));
        }

        /// <summary>
        /// Used for validation failures, which differ from other errors only by the Op_InvalidParam
        /// code in the body.
        /// </summary>
        private static IResult BadRequestResponse(OutputFormat outputFormat, string errorMessage)
        {
            return ErrorResponse(outputFormat, errorMessage, ApiErrorCode.Op_InvalidParam);
        }

        #endregion

        #endregion

    }
}
