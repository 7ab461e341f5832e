using System;
using System.Collections.Generic;
using System.Net;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Common.Models;
using FileCopyService.FileTransfer;
using FileCopyService.FileTransfer.Model;
using FileCopyService.Threading.Model;
using System.IO;
using System.Web;
using Newtonsoft.Json;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace FileCopyService.API
{
    /// <summary>
    /// Allows manipulating Files.
    /// </summary>
    /// <remarks>
    /// Files are documents, such as word processing documents, presentations, and movies.
    /// </remarks>
    public class FileService
    {
        /// <summary>
        /// Passed to each upload as the pause between thread starts, in milliseconds.
        /// </summary>
        public const int PauseInMs = 100;
        /// <summary>
        /// Sent to the server as the "threads" parameter when requesting an upload specification.
        /// </summary>
        public const int NumberOfThreads = 4;

        /// <summary>
        /// Returns the Content-Stream for a file.
        /// </summary>
        /// <param name="context"> The SF Context for performing this operation.</param>
        /// <param name="file">The MeldaRixApiV1File retrieved using the API.</param>
        /// <param name="errorCode">The error code returned by the API, will be zero if there is no error or failure during the operation.</param>
        /// <param name="errorMsg">The error msg returned by the API, will be an empty string if there is no error or failure during the operation.</param>
        /// <returns>A Stream object containing the requested file's contents.</returns>
        public Stream GetContentStream(SFContext context, MeldaRixApiV1File file,  out int errorCode, out string errorMsg)
        {
            // The download operation looks the file up only by its id.
            var paramDict = new Dictionary<string, string>();
            paramDict.Add("id", file.Id);

            string downloadUrl = null;
            errorCode = 0;
            errorMsg = String.Empty;

            try
            {
                // Any failure here, including an SDKException for an error reply, becomes code 51
                // rather than propagating.
                downloadUrl = SFObject.GetSDKResponse<string>(context, "file", "download", paramDict);
            }
            catch (Exception ex)
            {
                errorCode = 51; // Exception thrown while trying to get download url.
                errorMsg = string.Format("File.GetContentStream: Caught {0} while trying to get download link for item {1}.", ex.GetType().Name, file.Id);
                return null;
            }

            // A successful call that still yields no link is reported separately as code 52.
            if (downloadUrl == null)
            {
                errorCode = 52; // Unable to get download url or file is not found.
                errorMsg = string.Format("File.GetContentStream: Failed to get download link for item {0}.", file.Id);
                return null;
            }
            Stream stream = null;
            try
            {
                var request = System.Net.WebRequest.Create(downloadUrl);
                // The proxy is applied only when one is configured; otherwise the request uses the
                // default.
                if( OnPremise.IsProxyConfigured() )
                {
                    request.Proxy = OnPremise.GetProxyObject(true);
                }
                // The caller owns the returned stream and the response behind it, and must dispose
                // it.
                stream = request.GetResponse().GetResponseStream();
            }
            catch (Exception ex)
            {
                // This message includes the whole exception and the URL, unlike the one for code
                // 51.
                errorCode = 53; // Exception thrown while trying to download the file. Most probably the link is incorrect or HTTP 404 error.
                errorMsg = string.Format("File.GetContentStream: Caught {0} while trying to get ContentStream for item {1}. URL: {2}", ex, file.Id, downloadUrl);
                return null;
            }

            if (stream == null)
            {
                errorCode = 54; // Unable to download file, yet haven't catch an exception due to some reason.
                errorMsg = string.Format("File.GetContentStream: Failed to get ContentStream for item {0}. URL: {1}", file.Id, downloadUrl);
                return null;
            }

            return stream;
        }

        /// <summary>
        /// Loops until the upload finishes; a hash mismatch on a resumed upload restarts it with
        /// startOver set so the server discards the partial data. Any other exception ends the loop
        /// and propagates.
        /// </summary>
        public void ResumeUpload(SFContext context, FileInfo sourceFile, MeldaRixApiV1File file, StatusHandler statusHandler, SFQItem sfq)
        {
            bool startOver = false;
            bool isComplete = false;
            while (!isComplete)
            {
                var parms = new Dictionary<string, string>();
                parms.Add("filename", file.Name);
                parms.Add("filesize", sourceFile.Length.ToString());
                parms.Add("pid", file.ParentId);
                parms.Add("tool", "StorageCenter");
                parms.Add("raw", "1");
                parms.Add("threads", NumberOfThreads.ToString());
                // Lower-cased because bool.ToString gives "True" or "False".
                parms.Add("startOver", startOver.ToString().ToLower());
                // A fresh specification is fetched on every pass, so a restart gets new upload and
                // finish URLs.
                MeldaRixApiV1UploadSpecification upSpec = SFObject.GetSDKResponse<MeldaRixApiV1UploadSpecification>(context, "file", "upload-threaded", parms);

                string resumeFileHash = upSpec.ResumeFileHash;
                long resumeFileSize = upSpec.ResumeFileSize;
                int resumeIndex = upSpec.ResumeIndex;
                bool canResume = upSpec.CanResume;
                string uploadUrl = upSpec.Uploadurl;
                string finishUrl = upSpec.Finishurl;

                var pauseOption = new ThreadStartPauseOption()
                {
                    PauseInMS = PauseInMs
                };

                try
                {
                    var uploader = new ThreadedFileUploader(uploadUrl, finishUrl, sourceFile.FullName, pauseOption, canResume, resumeFileSize, resumeFileHash, resumeIndex, statusHandler);
                    // The uploader returns the id of the created file, which is written back into
                    // the caller's object.
                    file.Id = uploader.Execute(sfq);
                    isComplete = true;
                }
                catch (ResumeHashMismatch)
                {
                    // No retry limit: repeated mismatches keep this loop running.
                    startOver = true;
                }
            }
        }

        /// <summary>
        /// Uploads the specified sourceFile to the given path of the StorageZone.
        /// </summary>
        /// <param name="context">The SF Context for performing this operation.</param>
        /// <param name="sourceFile">The source file from disk to be transsferred to the StorageZone.</param>
        /// <param name="name">Specified the name of the file after the upload operation.</param>
        /// <param name="parentId">Specifies the Id of the folder that the file should be created in.</param>
        /// <returns>Returns a MeldaRixApiV1File representing the newly created file.</returns>
        public MeldaRixApiV1File Create(SFContext context, FileInfo sourceFile, string name, string parentId, StatusHandler statusHandler, SFQItem sfq)
        {
            var file = new MeldaRixApiV1File();
            // A null name falls back to the local file name; an empty string is kept as given.
            file.Name = name ?? sourceFile.Name;
            file.ParentId = parentId;

            // The file is filled in by ResumeUpload, so its Id is set only after the upload
            // completes.
            ResumeUpload(context, sourceFile, file, statusHandler, sfq);

            return file;
        }

        /// <summary>
        /// Gets a specified Item.
        /// </summary>
        /// <param name="context">The SF Context for performing this operation.</param>
        /// <param name="id">The id of the Item to retrieve.</param>
        /// <param name="includeDeleted">If set to true, the request will also include the deleted items from the site.</param>
        /// <returns>MeldaRixApiV1File. The MeldaRixApiV1File returned is an instance of the interface AbstractItem, it could be an instance of the inherited class: File.</returns>
        public MeldaRixApiV1File GetById(SFContext context, string id, bool includeDeleted = false)
        {
            var parms = new Dictionary<string, string>();
            parms.Add("id", id);

            if (includeDeleted)
            {
                // Omitted entirely when false, leaving the server default.
                parms.Add("includeDeleted", "true");
            }
            return SFObject.GetSDKResponse<MeldaRixApiV1File>(context, "file", "getex", parms);
        }
    }
}
