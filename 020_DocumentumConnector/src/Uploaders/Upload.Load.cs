namespace DocumentumConnector.Uploaders
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using MeldaRix.Api.Common;
    using MeldaRix.Libraries.RemoteStorage;

    /// <summary>
    /// The standard (form) upload's request handling: a POST to upload.aspx?uploadid=..&amp;parentid=.. carrying the
    /// files in the page's file fields, or (raw=1) one file as the request body named by filename=.. . Each file goes
    /// into the parent folder or cabinet in the repository; the reply lists the uploaded items.
    /// </summary>
    public partial class Upload
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var data = UploadLogic.GetKeys(Context);
            SetCustomErrorPage(data);
            string uploadId = data["uploadid"] ?? "";
            string parentId = data["parentid"];

            ValidateIsPost(uploadId);
            ValidateParameters(uploadId, parentId);

            var files = new Hashtable();
            var fileHashes = new Hashtable();
            var itemsUploaded = new List<ItemUpload>();
            if (data["raw"] == "1" || data["raw"] == "true")
            {
                ProcessRawPostedFile(data["filename"], uploadId, files, fileHashes, parentId, itemsUploaded);
            }
            else
            {
                var fileControls = new[] { File1, File2, File3, File4, File5, File6, File7, File8, File9, File10, Filedata }.Where(control => control != null);
                ProcessFileControls(fileControls, uploadId, files, fileHashes, parentId, itemsUploaded);
            }

            var item = new CompoundResponse();
            foreach (var uploaded in itemsUploaded)
            {
                item.Add("id", uploaded.FileID);
                item.Add("filename", uploaded.Filename);
                item.Add("displayname", uploaded.Filename);
                item.Add("size", uploaded.Size);
                item.Add("md5", uploaded.Hash);
            }
            PublishEvent(itemsUploaded, item).GetAwaiter().GetResult();
        }
    }
}
