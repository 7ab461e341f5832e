/*
 * Carries the fields of one decrypted request as a data contract. Each path setter turns forward
 * slashes into backslashes, so a/b/c.txt is stored as a\b\c.txt, and null stays null.
 */
using System;
using System.Runtime.Serialization;

namespace CICOHostLibrary.Model
{
    [DataContract]
    public class CICORequestsPayload
    {
        private string _filePath;
        [DataMember]
        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value?.Replace('/', '\\');
            }

        }

        private string _parentPath;
        [DataMember]
        public string ParentPath
        {
            get
            {
                return _parentPath;
            }
            set
            {
                _parentPath = value?.Replace('/', '\\');
            }

        }

        private string _oldFilePath;
        [DataMember]
        public string OldFilePath
        {
            get
            {
                return _oldFilePath;
            }
            set
            {
                _oldFilePath = value?.Replace('/', '\\');
            }

        }

        [DataMember]
        public string Owner { get; set; }

        [DataMember]
        public string SFUserId { get; set; }

        [DataMember]
        public bool TemporaryOperation { get; set; }

        /// <summary>
        /// Marked required for data-contract serialization; RequestValidator rejects the payload
        /// unless this time falls inside its 120-second window.
        /// </summary>
        [DataMember(IsRequired = true)]
        public DateTime TimeStamp { get; set; }
    }
}
