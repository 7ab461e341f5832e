using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace MeldaRix.Libraries.RemoteStorage
{
    /// <summary>
    /// An item (file or folder) named in an upload notification or acknowledgement.
    /// </summary>
    public interface IDownloadItem
    {
        XmlElement ToXml(XmlDocument document);
    }

    /// <summary>
    /// One uploaded file: its name, size, stored path, content hash and, once the cloud has saved it, its file id.
    /// </summary>
    public class ItemUpload : IDownloadItem
    {
        public const string ElementName = "File";

        public ItemUpload(string filename, long size, string filePath, string hash)
            : this(filename, size, filePath, hash, string.Empty, string.Empty)
        {
        }

        public ItemUpload(string filename, long size, string filePath, string hash, string fileId, string details)
        {
            Filename = filename;
            Size = size;
            FilePath = filePath;
            Hash = hash;
            FileID = fileId;
            Details = details;
        }

        public string Filename { get; set; }
        public long Size { get; set; }
        public string FilePath { get; set; }
        public string Hash { get; set; }
        public string FileID { get; set; }
        public string Details { get; set; }

        public XmlElement ToXml(XmlDocument document)
        {
            var element = document.CreateElement(ElementName);
            element.SetAttribute("Filename", Filename ?? string.Empty);
            element.SetAttribute("Size", Size.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("FilePath", FilePath ?? string.Empty);
            element.SetAttribute("Hash", Hash ?? string.Empty);
            element.SetAttribute("FileID", FileID ?? string.Empty);
            element.SetAttribute("Details", Details ?? string.Empty);
            return element;
        }

        public static ItemUpload FromXml(XmlElement element)
        {
            long.TryParse(element.GetAttribute("Size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size);
            return new ItemUpload(element.GetAttribute("Filename"), size, element.GetAttribute("FilePath"),
                element.GetAttribute("Hash"), element.GetAttribute("FileID"), element.GetAttribute("Details"));
        }
    }

    /// <summary>
    /// A folder named in an upload notification, with the files and folders inside it.
    /// </summary>
    public class ItemFolder : IDownloadItem
    {
        public const string ElementName = "Folder";

        public string Name { get; set; }
        public List<IDownloadItem> Items { get; } = new List<IDownloadItem>();

        public XmlElement ToXml(XmlDocument document)
        {
            var element = document.CreateElement(ElementName);
            element.SetAttribute("Name", Name ?? string.Empty);
            foreach (var item in Items)
            {
                element.AppendChild(item.ToXml(document));
            }
            return element;
        }

        public static ItemFolder FromXml(XmlElement element)
        {
            var folder = new ItemFolder { Name = element.GetAttribute("Name") };
            foreach (var child in element.ChildNodes.OfType<XmlElement>())
            {
                folder.Items.Add(child.Name == ElementName ? FromXml(child) : ItemUpload.FromXml(child));
            }
            return folder;
        }
    }

    /// <summary>
    /// The items the cloud saved, in the order it lists them.
    /// </summary>
    public class UploadItemList
    {
        public IDownloadItem[] Items { get; set; } = new IDownloadItem[0];
    }

    /// <summary>
    /// Sent to the cloud when files have been stored in the zone: who uploaded, how much, the files and the metadata
    /// (parent folder, zone, options) that tell the cloud where to register them. As XML:
    /// &lt;UploadNotification UploadID=".." UserAgent=".." UploadBatchID=".." BytesUploaded=".." IsLastFile="true" IpAddress=".."&gt;
    ///   &lt;Metadata&gt;&lt;Entry Key="pid" Value=".."/&gt;...&lt;/Metadata&gt;
    ///   &lt;Items&gt;&lt;File Filename=".." Size=".." FilePath=".." Hash=".." FileID="" Details=""/&gt;...&lt;/Items&gt;
    /// &lt;/UploadNotification&gt;
    /// </summary>
    public class MeldaRixUploadNotification
    {
        public const string RootName = "UploadNotification";

        public string UploadID { get; set; }
        public string UserAgent { get; set; }
        public string UploadBatchID { get; set; }
        public long BytesUploaded { get; set; }
        public bool IsLastFile { get; set; }
        public string IpAddress { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
        public List<IDownloadItem> Items { get; } = new List<IDownloadItem>();

        public void Add(IDownloadItem item)
        {
            Items.Add(item);
        }

        /// <summary>
        /// A key given twice keeps the later value.
        /// </summary>
        public void AddMetadata(string key, string value)
        {
            Metadata[key] = value;
        }

        /// <summary>
        /// The notification as XML, signed on its root with each given signature.
        /// </summary>
        public string ToXmlString(params XmlSignatureParameters[] signatureParameters)
        {
            var document = new XmlDocument();
            var root = document.CreateElement(RootName);
            document.AppendChild(root);
            root.SetAttribute("UploadID", UploadID ?? string.Empty);
            root.SetAttribute("UserAgent", UserAgent ?? string.Empty);
            root.SetAttribute("UploadBatchID", UploadBatchID ?? string.Empty);
            root.SetAttribute("BytesUploaded", BytesUploaded.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("IsLastFile", IsLastFile ? "true" : "false");
            root.SetAttribute("IpAddress", IpAddress ?? string.Empty);
            var metadata = document.CreateElement("Metadata");
            foreach (var pair in Metadata)
            {
                var entry = document.CreateElement("Entry");
                entry.SetAttribute("Key", pair.Key);
                entry.SetAttribute("Value", pair.Value ?? string.Empty);
                metadata.AppendChild(entry);
            }
            root.AppendChild(metadata);
            var items = document.CreateElement("Items");
            foreach (var item in Items)
            {
                items.AppendChild(item.ToXml(document));
            }
            root.AppendChild(items);
            var xml = document.OuterXml;
            return signatureParameters != null && signatureParameters.Length > 0 ? AuthenticatedXml.Sign(xml, signatureParameters) : xml;
        }

        /// <summary>
        /// Parses a notification; with signature parameters given, each signature must match.
        /// </summary>
        public static MeldaRixUploadNotification FromXmlString(string xml, params XmlSignatureParameters[] signatureParameters)
        {
            var root = AuthenticatedXml.FromXml(xml, signatureParameters != null && signatureParameters.Length > 0, signatureParameters).Document.DocumentElement;
            long.TryParse(root.GetAttribute("BytesUploaded"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes);
            var notification = new MeldaRixUploadNotification
            {
                UploadID = root.GetAttribute("UploadID"),
                UserAgent = root.GetAttribute("UserAgent"),
                UploadBatchID = root.GetAttribute("UploadBatchID"),
                BytesUploaded = bytes,
                IsLastFile = string.Equals(root.GetAttribute("IsLastFile"), "true", StringComparison.OrdinalIgnoreCase),
                IpAddress = root.GetAttribute("IpAddress")
            };
            foreach (var entry in root.SelectNodes("Metadata/Entry").OfType<XmlElement>())
            {
                notification.AddMetadata(entry.GetAttribute("Key"), entry.GetAttribute("Value"));
            }
            foreach (var item in root.SelectNodes("Items/*").OfType<XmlElement>())
            {
                notification.Add(item.Name == ItemFolder.ElementName ? ItemFolder.FromXml(item) : ItemUpload.FromXml(item));
            }
            return notification;
        }

        /// <summary>
        /// Parses a notification from a request body; utf8 false reads it in the system's default encoding.
        /// </summary>
        public static MeldaRixUploadNotification FromBytes(byte[] data, bool utf8)
        {
            return FromXmlString((utf8 ? System.Text.Encoding.UTF8 : System.Text.Encoding.Default).GetString(data ?? new byte[0]));
        }
    }

    /// <summary>
    /// The cloud's answer to an upload notification: the ids of the files it registered (SavedFiles), those files as
    /// items (SavedItems) and, when the upload was shared, the share id. As XML:
    /// &lt;UploadAcknowledgement ShareID=".."&gt;
    ///   &lt;SavedFiles&gt;&lt;FileID&gt;..&lt;/FileID&gt;...&lt;/SavedFiles&gt;
    ///   &lt;SavedItems&gt;&lt;File Filename=".." Size=".." FilePath=".." Hash=".." FileID=".." Details=""/&gt;...&lt;/SavedItems&gt;
    /// &lt;/UploadAcknowledgement&gt;
    /// </summary>
    public class MeldaRixUploadAcknowledgement
    {
        public const string RootName = "UploadAcknowledgement";

        public string ShareID { get; set; }
        public string[] SavedFiles { get; set; } = new string[0];
        public UploadItemList SavedItems { get; set; } = new UploadItemList();

        public string ToXmlString(params XmlSignatureParameters[] signatureParameters)
        {
            var document = new XmlDocument();
            var root = document.CreateElement(RootName);
            document.AppendChild(root);
            root.SetAttribute("ShareID", ShareID ?? string.Empty);
            var savedFiles = document.CreateElement("SavedFiles");
            foreach (var id in SavedFiles ?? new string[0])
            {
                var file = document.CreateElement("FileID");
                file.InnerText = id;
                savedFiles.AppendChild(file);
            }
            root.AppendChild(savedFiles);
            var savedItems = document.CreateElement("SavedItems");
            foreach (var item in SavedItems?.Items ?? new IDownloadItem[0])
            {
                savedItems.AppendChild(item.ToXml(document));
            }
            root.AppendChild(savedItems);
            var xml = document.OuterXml;
            return signatureParameters != null && signatureParameters.Length > 0 ? AuthenticatedXml.Sign(xml, signatureParameters) : xml;
        }

        /// <summary>
        /// Null for empty text. With signature parameters given, each signature must match.
        /// </summary>
        public static MeldaRixUploadAcknowledgement FromXmlString(string xml, params XmlSignatureParameters[] signatureParameters)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }
            var root = AuthenticatedXml.FromXml(xml, signatureParameters != null && signatureParameters.Length > 0, signatureParameters).Document.DocumentElement;
            return new MeldaRixUploadAcknowledgement
            {
                ShareID = root.GetAttribute("ShareID"),
                SavedFiles = root.SelectNodes("SavedFiles/FileID").OfType<XmlElement>().Select(e => e.InnerText).ToArray(),
                SavedItems = new UploadItemList
                {
                    Items = root.SelectNodes("SavedItems/" + ItemUpload.ElementName).OfType<XmlElement>().Select(e => (IDownloadItem)ItemUpload.FromXml(e)).ToArray()
                }
            };
        }
    }
}
