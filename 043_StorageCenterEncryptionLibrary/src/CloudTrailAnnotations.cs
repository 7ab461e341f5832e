/*
 * Collects string annotations and, when there are any, attaches them to an AWS SDK request as a
 * single header whose value is the whole collection serialized to JSON. The named properties are
 * shortcuts over the indexer with fixed keys. AddHeader takes the SDK's request event arguments,
 * so everything set before that call is what gets sent.
 */
using Amazon.Runtime;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace StorageCenter.EncryptionLibrary
{
    public class CloudTrailAnnotations
    {
        #region Constants
        private const string _headerName = "X-Amz-CTAnnotation";
        private const string _actionContext = "actionContext";
        private const string _userEmail = "userEmailAddress";
        private const string _userId = "userID";
        private const string _fileName = "fileName";
        #endregion

        #region Attributes
        /// <summary>
        /// Uses the default ordinal, case-sensitive key comparer, so each key is stored once and a
        /// later write replaces the earlier value.
        /// </summary>
        private readonly IDictionary<string, string> _annotations = new Dictionary<string, string>();
        #endregion

        #region Default Accessors
        public string this[string key]
        {
            // A key that was never set reads as null instead of throwing.
            get => _annotations.TryGetValue(key, out string value) ? value : null;
            // Null is stored as an empty string, so the key stays present and is sent as "". For
            // example, after UserId = null, UserId reads back "" and not null.
            set => _annotations[key] = value ?? string.Empty;
        }

        public string ActionContext
        {
            get => this[_actionContext];
            set => this[_actionContext] = value;
        }
        public string UserEmail
        {
            get => this[_userEmail];
            set => this[_userEmail] = value;

        }
        public string UserId
        {
            get => this[_userId];
            set => this[_userId] = value;
        }
        public string FileName
        {
            get => this[_fileName];
            set => this[_fileName] = value;
        }
        #endregion

        #region Public Interface
        public void AddHeader(WebServiceRequestEventArgs args)
        {
            // Sends nothing when no key was ever set. A key set to null still counts, because it
            // holds "".
            if (_annotations.Count == 0) return;
            // Uses Add, not the indexer, so a header of this name that already exists on the
            // request is not silently replaced.
            args.Headers.Add(_headerName, JsonConvert.SerializeObject(_annotations));
        }
        #endregion
    }
}
