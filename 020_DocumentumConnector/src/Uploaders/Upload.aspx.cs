/*
 * Receives uploaded files for this web page and stores each one in the repository folder named by
 * a parent id. The validation helpers write an error or redirect and end the response on bad
 * input. The processing methods take files from NeatUpload InputFile controls, or from the raw
 * request body, and call DocumentumUtility.Upload for each one. Each stored file adds an
 * ItemUpload to a shared list, and PublishEvent reads that list to raise one upload event per file
 * before it writes the success reply. The optional redirect address set by SetCustomErrorPage
 * controls whether errors redirect the browser or are written out.
 */
namespace DocumentumConnector.Uploaders
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    using AutoMapper;

    using Brettle.Web.NeatUpload;

    using MeldaRix.Api.Client;
    using MeldaRix.Api.Common;
    using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
    using MeldaRix.Libraries.RemoteStorage;
    using MeldaRix.Libraries.StorageCenter;
    using MeldaRix.Libraries.Filters;

    using MeldaRix.Libraries.Common.Extensions;
    using MeldaRix.Libraries.Security.Cryptography;

    using DocumentumConnector.Util;
    using DocumentumConnector.Mappers;
    using MeldaRix.Libraries;
    using MeldaRix.Libraries.V6Compatibility;

    using MeldaRixItem = MeldaRix.Api.Models.Item;
    using MeldaRixUser = MeldaRix.Api.Models.User;
    using MeldaRixClientItem = MeldaRix.Api.Client.Models.Item;
    using MeldaRixClientUser = MeldaRix.Api.Client.Models.User;
    using OnPremise = DocumentumConnector.Util.OnPremise;
    using StorageCenterOptions = MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions;

    public partial class Upload : System.Web.UI.Page
    {
        protected HtmlForm Form1;

        /// <summary>
        /// Checks the format of the upload id in ValidateParameters, using the
        /// InputParameterValidator created by default.
        /// </summary>
        private IInputParameterValidator InputParameterValidator { get; set; } = new InputParameterValidator();

        /// <summary>
        /// Up to ten NeatUpload file inputs from the form. ProcessFileControls counts and uploads
        /// each one that holds a file.
        /// </summary>
        protected InputFile File1;
        protected InputFile File2;
        protected InputFile File3;
        protected InputFile File4;
        protected InputFile File5;
        protected InputFile File6;
        protected InputFile File7;
        protected InputFile File8;
        protected InputFile File9;
        protected InputFile File10;
        /// <summary>
        /// File input for a single posted file field.
        /// </summary>
        protected InputFile Filedata;

        protected Label lblResults;

        /// <summary>
        /// Empty means errors are written to the response. Otherwise WriteErrorOrRedirect sends the
        /// browser here. It is only set by SetCustomErrorPage, and only after the address passes
        /// IsTrustedRedirect.
        /// </summary>
        private string _redirectOnErrorPage = "";

        /// <summary>
        /// Static, so it is shared by every request. It is prefixed to file names to build the
        /// destination path recorded in each ItemUpload.
        /// </summary>
        private static string targetPath = "";

        /// <summary>
        /// Raises one connector upload event for each uploaded item, then writes the compound item
        /// as a success reply and ends the response. A failure for one item is logged at trace
        /// level and does not stop the other items or the reply.
        /// </summary>
        public async Task PublishEvent(List<ItemUpload> itemsUploaded, CompoundResponse item)
        {
            foreach (ItemUpload ItemUploaded in itemsUploaded)
            {
                try
                {
                    DocumentumSerializer ds = DocumentumSerializer.GetInstance();
                    // Turns the stored file id back into a path so that the serializer can build
                    // an item model from the file system entry.
                    string uploadedFolderPath = FileUtility.GetDecryptedFolderPathById(ItemUploaded.FileID);
                    System.IO.FileSystemInfo sfItem = FileUtility.Get(uploadedFolderPath);
                    ConnectorEventHandler eventHandler = new ConnectorEventHandler();
                    IInternalMeldaRixClient client = await ShareUtility.GetMeldaRixClientAsync(false, null);
                    MeldaRixItem odataItem = ds.ToOData(sfItem);
                    //hack because it is a new object so we got to tweak it
                    string strURL = odataItem.url.ToString();
                    // The serialized URL points at this page, so its page segment is swapped for
                    // the API path before the event is sent. For example, ".../upload.aspx/..."
                    // becomes ".../v3/...".
                    strURL = strURL.Replace("upload.aspx", "v3");
                    odataItem.url = new Uri(strURL);
                    IMapper mapper = SFClientModelMapper.GetMapper();
                    // The event uses the size and hash recorded at upload time and the protocol
                    // label "CIFS".
                    await eventHandler.PublishConnectorUploadEvent(client, mapper.Map<MeldaRixClientItem>(odataItem), ItemUploaded.Size, ItemUploaded.Hash, "CIFS", null);
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.TRACE, LogMessageType.TRACE, "Failed to publish event. " + ex?.ToString());
                }
            }
            // Runs after the loop, so the success reply is written even when every event failed.
            ApiHelper.WriteSuccessCompoundArray("item", item); 
            Response.End();
        }

        /// <summary>
        /// Reads the optional error redirect from the request data. When both keys are present,
        /// "redirectonerror" wins because it is checked last. An address that fails
        /// IsTrustedRedirect, or any exception, leaves the field empty, so the error is written
        /// instead.
        /// </summary>
        private void SetCustomErrorPage(NameValueCollection data)
        {
            try
            {
                if (!String.IsNullOrEmpty(data["redirectonfail"]))
                {
                    _redirectOnErrorPage = data["redirectonfail"];
                }
                if (!String.IsNullOrEmpty(data["redirectonerror"]))
                {
                    _redirectOnErrorPage = data["redirectonerror"];
                }
                if (!IsTrustedRedirect(_redirectOnErrorPage))
                {
                    _redirectOnErrorPage = "";
                }
            }
            catch
            {
                _redirectOnErrorPage = "";
            }
        }

        /// <summary>
        /// A path on this site, or an http(s) page on this site's host or on a host under the storage center's trusted
        /// domains (the web app that posts the form). Any other address is not followed, and the error is written.
        /// </summary>
        private bool IsTrustedRedirect(string url)
        {
            // An empty address means there is no redirect, and it passes as is.
            if (url == "")
            {
                return true;
            }
            // Whitespace or control characters inside the address are rejected outright.
            if (url.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            {
                return false;
            }
            if (url.StartsWith("/"))
            {
                // A site-relative path is accepted, but "//host" and "/\host" are rejected because
                // browsers treat them as addresses on another host.
                return !url.StartsWith("//") && !url.StartsWith("/\\");
            }
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                return false;
            }
            string host = uri.Host.ToLowerInvariant();
            // Matches whole labels only: a trusted entry ".example.com" is trimmed to
            // "example.com", so "app.example.com" and "example.com" pass but "badexample.com" does
            // not. Empty entries are skipped.
            return host == Request.Url.Host.ToLowerInvariant()
                || V6Config.Get<StorageCenterOptions>().GetTrustedTLDsList().Select(tld => tld.TrimStart('.')).Any(tld => tld != "" && (host == tld || host.EndsWith("." + tld)));
        }

        private void ValidateIsPost(string uploadID)
        {
            // Any method other than POST is logged and reported, and the response is then ended.
            if (this.Page.Request.HttpMethod != "POST")
            {
                // Called by user, return 405 "Method Not Allowed" to make it clear this is not a valid request.
                string msg = string.Format("upload.aspx: ID='{0}' Invalid request method - {1}.", uploadID, Request.HttpMethod);
                LogManager.WriteLog(LogLevel.ERROR, LogMessageType.EXCEPTION, msg);
                WriteErrorOrRedirect(msg);
                Response.Write(string.Format("ERROR: {0}", msg));
                Response.End();
            }
        }

        /// <summary>
        /// Redirects when a checked error page is set, and otherwise writes the message as an API
        /// error.
        /// </summary>
        private void WriteErrorOrRedirect(string msg)
        {
            if (_redirectOnErrorPage != "")
            {
                Response.Redirect(_redirectOnErrorPage);
            }
            else
            {
                ApiHelper.WriteError(msg);
            }
        }

        /// <summary>
        /// Returns the sum of ProcessFileControl results, which is the number of controls that held
        /// a file. Zero-byte files count too.
        /// </summary>
        private static int ProcessFileControls(IEnumerable<InputFile> fileControls, string uploadId,
                                                    Hashtable files, Hashtable fileHashes, string parentid, List<ItemUpload> itemsUploaded)
        {
            int numFilesProcessed = 0;
            foreach (InputFile fileControl in fileControls)
            {
                numFilesProcessed += ProcessFileControl(fileControl, uploadId, files, fileHashes, parentid, itemsUploaded);
            }
            return numFilesProcessed;
        }

        private static int ProcessFileControl(InputFile fileControl, string uploadId,
                                            Hashtable files, Hashtable fileHashes, string parentid, List<ItemUpload> itemsUploaded)
        {
            // An empty input adds 0 to the count.
            if (!fileControl.HasFile)
            {
                return 0;
            }

            // Zero-byte files go to ProcessZeroByteFile. They are not sent to the repository and
            // do not add an ItemUpload.
            if (fileControl.ContentLength == 0)
            {
                return ProcessZeroByteFile(fileControl.FileName, uploadId, files, parentid);
            }

            string actualFilename = Utils.SanitizeFilename(fileControl.FileName);
            string targetFilepath = targetPath + actualFilename;

            string destinationPath = targetFilepath;
            string errorString = null;
            long size = fileControl.ContentLength;

            // Sends the NeatUpload temporary file to the parent folder and returns the new file id
            // through the out parameter.
            if (!DocumentumUtility.Upload(actualFilename, parentid, fileControl.TmpFile.FullName.ToString(), out errorString, out string fileId))
            {
                LogManager.WriteLog(LogLevel.ERROR, LogMessageType.EXCEPTION,
                    string.Format("upload-streaming-2.aspx.cs Page_Load(): Upload failed for File:({0}) Error:({1})", actualFilename, errorString));

                if (!string.IsNullOrEmpty(errorString))
                {
                    ApiHelper.WriteError(ApiErrorCode.InternalServerError, errorString);
                }
                else
                {
                    ApiHelper.WriteError(ApiErrorCode.InternalServerError, string.Format("upload-streaming-2.aspx.cs Page_Load(): Upload failed for File:({0})", actualFilename));
                }
                // Response.End aborts the request thread, so the ItemUpload below is not added for
                // a failed file.
                HttpContext.Current.Response.End();
            }

            // The hash is the one NeatUpload computed while it received the stream.
            ItemUpload itemUploaded = new ItemUpload(actualFilename, size, destinationPath, fileControl.FinalHash, fileId, String.Empty);
            itemsUploaded.Add(itemUploaded);

            return 1;
        }

        /// <summary>
        /// Creates an empty file in a per-upload temporary folder and records its path in files,
        /// with the sanitized original name as the value. It always returns 1.
        /// </summary>
        private static int ProcessZeroByteFile(string filename, string uploadId, Hashtable files, string parentid)
        {
            filename = Utils.SanitizeFilename(filename);
            string temporaryPath = Configuration.TempDir + "ul-" + uploadId + Path.DirectorySeparatorChar;
            string destinationPath;
            if (!Directory.Exists(temporaryPath))
            {
                Directory.CreateDirectory(temporaryPath);
            }

            // The name comes from the entry count plus the original extension. For example, with
            // one entry already in files, "notes.txt" becomes "file1.txt".
            destinationPath = "file" + files.Keys.Count + Path.GetExtension(filename);

            if (!Directory.Exists(temporaryPath))
            {
                Directory.CreateDirectory(temporaryPath);
            }

            FileStream fileStream = new FileStream(temporaryPath + destinationPath, FileMode.Create,
                                                          FileAccess.ReadWrite);
            fileStream.Close();
            // Hashtable.Add throws if this path is already a key.
            files.Add(temporaryPath + destinationPath, filename);

            return 1;
        }

        /// <summary>
        /// Handles a body that holds only the file bytes. It reads the whole request into memory,
        /// writes the bytes to a per-upload temporary folder, uploads them, and deletes the folder
        /// whether or not the upload succeeded.
        /// </summary>
        private int ProcessRawPostedFile(string filename, string uploadId,
                                       Hashtable files, Hashtable fileHashes, string parentid, List<ItemUpload> itemsUploaded)
        {
            filename = Utils.SanitizeFilename(filename);

            string temporaryPath = OnPremise.ReadFromConfigFile("TempDir").TrimEnd('/') + Path.DirectorySeparatorChar + "ul-" + uploadId + Path.DirectorySeparatorChar;

            if (!Directory.Exists(temporaryPath))
            {
                Directory.CreateDirectory(temporaryPath);
            }

            string destinationPath = temporaryPath + filename;

            string targetFilepath = targetPath + filename;

            LogManager.WriteLog1(LogLevel.TRACE, LogMessageType.DEBUG,
                    string.Format("upload.aspx.cs ProcessRawPostedFile(): using new code={0}, Request.TotalBytes={1}", !Configuration.DisableFlashUploadImprovements, Request.TotalBytes));

            // The buffer is sized to the full request, so the memory used grows with the upload
            // size.
            int bufferSize = Request.TotalBytes;
            byte[] streamBuffer = new byte[bufferSize];

            Stream stream = Request.InputStream;

            int totalRead = 0;
            // Read can return fewer bytes than asked for, so the loop runs until the buffer is
            // full or the stream ends. For example, a TotalBytes of 5000 might arrive as 4096 and
            // then 904.
            while (totalRead < bufferSize)
            {
                int read = stream.Read(streamBuffer, totalRead, bufferSize - totalRead);
                if (read <= 0)
                {
                    break;
                }
                totalRead += read;
            }
            stream.Close();

            FileStream fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.ReadWrite);
            // Writes only the bytes actually read, which can be fewer than the buffer length.
            fileStream.Write(streamBuffer, 0, totalRead);
            fileStream.Close();

            string errorString = null;

            if (!DocumentumUtility.Upload(filename, parentid, destinationPath, out errorString, out string fileId))
            {
                LogManager.WriteLog(LogLevel.ERROR, LogMessageType.EXCEPTION,
                    string.Format("upload-streaming-2.aspx.cs Page_Load(): Upload failed for File:({0}) Error:({1})", filename, errorString));

                if (!string.IsNullOrEmpty(errorString))
                {
                    ApiHelper.WriteError(ApiErrorCode.InternalServerError, errorString);
                }
                else
                {
                    ApiHelper.WriteError(ApiErrorCode.InternalServerError, string.Format("upload-streaming-2.aspx.cs Page_Load(): Upload failed for File:({0})", filename));
                }

                // Cleans up before ending, because Response.End stops the code below from running.
                NeatUploadUtils.DeleteDirectory(temporaryPath);

                Response.End();
            }

            NeatUploadUtils.DeleteDirectory(temporaryPath);

            // Records the size as TotalBytes, not the number of bytes read, and leaves the hash
            // empty because none is computed here.
            ItemUpload itemUploaded = new ItemUpload(filename, bufferSize, targetFilepath, "", fileId, String.Empty);
            itemsUploaded.Add(itemUploaded);

            return 1;
        }

        /// <summary>
        /// Ends the response when the upload id is empty or fails the validator, or when the parent
        /// id is null or empty.
        /// </summary>
        private void ValidateParameters(string uploadID, string parentId)
        {
            if (uploadID == "" || parentId.IsNullOrEmpty() || !InputParameterValidator.IsUploadIdValid(uploadID))
            {
                string msg = string.Format("upload-streaming-2.aspx: ID='{0}' Missing or invalid parameters.", uploadID);
                LogManager.WriteLog(LogLevel.ERROR, LogMessageType.EXCEPTION, msg);
                ApiHelper.WriteError(msg);
                Response.End();
            }
        }
        #region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent runs before base.OnInit, so designer setup is finished before the
        /// base page raises its Init event.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {

        }
        #endregion
    }
}
