/*
 * Talks to an HTTP queue service: builds queue and item requests, sends them, and turns the JSON
 * replies into the nested Queue, SFQItem and QueueSvcResponse types. The usual path is
 * sendQSvcRequest with an op name, then GetValuesFromJSON with a matching op to parse the text it
 * returned. AddItemToUploadQueues chains these to find queues whose operation is "upload" and post
 * one item into each. SFQItem keeps its data blob as a dictionary parsed from, and written back
 * to, a pipe-delimited name=value string. GetSCConfigfromReg and ConvertToSCConfig separately
 * assemble local storage center settings, decrypting stored values with a registry pass phrase.
 */
namespace MeldaRix.Libraries.StorageCenter
{
    using global::MeldaRix.Libraries.Common.Models;
    using global::MeldaRix.Libraries.V6Compatibility;
    using global::MeldaRix.StorageCenter.Common.Configuration;
    using MeldaRix.Libraries.Common;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Web;

    public class QueueSvcHelpers : IQueueSvcHelpers
	{
		/// <summary>
		/// Settings bag filled by ConvertToSCConfig: TempData1 holds the pass phrase, and TempData2
		/// and StorageTempData hold values decrypted with it.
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
			public string ZoneID { get; set; }
			public string InstallDir { get; set; }
			public string StorageCenterUrl { get; set; }
		}

		/// <summary>
		/// One queue from the service's list reply; GetValuesFromJSON builds it from the id, name
		/// and operation fields.
		/// </summary>
		public class Queue
		{
			public Queue(string _id, string _name, string _operation)
			{
				id = _id;
				name = _name;
				operation = _operation;
			}

			public string id { get; set; }
			public string name { get; set; }
			public string operation { get; set; }
		}

		/// <summary>
		/// Result of a successful updateQItem parse; GetValuesFromJSON sets error to false here
		/// because failures return null instead.
		/// </summary>
		public class QueueSvcResponse
		{
			public bool error { get; set; }
			public string value { get; set; }
		}

		/// <summary>
		/// A queue item. Timestamps and IDs stay as the strings received, and only the data blob is
		/// parsed, into ItemBlob.
		/// </summary>
		public class SFQItem
		{
			const char DataBlobDelimiter = '|';
			const char NameValuePairDelimiter = '=';

			public SFQItem(string _QItemID, string _SourceOpr, string _CreateTimeStamp, string _LockTimeStamp, string _LockServerID, string _UserID, string _DataBlob, string _ErrorCode, string _ErrorMsg, string _RetryTimeStamp, string _Version)
			{
				this.QItemID = _QItemID;
				this.SourceOpr = _SourceOpr;
				this.CreateTimeStamp = _CreateTimeStamp;
				this.LockTimeStamp = _LockTimeStamp;
				this.LockServerID = _LockServerID;
				this.UserID = _UserID;
				this.ItemBlob = ParseDataBlob(_DataBlob);
				this.ErrorCode = _ErrorCode;
				this.ErrorMsg = _ErrorMsg;
				this.RetryTimeStamp = _RetryTimeStamp;
                this.Version = _Version;
            }

			/// <summary>
			/// Entries are split on '|' and each entry only on its first '=', so values may contain
			/// '='. E.g. "a=1|b=x=y||c" gives a=1 and b=x=y and skips the empty entry; "c" has no
			/// '=', so it is logged and stored in BackUpFilePath. A later entry without '='
			/// overwrites an earlier one. Values are stored as they appear, without URL-decoding.
			/// </summary>
			private Dictionary<string, string> ParseDataBlob(string dataBlob)
			{
				var blobMap = new Dictionary<string, string>();
				// Null or whitespace yields an empty map, so ItemBlob is non-null after
				// construction.
				if (String.IsNullOrWhiteSpace(dataBlob))
				{
					return blobMap;
				}

				string[] nameValuePairs = dataBlob.Split(new char[] { DataBlobDelimiter }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string nameValuePair in nameValuePairs)
				{
                    string[] mapEntry = nameValuePair.Split(new char [] { NameValuePairDelimiter }, 2);
					if (mapEntry.Length == 2)
					{
						// Add throws ArgumentException on a repeated key, which propagates out of
						// the constructor.
						blobMap.Add(mapEntry[0], mapEntry[1]);
					}
					else
					{
                        LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, "NameValue pair has only one value in DataBlob: " + dataBlob);
                        BackUpFilePath = mapEntry[0];
					}
				}
				return blobMap;
			}

			/// <summary>
			/// Indexer assignment adds or overwrites; a null key is ignored because the dictionary
			/// would throw on it.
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
			/// Returns null for a null or absent key, since TryGetValue leaves value at its
			/// default.
			/// </summary>
			public string GetFromItemBlob(string key)
			{
				if (key == null)
				{
					return null;
				}

				string value;
				ItemBlob.TryGetValue(key, out value);
				return value;
			}

            /// <summary>
            /// Writes "key=value|" per entry with a trailing '|', URL-encoded values and raw keys;
            /// e.g. a key "a" with value "x y" gives "a=x+y|". An empty blob gives an empty string,
            /// and BackUpFilePath is not written.
            /// </summary>
            public string GetURLEncodedItemBlob()
            {
                string blob = string.Empty;

                foreach (string key in ItemBlob.Keys)
				{
					string nameValuePair = string.Format("{0}{1}{2}", key, NameValuePairDelimiter, HttpUtility.UrlEncode(ItemBlob[key]));
                    blob = string.Format("{0}{1}{2}", blob, nameValuePair, DataBlobDelimiter);
                }
                return blob;
            }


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
            /// Set only by ParseDataBlob from an entry with no '='; otherwise null.
            /// </summary>
            public string BackUpFilePath { get; set; }

			//Queue item is lock if it is lock the serverTryingToLock Server 
			public bool IsLockedBy(string serverTryingToLock)
			{
				// The lock counts only when the server IDs match case-insensitively and the
				// current UTC tick count has not passed RetryTimeStamp. updateQItem sends that as
				// now plus its backoff, so after a 10-hour update the same server reads as holding
				// the lock for 10 hours.
				if (String.Compare(serverTryingToLock, this.LockServerID, StringComparison.CurrentCultureIgnoreCase) == 0)
				{
                    DateTime dt = DateTime.Now;
                    dt = dt.ToUniversalTime();
					if (long.Parse(dt.Ticks.ToString()) <= long.Parse(this.RetryTimeStamp))
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Reads the queue service URL from configuration on every call; action is passed as qop
		/// and batchSize as topNumber.
		/// </summary>
		public static string sendQSvcRequest(string op, string param = null, SFQItem sfqitem = null, string qname = null, string action = null, int batchSize = 0)
		{
            var queueUrl = V6Config.Get<StorageCenterOptions>().QueueServiceUrl.ToString();
            return SendQueueServiceRequest(queueUrl, op, param, sfqitem, qname, action, batchSize);
		}

		/// <summary>
		/// Returns the response body, or an empty string when a WebException is caught; other
		/// exceptions propagate. Op names match case-sensitively. GET ops add a query string, while
		/// POST ops add the op to the URI and send a form body.
		/// </summary>
		public static string SendQueueServiceRequest(string queueSdkUri, string op, string param, SFQItem sfqitem, string qname, string qop, int topNumber = 0)
		{
			string response = string.Empty;
			string querystring = string.Empty;
			// param carries the queue id for every op that uses one.
			string qid = param;
			string formData = string.Empty;
			string method = "get";

			try
			{
				switch (op)
				{
					case "getqueue":
						querystring = "?op=list&fmt=json";
						break;
					case "getQItems":
						// topNumber limits the item count only when positive; qop is sent as the
						// search pattern.
						if (topNumber > 0)
						{
							querystring = "?op=getqitems&qid=" + qid + "&searchpattern=" + qop + "&topNumber=" + topNumber + "&fmt=json";
						}
						else
						{
							querystring = "?op=getqitems&qid=" + qid + "&searchpattern=" + qop + "&fmt=json";
						}
						break;
					case "getQItem":
						// Requires sfqitem, whose QItemID selects the item.
						querystring = "?op=getqitem&qid=" + qid + "&itemID=" + sfqitem.QItemID + "&fmt=json";
						break;
					case "createQItem":
						method = "post";
						queueSdkUri += "?op=createqitem&fmt=json";
						// Only ErrorMsg and the blob values are URL-encoded; the other fields are
						// concatenated as they are.
						formData = "qid=" + qid + "&itemID=" + sfqitem.QItemID + "&Operation=" + sfqitem.SourceOpr + "&CreateTimeStamp=" + sfqitem.CreateTimeStamp + "&UserID=" + sfqitem.UserID + "&ErrorCode=" + sfqitem.ErrorCode + "&ErrorMsg=" + HttpUtility.UrlEncode(sfqitem.ErrorMsg) + "&ItemBlob=" + sfqitem.GetURLEncodedItemBlob();
						break;
					case "updateQItem":
						// The retry time is set 10 hours ahead, which IsLockedBy treats as the
						// lock window; an "unlock" qop, compared case-insensitively, uses zero
						// hours so the window ends at once.
						var backoffHours = 10;
						if (!string.IsNullOrWhiteSpace(qop) && string.Compare("unlock", qop, StringComparison.CurrentCultureIgnoreCase) == 0)
						{
							backoffHours = 0;
						}

						method = "post";
						queueSdkUri += "?op=updateqitem&fmt=json";
						// LockServerID is this storage center's configured ID, so each update
						// stamps this server as the lock holder; Version is sent back as it was
						// read.
						formData = "qid=" + qid + "&itemID=" + sfqitem.QItemID + "&Operation=" + sfqitem.SourceOpr + "&CreateTimeStamp=" + sfqitem.CreateTimeStamp + "&LockTimeStamp=" + DateTime.Now.ToUniversalTime().Ticks +
                                   "&LockServerID=" + V6Config.Get<StorageCenterOptions>().StorageCenterId + "&UserID=" + sfqitem.UserID + "&ErrorCode=" + sfqitem.ErrorCode + "&ErrorMsg=" + HttpUtility.UrlEncode(sfqitem.ErrorMsg) + "&RetryTimeStamp=" + DateTime.Now.AddHours(backoffHours).ToUniversalTime().Ticks + "&ItemBlob=" + sfqitem.GetURLEncodedItemBlob() + "&Version=" + sfqitem.Version;
						break;
					case "deleteQItem":
						method = "post";
						queueSdkUri += "?op=deleteqitem&fmt=json";
						// BuildFormBody URL-encodes both keys and values, unlike the hand-built
						// bodies above.
						formData = BuildFormBody("qid", qid, "itemID", sfqitem.QItemID);
						break;
					case "createQueue":
						method = "post";
						queueSdkUri += "?op=create&fmt=json";
						formData = BuildFormBody("qid", qid, "name", qname, "operation", qop);
						break;
					case "deleteQueue":
						method = "post";
						queueSdkUri += "?op=delete&fmt=json";
						formData = BuildFormBody("qid", qid);
						break;
					case "countqitem":
						querystring = "?op=countqitem&fmt=json&qid=" + qid;
						break;
				}

                HttpWebRequest httpRequest = QueueHttpTransport.CreateRequest(queueSdkUri + querystring);
				// Timeouts are in milliseconds: 500 seconds to get a response and 30 minutes for
				// stream reads and writes.
				httpRequest.Timeout = 500000;
				httpRequest.ReadWriteTimeout =  1800000;
				if (method == "post")
				{
					httpRequest.Method = "POST";
					httpRequest.ContentType = "application/x-www-form-urlencoded";
                    // ContentLength uses the UTF-8 byte count, not the string length, so non-ASCII
                    // form data is sized correctly.
                    var content = Encoding.UTF8.GetBytes(formData);
					httpRequest.ContentLength = content.Length;

					using (Stream requestStream = httpRequest.GetRequestStream())
					{
						requestStream.Write(content, 0, content.Length);
					}
				}

				using (HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse())
				{
					// Runs before the body is read, so a redirect reply is never parsed as a
					// result.
					QueueHttpTransport.ThrowIfRedirect(httpResponse);
					if (httpRequest.HaveResponse)
					{
						using (Stream responseStream = httpResponse.GetResponseStream())
						{
							// A null stream leaves response as the empty string.
							if (responseStream != null)
							{
								using (var resStreamReader = new StreamReader(responseStream))
								{
									response = resStreamReader.ReadToEnd();
								}
							}
						}
					}
				}
			}
			catch (WebException ex)
			{
				// GetResponse also throws WebException on HTTP error statuses, so those surface to
				// callers as an empty string; the log shows the full URI attempted.
				LogManager.WriteLog(LogLevel.High, LogMessageType.Error, String.Format("QueueSvcHelpers::sendQSvcRequest - WebException caught ({0}{1} {2})", queueSdkUri, querystring, ex.Message));
			}

			return response;
		}

        /// <summary>
        /// Takes alternating keys and values, e.g. ("qid", "a b", "name", null) gives
        /// "qid=a+b&amp;name="; a trailing key with no value is skipped by the i + 1 bound, and a
        /// null value becomes empty.
        /// </summary>
        private static string BuildFormBody(params string[] keyValuePairs)
        {
            var body = new System.Text.StringBuilder();
            for (int i = 0; i + 1 < keyValuePairs.Length; i += 2)
            {
                if (body.Length > 0)
                {
                    body.Append('&');
                }

                body.Append(HttpUtility.UrlEncode(keyValuePairs[i]));
                body.Append('=');
                body.Append(HttpUtility.UrlEncode(keyValuePairs[i + 1] ?? string.Empty));
            }

            return body.ToString();
        }

        /// <summary>
        /// Fetches the configuration from the local configuration service and converts it; the
        /// result is null if the fetch returns null or validation fails.
        /// </summary>
        public static QueueSvcHelpers.SCConfig GetSCConfigfromReg()
		{
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("QueueSvcHelpers::GetSCConfigfromReg -Enter"));
            QueueSvcHelpers.SCConfig SCConfig = ConvertToSCConfig(ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.Localhost, false, null, true));
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("QueueSvcHelpers::GetSCConfigfromReg -Exit"));

		    return SCConfig;
		}

        /// <summary>
        /// Reads the pass phrase once and uses it to decrypt TempData2 and StorageTempData; empty
        /// stored values become empty strings without decryption. StorageCenterID and
        /// StorageCenterUrl come from the options, not from szcp, and InstallDir is the app base
        /// directory.
        /// </summary>
        public static QueueSvcHelpers.SCConfig ConvertToSCConfig(StorageCenterConfig szcp)
        {
            if (szcp == null)
            {
                return null;
            }

            var passPhrase = OnPremise.GetPassPhraseFromRegistry();

            QueueSvcHelpers.SCConfig SCConfig = new QueueSvcHelpers.SCConfig
            {
                MeldaRixUrl = szcp.MeldaRixUrl,
                TempData2 = string.IsNullOrEmpty(szcp.TempData2) ? string.Empty : OnPremise.DecryptKeyAES(szcp.TempData2, passPhrase, true),
                StorageLocation = szcp.StorageLocation,
                StorageTempData = string.IsNullOrEmpty(szcp.StorageTempData) ? string.Empty : OnPremise.DecryptKeyAES(szcp.StorageTempData, passPhrase, true),
                StorageUserName = szcp.StorageUserName,
                TempData1 = passPhrase,
                StorageCenterID = V6Config.Get<StorageCenterOptions>().StorageCenterId,
                ZoneID = szcp.ZoneID,
                StorageCenterUrl = V6Config.Get<StorageCenterOptions>().StorageCenterUrl,
                InstallDir = AppDomain.CurrentDomain.BaseDirectory
            };

            (bool isValid, string keyName) = ValidateScConfig(SCConfig);
            // An empty TempData2 fails validation, so that field is required while StorageTempData
            // is not.
            if (!isValid)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "QueueSvcHelpers::ConvertToSCConfig - could not read the value for (" + keyName + ")");
                return null;
            }

            return SCConfig;
        }

        /// <summary>
        /// Checks the fields in a fixed order and reports only the first empty one; e.g. with both
        /// StorageCenterID and MeldaRixUrl empty it returns (false, "StorageCenterID").
        /// </summary>
        private static (bool IsValid, string KeyName) ValidateScConfig(QueueSvcHelpers.SCConfig scConfig)
        {
            if (string.IsNullOrEmpty(scConfig.StorageCenterID))
            {
                return (false, "StorageCenterID");
            }
            if (string.IsNullOrEmpty(scConfig.MeldaRixUrl))
            {
                return (false, "MeldaRixUrl");
            }
            if (string.IsNullOrEmpty(scConfig.TempData1))
            {
                return (false, "TempData1");
            }
            if (string.IsNullOrEmpty(scConfig.TempData2))
            {
                return (false, "TempData2");
            }

            return (true, null);
        }

		/// <summary>
		/// The runtime type of the result depends on op: Queue for "getqueue", List&lt;Queue&gt;
		/// for "getqueues", List&lt;SFQItem&gt; for "getQItems", SFQItem for "getQItem",
		/// QueueSvcResponse for "updateQItem". Callers cast with as. Any other op, empty input, a
		/// service error or a KeyNotFoundException returns null, and errMessage is set only from
		/// service errors. Other exception types are not caught here.
		/// </summary>
		public static Object GetValuesFromJSON(string json_data, string op, string opdata, out string errMessage)
		{
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "QueueSvcHelpers::GetQueuesFromJSON - op '" + op + "' json_data: " + json_data);
            errMessage = string.Empty;

            if (string.IsNullOrEmpty(json_data))
			{
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("QueueSvcHelpers::GetQueuesFromJSON - Input json_data is empty"));
                return null;
			}

			try
			{
				switch (op)
				{
					case "getqueue":
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("QueueSvcHelpers::GetQueuesFromJSON - getqueue"));

                        // opdata is the queue id to find; the first case-insensitive id match is
                        // returned, or null if none matches.
                        if (string.IsNullOrEmpty(opdata))
                        {
                            LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("QueueSvcHelpers::GetQueuesFromJSON - getqueue - Invalid Param"));
                            return null;
                        }

				        var queuesResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1Queue>>>(json_data);

                        if (queuesResponse.Error)
                        {
                            errMessage = ProcessResponseError(json_data, op, queuesResponse.ErrorMessage);
                            return null;
                        }

                        QueueSvcHelpers.Queue queue = null;

                        var count = queuesResponse.Value.Count;
                        for (var i = 0; i < count; i++)
                        {
                            var id = queuesResponse.Value[i].Id;
                            var name = queuesResponse.Value[i].Name;
                            var operation = queuesResponse.Value[i].Operation;
                            if (String.Compare(id, opdata, StringComparison.CurrentCultureIgnoreCase) == 0)
                            {
                                queue = new QueueSvcHelpers.Queue(id, name, operation);
                                break;
                            }
                        }

                        return queue;

					case "getqueues":
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("QueueSvcHelpers::GetQueuesFromJSON - getqueues"));

                        // opdata is an operation name; every queue whose operation matches
                        // case-insensitively is kept, so the list may be empty but not null.
                        if (string.IsNullOrEmpty(opdata))
                        {
                            LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("QueueSvcHelpers::GetQueuesFromJSON - getqueues - Invalid Param"));
                            return null;
                        }

				        var queuesResponse1 = SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1Queue>>>(json_data);

                        if (queuesResponse1.Error)
                        {
                            errMessage = ProcessResponseError(json_data, op, queuesResponse1.ErrorMessage);
                            return null;
                        }

                        var queues = new List<QueueSvcHelpers.Queue>();

				        var endCount = queuesResponse1.Value.Count;
				        for (var i = 0; i < endCount; i++)
				        {
					        var id = queuesResponse1.Value[i].Id;
					        var name = queuesResponse1.Value[i].Name;
					        var operation = queuesResponse1.Value[i].Operation;
                            if (String.Compare(operation, opdata, StringComparison.CurrentCultureIgnoreCase) == 0)
						    {
						        queues.Add(new QueueSvcHelpers.Queue(id, name, operation));
					        }
				        }

				        return queues;

					case "getQItems":
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("QueueSvcHelpers::GetQueuesFromJSON - getQItems"));

				        // Every returned item becomes an SFQItem, whose constructor parses its
				        // blob.
				        var qItemListResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1QItem>>>(json_data);

                        if (qItemListResponse.Error)
                        {
                            errMessage = ProcessResponseError(json_data, op, qItemListResponse.ErrorMessage);
                            return null;
                        }

				        var items = new List<QueueSvcHelpers.SFQItem>();

                        var itemCount = qItemListResponse.Value.Count;
                        for (var i = 0; i < itemCount; i++)
                        {
                            var qItemId = qItemListResponse.Value[i].QItemID;
                            var sourceOpr = qItemListResponse.Value[i].SourceOpr;
                            var createTimeStamp = qItemListResponse.Value[i].CreateTimeStamp;
                            var lockTimeStamp = qItemListResponse.Value[i].LockTimeStamp;
                            var lockServerId = qItemListResponse.Value[i].LockServerID;
                            var userId = qItemListResponse.Value[i].UserID;
                            var itemBlob = qItemListResponse.Value[i].ItemBlob;
                            var errorCode = qItemListResponse.Value[i].ErrorCode;
                            var errorMsg = qItemListResponse.Value[i].ErrorMsg;
                            var retryTimeStamp = qItemListResponse.Value[i].RetryTimeStamp;
                            var version = qItemListResponse.Value[i].Version; 

                            items.Add(new QueueSvcHelpers.SFQItem(qItemId, sourceOpr, createTimeStamp, lockTimeStamp, lockServerId, userId, itemBlob, errorCode, errorMsg, retryTimeStamp, version));
                        }

                        return items;

					case "getQItem":
				        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("QueueSvcHelpers::GetQueuesFromJSON - getQItem"));

				        var qItemResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<MeldaRixApiV1QItem>>(json_data);

                        if (qItemResponse.Error)
                        {
                            errMessage = ProcessResponseError(json_data, op, qItemResponse.ErrorMessage);
                            return null;
                        }

                        var qItemId1 = qItemResponse.Value.QItemID;
                        var sourceOpr1 = qItemResponse.Value.SourceOpr;
                        var createTimeStamp1 = qItemResponse.Value.CreateTimeStamp;
                        var lockTimeStamp1 = qItemResponse.Value.LockTimeStamp;
                        var lockServerId1 = qItemResponse.Value.LockServerID;
                        var userId1 = qItemResponse.Value.UserID;
                        var itemBlob1 = qItemResponse.Value.ItemBlob;
                        var errorCode1 = qItemResponse.Value.ErrorCode;
                        var errorMsg1 = qItemResponse.Value.ErrorMsg;
                        var retryTimeStamp1 = qItemResponse.Value.RetryTimeStamp;
                        var version1 = qItemResponse.Value.Version; 

                        var qItem = new QueueSvcHelpers.SFQItem(qItemId1, sourceOpr1, createTimeStamp1, lockTimeStamp1, lockServerId1, userId1, itemBlob1, errorCode1, errorMsg1, retryTimeStamp1, version1);
                        return qItem;

					case "updateQItem":
						LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("QueueSvcHelpers::GetQueuesFromJSON - updateQItem"));

                        // Only the error flag is checked; Value is kept as its string form, or
                        // null.
                        var adoResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<Object>>(json_data);

                        if (adoResponse.Error)
                        {
                            errMessage = ProcessResponseError(json_data, op, adoResponse.ErrorMessage);
                            return null;
                        }

                        var queueResponse = new QueueSvcHelpers.QueueSvcResponse()
                        {
                            error = false,
                            value = adoResponse.Value?.ToString()
						};
				        return queueResponse;
                }
			}
			catch (KeyNotFoundException ex)
			{
				LogManager.WriteLog(LogLevel.High, LogMessageType.Error, String.Format("QueueSvcHelpers::GetQueuesFromJSON - Exception Message:{0}", ex.Message));
			}

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("QueueSvcHelpers::GetQueuesFromJSON - Exit"));
            return null;
		}

        /// <summary>
        /// For getQItem and updateQItem, the reply is logged as an error and the service message is
        /// returned. For other ops, it is logged as information and errMessage stays empty.
        /// </summary>
        private static string ProcessResponseError(string json_data, string op, string errorMessage)
        {
            var ApiError = "QueueSvcHelpers::GetQueuesFromJSON:ProcessResponseError - Error in Response:" + json_data;

            if (op == "getQItem" || op == "updateQItem")
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, ApiError);
                return errorMessage;
            }

            LogManager.WriteLog1(LogLevel.High, LogMessageType.Information, ApiError);
            return string.Empty;
        }

		#region IQueueSvcHelpers Implementation
		/// <summary>
		/// Interface entry point that delegates to the static method.
		/// </summary>
		public void AddItemToUploadQueue(SFQItem sfQItem)
		{
			QueueSvcHelpers.AddItemToUploadQueues(sfQItem);
		}


		/// <summary>
		/// Lists all queues, keeps those whose operation is "upload", and posts the item to each
		/// one. A failure on one queue is logged and the rest are still tried. Nothing is returned,
		/// so failures appear only in the log.
		/// </summary>
		public static void AddItemToUploadQueues(SFQItem sfQItem)
		{
            string response = sendQSvcRequest("getqueue", null, null, null, null);
			string strerr = string.Empty;
			// The list is fetched with the "getqueue" request but parsed with "getqueues", so it
			// is filtered by operation instead of by id.
			List<Queue> queues = QueueSvcHelpers.GetValuesFromJSON(response, "getqueues", "upload", out strerr) as List<Queue>;

            if (queues == null)
            {
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Error, string.Format("QueueSvcHelpers::AddItemToUploadQueues Failed to get upload queue"));
                return;
            }

            foreach (var queue in queues)
            {
                string retData = sendQSvcRequest("createQItem", queue.id, sfQItem, null, null);

                // An empty reply means the request failed with a WebException or had no body.
                if (string.IsNullOrEmpty(retData))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("QueueSvcHelpers::AddItemToUploadQueues Failed to add item " + sfQItem.QItemID + " to queue " + queue.id));
                    continue;
                }

                var addItemResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(retData);
                if (addItemResponse.Error)
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("QueueSvcHelpers::AddItemToUploadQueues Failed to add item " + sfQItem.QItemID + " to queue " + queue.id));
                    continue;
                }

                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("QueueSvcHelpers::AddItemToUploadQueues added: item=" + sfQItem.QItemID + " uid=" + sfQItem.LockServerID));			             
            }
        }
        #endregion IQueueSvcHelpers Implementation
    }
}
