/*
 * Builds and sends HTTP requests to a queue service whose base URL comes from
 * StorageCenterOptions, and turns its JSON replies into queue and queue-item objects.
 * sendQSvcRequest maps an operation name to a GET query string or a POST form body and returns the
 * raw reply text, or an empty string when a WebException occurs. GetValuesFromJSON then parses
 * that text into a Queue, a list of Queue, an SFQItem, a list of SFQItem or a QueueSvcResponse,
 * chosen by its own op name, so a caller must pair the two calls correctly. AddItemToUploadQueues
 * chains them: it lists queues, keeps those whose operation is "upload", and posts the item to
 * each one. Storage-center settings are loaded through ConfigServiceHelpers and OnPremise, with
 * two stored values decrypted and the result validated.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Collections.Generic;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter
{
    public class QueueSvcHelpers : IQueueSvcHelpers
    {
        /// <summary>
        /// The meaning of the arguments depends on op. param is the queue id for every op except
        /// getqueue. sfqitem is read by getQItem, createQItem, updateQItem and deleteQItem. qop is
        /// the search pattern for getQItems, the lock mode for updateQItem and the operation for
        /// createQueue. An unknown op leaves urlSuffix empty and sends a plain GET to the base URL.
        /// Only WebException is caught, so any other exception reaches the caller, such as a null
        /// sfqitem for an item op.
        /// </summary>
        public static string sendQSvcRequest(string op, string param, QueueSvcHelpers.SFQItem sfqitem, string qname, string qop, int topNumber = 0)
        {
            string retData = string.Empty;
            // POST ops add their query to url itself, while GET ops put it in urlSuffix. In both
            // cases the request goes to url + urlSuffix, and the catch block logs the same pair.
            string url = V6Config.Get<StorageCenterOptions>().QueueServiceUrl.ToString();
            string urlSuffix = string.Empty;
            string data = param;
            string postData = string.Empty;
            // This stays "get" except for createQItem and updateQItem, which switch it to "post"
            // and fill postData instead of urlSuffix.
            string httpVerb = "get";

            try
            {

                switch (op)
                {
                    case "getqueue":
                        urlSuffix = "?op=list&fmt=json";
                        break;
                    case "getQItems":
                        // topNumber is sent only when it is positive. The default 0, or a negative
                        // value, leaves the parameter out and the service applies its own limit.
                        if (topNumber > 0)
                        {
                            // data and qop are inserted as given, with no encoding, so they must
                            // already be valid inside a query string.
                            urlSuffix = "?op=getqitems" + "&qid=" + data + "&searchpattern=" + qop + "&topNumber=" + topNumber.ToString() + "&fmt=json";
                        }
                        else
                        {
                            urlSuffix = "?op=getqitems" + "&qid=" + data + "&searchpattern=" + qop + "&fmt=json";
                        }
                        break;
                    case "getQItem":
                        urlSuffix = "?op=getqitem" + "&qid=" + data + "&itemID=" + sfqitem.QItemID + "&fmt=json";
                        break;
                    case "createQItem":
                        httpVerb = "post";
                        // In the form body, only ErrorMsg and the blob values are URL-encoded. The
                        // ids, timestamps and error code go in as they are.
                        url += "?op=createqitem&fmt=json";
                        postData = "qid=" + data + "&itemID=" + sfqitem.QItemID + "&Operation=" + sfqitem.SourceOpr +
                                   "&CreateTimeStamp=" + sfqitem.CreateTimeStamp + "&UserID=" + sfqitem.UserID + "&ErrorCode=" +
                                   sfqitem.ErrorCode + "&ErrorMsg=" + HttpUtility.UrlEncode(sfqitem.ErrorMsg) +
                                   "&ItemBlob=" + sfqitem.GetURLEncodedItemBlob();
                        break;
                    case "updateQItem":
                        // RetryTimeStamp is set to now plus this many hours, in UTC ticks. One
                        // hour is 36,000,000,000 ticks, so the default lock writes now +
                        // 360,000,000,000. An "unlock" qop, compared case-insensitively, uses 0
                        // hours, which makes the retry time now. IsLockedBy then returns false as
                        // soon as the clock passes it.
                        int hours = 10; //lock default time
                        if (!string.IsNullOrWhiteSpace(qop) &&
                            (string.Compare("unlock", qop, true) == 0))
                        {
                            hours = 0;
                        }
                        httpVerb = "post";
                        url += "?op=updateqitem&fmt=json";
                        // LockTimeStamp records the current UTC ticks and LockServerID this
                        // storage center's configured id. Together with RetryTimeStamp, these are
                        // the fields IsLockedBy compares. Version is sent back exactly as it came
                        // in.
                        postData = "qid=" + data + "&itemID=" + sfqitem.QItemID + "&Operation=" + sfqitem.SourceOpr +
                                   "&CreateTimeStamp=" + sfqitem.CreateTimeStamp + "&LockTimeStamp=" + System.DateTime.Now.ToUniversalTime().Ticks.ToString() +
                                   "&LockServerID=" + V6Config.Get<StorageCenterOptions>().StorageCenterId + "&UserID=" + sfqitem.UserID + "&ErrorCode=" +
                                   sfqitem.ErrorCode + "&ErrorMsg=" + HttpUtility.UrlEncode(sfqitem.ErrorMsg) +
                                   "&RetryTimeStamp=" + System.DateTime.Now.AddHours(hours).ToUniversalTime().Ticks.ToString() + "&ItemBlob=" + sfqitem.GetURLEncodedItemBlob()
                                   + "&Version=" + sfqitem.Version;
                        break;
                    case "deleteQItem":
                        urlSuffix = "?op=deleteqitem&fmt=json" + "&qid=" + data + "&itemID=" + sfqitem.QItemID;
                        break;
                    case "createQueue":
                        urlSuffix = "?op=create&fmt=json" + "&qid=" + data + "&name=" + qname + "&operation=" + qop;
                        break;
                    case "deleteQueue":
                        urlSuffix = "?op=delete&fmt=json" + "&qid=" + data;
                        break;
                    case "countqitem":
                        urlSuffix = "?op=countqitem&fmt=json" + "&qid=" + data;
                        break;
                }

                HttpWebRequest postWebRequest =
                    (HttpWebRequest)WebRequest.CreateHttp(url + urlSuffix);

                // A proxy is set only when OnPremise reports one as configured; otherwise the
                // request keeps its default proxy setting.
                if (OnPremise.IsProxyConfigured())
                {
                    postWebRequest.Proxy = OnPremise.GetProxyObject();
                }

                // 500,000 ms, about 8.3 minutes, limits GetRequestStream and GetResponse. The
                // ReadWriteTimeout below, 1,800,000 ms or 30 minutes, limits reading and writing
                // the streams.
                postWebRequest.Timeout = 500000;
                //Extended the timeout for longer operations in a single request. The default value is 300000 milliseconds (5 minutes).
                postWebRequest.ReadWriteTimeout = 1800000;

                if (httpVerb == "post")
                {
                    postWebRequest.Method = "POST";
                    postWebRequest.ContentType = "application/x-www-form-urlencoded";

                    // ContentLength must be the UTF-8 byte count, not the character count, and it
                    // must be set before the request stream is opened.
                    byte[] postDataBytes = System.Text.Encoding.UTF8.GetBytes(postData);
                    postWebRequest.ContentLength = postDataBytes.Length;
                    using (Stream sw = postWebRequest.GetRequestStream())
                    {
                        sw.Write(postDataBytes, 0, postDataBytes.Length);
                    }
                }

                // GetResponse throws WebException for HTTP error statuses as well as for network
                // failures. Both land in the catch below, so the caller gets an empty string
                // rather than the error body.
                using (HttpWebResponse postWebResponse = (HttpWebResponse)postWebRequest.GetResponse())
                {
                    if (postWebRequest.HaveResponse)
                    {
                        using (Stream stWebResponse = postWebResponse.GetResponseStream())
                        {
                            if (stWebResponse != null)
                            {
                                using (StreamReader stReader = new StreamReader(stWebResponse))
                                {
                                    retData = stReader.ReadToEnd();
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                // The logged text includes the full request URL and query string. A POST body is
                // not logged.
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                    string.Format("QueueSvcHelpers::sendQSvcRequest - WebException caught ({0}{1} {2})", url, urlSuffix, ex.Message));
            }

            // An empty string means the request failed or the reply had no content.
            // GetValuesFromJSON treats empty input as a null result.
            return retData;
        }

        /// <summary>
        /// Plain holder filled by ConvertToSCConfig. The two decrypted values and the passphrase in
        /// TempData1 are kept here as plain strings.
        /// </summary>
        public class SCConfig
        {
            public string StorageCenterID { get; set; }
            public string MeldaRixUrl { get; set; }
            public string TempData2 { get; set; }
            public string TempData1 { get; set; }
            public string StorageLocation { get; set; }
            public string StorageUserName { get; set; }
            public string StorageTempData { get; set; }
        }

        /// <summary>
        /// Returns null when the config helper returns null or when ConvertToSCConfig rejects the
        /// result. The caller cannot tell these two cases apart.
        /// </summary>
        public static SCConfig GetSCConfigfromReg()
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                  string.Format("QueueSvcHelpers::GetSCConfigfromReg -Enter")
              );

            SCConfig scConfig = ConvertToSCConfig(ConfigServiceHelpers.GetConfigfromCS(
                ConfigServiceHelpers.ConfigServerType.Localhost, false, null, true));

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                  string.Format("QueueSvcHelpers::GetSCConfigfromReg -Exit")
              );

            return scConfig;
        }

        /// <summary>
        /// The passphrase is read first because it decrypts both TempData2 and StorageTempData, and
        /// it is also stored as TempData1. A null or empty encrypted value becomes string.Empty
        /// without decryption. StorageCenterID comes from StorageCenterOptions, not from szcp. An
        /// empty TempData2 therefore always fails the validation below.
        /// </summary>
        public static SCConfig ConvertToSCConfig(StorageCenterConfig szcp)
        {
            if (szcp == null)
            {
                return null;
            }
            string p1 = OnPremise.GetPassPhraseFromRegistry();
            SCConfig scConfig = new SCConfig
            {
                MeldaRixUrl = szcp.MeldaRixUrl,
                TempData2 = string.IsNullOrEmpty(szcp.TempData2) ? string.Empty : OnPremise.DecryptKeyAES(szcp.TempData2, p1, true),
                StorageLocation = szcp.StorageLocation,
                StorageTempData = string.IsNullOrEmpty(szcp.StorageTempData) ? string.Empty : OnPremise.DecryptKeyAES(szcp.StorageTempData, p1, true),
                StorageUserName = szcp.StorageUserName,
                TempData1 = p1,
                StorageCenterID = V6Config.Get<StorageCenterOptions>().StorageCenterId
            };

            (bool isValid, string nullFieldName) = ValidateScConfig(scConfig);

            // Only the first empty field found is named in the log, so fixing it may reveal
            // another one on the next run.
            if (!isValid)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "QueueSvcHelpers::ConvertToSCConfig - could not read the value for (" + nullFieldName + ")");
                return null;
            }
            return scConfig;
        }

        /// <summary>
        /// Four fields are checked in a fixed order, and the name of the first empty one is
        /// returned. For example, if both MeldaRixUrl and TempData2 are empty, the result is
        /// (false, "MeldaRixUrl"). StorageLocation, StorageUserName and StorageTempData are not
        /// checked, so they may be empty in a config that passes.
        /// </summary>
        private static (bool isValid, string nullFieldName) ValidateScConfig(SCConfig scConfig)
        {
            if (string.IsNullOrEmpty(scConfig.StorageCenterID))
            {
                return (false, nameof(scConfig.StorageCenterID));
            }
            if (string.IsNullOrEmpty(scConfig.MeldaRixUrl))
            {
                return (false, nameof(scConfig.MeldaRixUrl));
            }
            if (string.IsNullOrEmpty(scConfig.TempData1))
            {
                return (false, nameof(scConfig.TempData1));
            }
            if (string.IsNullOrEmpty(scConfig.TempData2))
            {
                return (false, nameof(scConfig.TempData2));
            }

            return (true, null);
        }

        /// <summary>
        /// One queue as listed by the service. GetValuesFromJSON matches id for getqueue and
        /// operation for getqueues, both case-insensitively.
        /// </summary>
        public class Queue
        {
            public string id { get; set; }
            public string name { get; set; }
            public string operation { get; set; }
            public Queue(string _id, string _name, string _operation)
            {
                id = _id;
                name = _name;
                operation = _operation;
            }
        }

        /// <summary>
        /// Returned by GetValuesFromJSON for updateQItem. Error replies return null instead, so
        /// error is false on any instance that method returns.
        /// </summary>
        public class QueueSvcResponse
        {
            public bool error { get; set; }
            public string value { get; set; }
        }

        public class SFQItem
        {
            /// <summary>
            /// ParseDataBlob and GetURLEncodedItemBlob both use these two delimiters, so a blob
            /// written by one can be split by the other.
            /// </summary>
            private const char DataBlobDelimiter = '|';
            private const char NameValuePairDelimiter = '=';

            public string QItemID { get; set; }
            public string SourceOpr { get; set; }
            public string CreateTimeStamp { get; set; }
            public string LockTimeStamp { get; set; }
            public string LockServerID { get; set; }
            public string UserID { get; set; }
            public Dictionary<string, string> ItemBlob { get; set; }
            public string ErrorCode { get; set; }
            public string ErrorMsg { get; set; }
            public string RetryTimeStamp { get; set; }
            public string Version { get; set; }

            /// <summary>
            /// Set by ParseDataBlob from a blob segment that has no '='. If several such segments
            /// appear, the last one wins. It stays null when every segment has a '='.
            /// </summary>
            public string BackUpFilePath { get; set; }
            /// <summary>
            /// The blob string is parsed into ItemBlob right away. ParseDataBlob always returns a
            /// dictionary, so ItemBlob is non-null after construction even for a null or blank
            /// blob.
            /// </summary>
            public SFQItem(string _QItemID, string _SourceOpr, string _CreateTimeStamp, string _LockTimeStamp,
                string _LockServerID, string _UserID, string _DataBlob, string _ErrorCode, string _ErrorMsg, string _RetryTimeStamp,
                string _Version)
            {
                QItemID = _QItemID;
                SourceOpr = _SourceOpr;
                CreateTimeStamp = _CreateTimeStamp;
                LockTimeStamp = _LockTimeStamp;
                LockServerID = _LockServerID;
                UserID = _UserID;
                ItemBlob = ParseDataBlob(_DataBlob);
                ErrorCode = _ErrorCode;
                ErrorMsg = _ErrorMsg;
                RetryTimeStamp = _RetryTimeStamp;
                Version = _Version;
            }

            private Dictionary<string, string> ParseDataBlob(string dataBlob)
            {
                Dictionary<string, string> itemBlob = new Dictionary<string, string>();
                if (string.IsNullOrWhiteSpace(dataBlob))
                {
                    return itemBlob;
                }

                // RemoveEmptyEntries drops the empty segments, so "a=1||b=2|" yields exactly two
                // pairs.
                string[] pairs = dataBlob.Split(new[] { DataBlobDelimiter }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string nvp in pairs)
                {
                    // The split stops at the first '=', so "k=a=b" gives the key "k" and the value
                    // "a=b". Values are stored as received, with no URL decoding.
                    string[] split = nvp.Split(new[] { NameValuePairDelimiter }, 2);
                    if (split.Length == 2)
                    {
                        // Dictionary.Add throws ArgumentException on a repeated key. Nothing here
                        // catches it, so a blob such as "a=1|a=2" makes the constructor throw.
                        itemBlob.Add(split[0], split[1]);
                    }
                    else
                    {
                        // ignore name value pairs without a '='
                        LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, "NameValue pair has only one value in DataBlob: " + dataBlob);
                        // For "a=1|D:\bak\f" the result is ItemBlob {a: "1"} and BackUpFilePath
                        // "D:\bak\f". The segment is not added to ItemBlob.
                        BackUpFilePath = split[0];
                    }
                }

                return itemBlob;
            }

            /// <summary>
            /// A null key is skipped silently. An existing key is overwritten through the indexer,
            /// unlike the Add call in ParseDataBlob, which throws.
            /// </summary>
            public void AddToItemBlob(string key, string value)
            {
                if (key == null)
                {
                    return;
                }

                ItemBlob[key] = value;
            }

            /// <summary>
            /// Returns null both for a null key and for a missing key, because TryGetValue leaves
            /// the out value at its default.
            /// </summary>
            public string GetFromItemBlob(string key)
            {
                if (key == null)
                {
                    return null;
                }

                ItemBlob.TryGetValue(key, out string returnValue);

                return returnValue;
            }

            /// <summary>
            /// Produces "key=value|" for each entry, in dictionary enumeration order, with a
            /// trailing delimiter. Values are URL-encoded and keys are not. For example, {a: "x y"}
            /// becomes "a=x+y|". ParseDataBlob ignores the trailing '|' because it drops empty
            /// segments.
            /// </summary>
            public string GetURLEncodedItemBlob()
            {
                string urlEncodedItemBlob = string.Empty;

                foreach (string key in ItemBlob.Keys)
                {
                    string nvp = $"{key}{NameValuePairDelimiter}{HttpUtility.UrlEncode(ItemBlob[key])}";
                    urlEncodedItemBlob = $"{urlEncodedItemBlob}{nvp}{DataBlobDelimiter}";
                }

                return urlEncodedItemBlob;
            }

            /// <summary>
            /// Returns true only when LockServerID matches serverTryingToLock case-insensitively
            /// and the current UTC ticks are at or before RetryTimeStamp. A different server, or an
            /// expired retry time, gives false. long.Parse throws if RetryTimeStamp is null or not
            /// numeric, but only once the server ids match.
            /// </summary>
            public bool IsLockedBy(string serverTryingToLock)
            {
                if (string.Compare(serverTryingToLock, LockServerID, true) == 0)
                {
                    return ((long.Parse(DateTime.Now.ToUniversalTime().Ticks.ToString()) <= long.Parse(RetryTimeStamp)));
                }
                return false;
            }
        }

        /// <summary>
        /// op picks both the parse target and the return type, and the caller must cast the
        /// returned object. Null is returned for empty input, a service error flag, an empty opdata
        /// on the queue ops, an unknown op, or a KeyNotFoundException. errMessage is filled only by
        /// getQItem and updateQItem errors; otherwise it stays empty.
        /// </summary>
        public static object GetValuesFromJSON(string json_data, string op, string opdata , out string errMessage)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                   "QueueSvcHelpers::GetQueuesFromJSON - op '" + op + "' json_data: " + json_data
                   );

            errMessage = string.Empty;

            if (string.IsNullOrEmpty(json_data))
            {
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
         string.Format("QueueSvcHelpers::GetQueuesFromJSON - Input json_data is empty")
         );
                return null;
            }

            try
            {
                // getqueue and getqueues both parse the same list reply, the one produced by
                // sendQSvcRequest("getqueue"). One looks up a single queue by id, the other
                // filters by operation.
                switch (op)
                {
                    case "getqueue":
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                            string.Format("QueueSvcHelpers::GetQueuesFromJSON - getqueue")
                            );

                        // opdata is the queue id to look for. The first case-insensitive match
                        // ends the loop, and null is returned if no queue matches.
                        if (!string.IsNullOrEmpty(opdata))
                        {
                            MeldaRixApiResponse<List<MeldaRixApiV1Queue>> queueResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1Queue>>>(json_data);
                            if (queueResponse.Error)
                            {
                                errMessage = ProcessResponseError(json_data, op, queueResponse.ErrorMessage);
                                return null;
                            }

                            Queue q = null;
                            int count = queueResponse.Value.Count;
                            for (int i = 0; i < count; i++)
                            {
                                string id = queueResponse.Value[i].Id;
                                string name = queueResponse.Value[i].Name;
                                string operation = queueResponse.Value[i].Operation;
                                if (string.Compare(id, opdata, true) == 0)
                                {
                                    q = new Queue(id, name, operation);
                                    break;
                                }
                            }
                            return q;
                        }
                        else
                        {
                            LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                                string.Format("QueueSvcHelpers::GetQueuesFromJSON - getqueue - Invalid Param")
                                );
                            return null;
                        }
                    case "getqueues":
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                             string.Format("QueueSvcHelpers::GetQueuesFromJSON - getqueues")
                             );
                        // opdata is an operation name, and every case-insensitive match is kept.
                        // When none match, the result is an empty list rather than null, so
                        // callers can tell "no queues" from a failed parse.
                        if (!string.IsNullOrEmpty(opdata))
                        {
                            MeldaRixApiResponse<List<MeldaRixApiV1Queue>> queueResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1Queue>>>(json_data);
                            if (queueResponse.Error)
                            {
                                errMessage = ProcessResponseError(json_data, op, queueResponse.ErrorMessage);
                                return null;
                            }

                            List<Queue> queues = new List<Queue>();
                            int count = queueResponse.Value.Count;
                            for (int i = 0; i < count; i++)
                            {
                                string id = queueResponse.Value[i].Id;
                                string name = queueResponse.Value[i].Name;
                                string operation = queueResponse.Value[i].Operation;
                                if (string.Compare(operation, opdata, true) == 0)
                                {
                                    queues.Add(new Queue(id, name, operation));
                                }
                            }
                            return queues;
                        }
                        else
                        {
                            LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                                string.Format("QueueSvcHelpers::GetQueuesFromJSON - getqueues - Invalid Param")
                                );
                            return null;
                        }
                    case "getQItems":
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                           string.Format("QueueSvcHelpers::GetQueuesFromJSON - getQItems")
                           );
                        // opdata is not used here. Each entry becomes an SFQItem whose blob is
                        // parsed by its constructor, so one bad blob with a repeated key throws
                        // ArgumentException out of this method.
                        MeldaRixApiResponse<List<MeldaRixApiV1QItem>> qItemResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1QItem>>>(json_data);
                        if (qItemResponse.Error)
                        {
                            errMessage = ProcessResponseError(json_data, op, qItemResponse.ErrorMessage);
                            return null;
                        }

                        List<SFQItem> qitems = new List<SFQItem>();
                        int cnt = qItemResponse.Value.Count;
                        for (int i = 0; i < cnt; i++)
                        {
                            string qItemID = qItemResponse.Value[i].QItemID;
                            string sourceOpr = qItemResponse.Value[i].SourceOpr;
                            string createTimeStamp = qItemResponse.Value[i].CreateTimeStamp;
                            string lockTimeStamp = qItemResponse.Value[i].LockTimeStamp;
                            string lockServerID = qItemResponse.Value[i].LockServerID;
                            string userID = qItemResponse.Value[i].UserID;
                            string itemBlob = qItemResponse.Value[i].ItemBlob;
                            string errorCode = qItemResponse.Value[i].ErrorCode;
                            string errorMsg = qItemResponse.Value[i].ErrorMsg;
                            string retryTimeStamp = qItemResponse.Value[i].RetryTimeStamp;
                            string version = qItemResponse.Value[i].Version;
                            qitems.Add(new SFQItem(qItemID, sourceOpr, createTimeStamp, lockTimeStamp, lockServerID,
                                userID, itemBlob, errorCode, errorMsg, retryTimeStamp, version
                                ));
                        }
                        return qitems;

                    case "getQItem":
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                           string.Format("QueueSvcHelpers::GetQueuesFromJSON - getQItem")
                           );
                        // Same field-by-field copy as getQItems, but for a reply whose Value is a
                        // single item instead of a list.
                        MeldaRixApiResponse<MeldaRixApiV1QItem> qItemResponseValue = SafeJsonConverter.Deserialize<MeldaRixApiResponse<MeldaRixApiV1QItem>>(json_data);
                        if (qItemResponseValue.Error)
                        {
                            errMessage = ProcessResponseError(json_data, op, qItemResponseValue.ErrorMessage);
                            return null;
                        }

                        string qItemID2 = qItemResponseValue.Value.QItemID;
                        string sourceOpr2 = qItemResponseValue.Value.SourceOpr;
                        string createTimeStamp2 = qItemResponseValue.Value.CreateTimeStamp;
                        string lockTimeStamp2 = qItemResponseValue.Value.LockTimeStamp;
                        string lockServerID2 = qItemResponseValue.Value.LockServerID;
                        string userID2 = qItemResponseValue.Value.UserID;
                        string itemBlob2 = qItemResponseValue.Value.ItemBlob;
                        string errorCode2 = qItemResponseValue.Value.ErrorCode;
                        string errorMsg2 = qItemResponseValue.Value.ErrorMsg;
                        string retryTimeStamp2 = qItemResponseValue.Value.RetryTimeStamp;
                        string version2 = qItemResponseValue.Value.Version;
                        SFQItem qitem = new SFQItem(qItemID2, sourceOpr2, createTimeStamp2, lockTimeStamp2, lockServerID2,
                            userID2, itemBlob2, errorCode2, errorMsg2, retryTimeStamp2, version2
                            );
                        return qitem;

                    case "updateQItem":
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                           string.Format("QueueSvcHelpers::GetQueuesFromJSON - updateQItem")
                           );

                        // Value is typed as object because the reply payload is only passed back
                        // as text. A null Value stays null through the ?. operator.
                        MeldaRixApiResponse<object> lockResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(json_data);
                        if (lockResponse.Error)
                        {
                            errMessage = ProcessResponseError(json_data, op, lockResponse.ErrorMessage);
                            return null;
                        }

                        var qItemResponse2 = new QueueSvcResponse
                        {
                            error = lockResponse.Error,
                            value = lockResponse.Value?.ToString()
                        };
                        return qItemResponse2;
                }
            }
            catch (KeyNotFoundException ex)
            {
                // Only KeyNotFoundException is handled. It falls through to the exit log and a
                // null result, the same as an unknown op.
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                    string.Format("QueueSvcHelpers::GetQueuesFromJSON - Exception Message:{0}", ex.Message)
                    );
            }
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                   string.Format("QueueSvcHelpers::GetQueuesFromJSON - Exit")
                   );
            return null;
        }

        /// <summary>
        /// For getQItem and updateQItem, the reply is logged as an Error and the service message is
        /// returned for errMessage. For all other ops, it is logged as Information through
        /// WriteLog1 and an empty string is returned, so those callers see only a null result.
        /// </summary>
        private static string ProcessResponseError(string json_data, string op , string errorMessage)
        {
            string errorLogMessage= "QueueSvcHelpers::GetQueuesFromJSON:ProcessResponseError - Error in Response:" + json_data;
            if(op== "getQItem" || op== "updateQItem")
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, errorLogMessage);
                return errorMessage;
            }
            LogManager.WriteLog1(LogLevel.High, LogMessageType.Information, errorLogMessage);
            return string.Empty;
        }

        /// <summary>
        /// Instance entry point for IQueueSvcHelpers. It forwards to the static method with no
        /// added behavior.
        /// </summary>
        public void AddItemToUploadQueue(SFQItem sfQItem)
        {
            AddItemToUploadQueues(sfQItem);
        }

        public static void AddItemToUploadQueues(SFQItem sfQItem)
        {
            // param, sfqitem, qname and qop are unused by getqueue, which sends
            // "?op=list&fmt=json" to the base URL.
            string json_data = sendQSvcRequest("getqueue", null, null, null, null);

            string err = string.Empty;
            // opdata "upload" keeps only the queues whose operation is "upload". A failed request
            // returns an empty string, which turns into null here.
            List<Queue> uploadQueues = GetValuesFromJSON(json_data, "getqueues", "upload", out err) as List<Queue>;

            // Null covers a failed request, an error reply and a failed parse. An empty list skips
            // the loop with no log entry.
            if (uploadQueues == null)
            {
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Error,
                    string.Format("QueueSvcHelpers::AddItemToUploadQueues Failed to get upload queue"));
                return;
            }

            // Each upload queue is tried on its own. A failure is logged and the loop moves on,
            // and nothing is returned, so the caller cannot see which queues received the item.
            foreach (Queue queue in uploadQueues)
            {
                var result = sendQSvcRequest("createQItem", queue.id, sfQItem, null, null);
                if (string.IsNullOrEmpty(result))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                        string.Format("QueueSvcHelpers::AddItemToUploadQueues Failed to add item " + sfQItem.QItemID + " to queue " + queue.id));
                    continue;
                }
                
                // A non-empty reply can still carry an error flag, so it is parsed and checked
                // before success is logged.
                MeldaRixApiResponse<object> response = SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(result);
                if (response.Error)
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                        string.Format("QueueSvcHelpers::AddItemToUploadQueues Failed to add item " + sfQItem.QItemID + " to queue " + queue.id));
                    continue;
                }
                
                // The value logged as uid is the item's LockServerID, not its UserID.
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                    string.Format("QueueSvcHelpers::AddItemToUploadQueues added: item=" + sfQItem.QItemID + " uid=" + sfQItem.LockServerID));
                }
        }
        /// <summary>
        /// Data holder with no logic. Its lowercase property names must stay as they are if it is
        /// filled by name-based JSON mapping.
        /// </summary>
        public class FindMeSyncObj
        {
            public int count { get; set; }
            public int limit { get; set; }
            public int offset { get; set; }
            public int type { get; set; }
            public int duration { get; set; }
            public string firstId { get; set; }
            public string lastId { get; set; }
            public long firstMTime { get; set; }
            public long lastMTime { get; set; }
            public bool eof { get; set; }
            public List<FMSyncRow> data { get; set; }
        }
        /// <summary>
        /// Row type held in FindMeSyncObj.data. The same naming rule applies to its properties.
        /// </summary>
        public class FMSyncRow
        {
            public string id { get; set; }
            public string parentid { get; set; }
            public string path { get; set; }
            public string domain { get; set; }
            public string userid { get; set; }
            public string zonetype { get; set; }
            public string zoneuserid { get; set; }
            public string hexpath { get; set; }
            public string name { get; set; }
            public string rootId { get; set; }
            public int deviceid { get; set; }
            public string userinitiator { get; set; }
            public long mtime { get; set; }
            public int type { get; set; }
            public long eventType { get; set; }
            public string eventLogID { get; set; }
            public int retryDelay { get; set; }
            public string sourceMacAddress { get; set; }
        }
    }
}
