/*
 * Sends a stored file to another storage center over HTTP, either whole or in fixed-size blocks,
 * with each response body passed through a MeldaRixRC4 transform keyed from the shared secret. A
 * new request copies the file from the storage provider into a temp directory named by a fresh
 * GUID. Block requests reopen that same temp file, using the GUID the caller got back in the
 * X-MeldaRix-RC header. A caller either omits part to get one whole-file response, or sends
 * part=-2 first and then later parts with rc. Every request registers an AppStatus task and
 * removes it when it finishes or fails, and the temp directory is deleted once the file's last
 * byte has been sent.
 */
#nullable enable
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.StorageCenter.BusinessLogic;
using MeldaRix.StorageCenter.BusinessLogic.Operations;
using MeldaRix.StorageCenter.BusinessLogic.Utils;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using MeldaRix.StorageCenter.Web.StorageCenter.Authentication;
using StorageCenter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Controllers
{
    /// <summary>
    /// The class has no controller base class, so the response is written directly through the
    /// injected IHttpContextWrapper and results come from ApiResult.
    /// </summary>
    [ApiController]
    public class RetrieveSC2SCController
    {
        private readonly IHttpContextWrapper _httpContext;
        private readonly IStorageCenterUtility _storageCenterUtility;
        private readonly ILogger<RetrieveSC2SCController> _logger;
        private const long BLOCK_SIZE = 32 * 1048576;  // 32MB blocks
        /// <summary>
        /// 262144 bytes; 32MB is exactly 128 of these buffers, so a block's reads end exactly on
        /// the block boundary.
        /// </summary>
        const int TRANSFORM_BUFFER_SIZE = 1048576 / 4;

        public RetrieveSC2SCController(
            IHttpContextWrapper httpContext, 
            IStorageCenterUtility storageCenterUtility, 
            ILogger<RetrieveSC2SCController> logger)
        {
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            _storageCenterUtility = storageCenterUtility ?? throw new ArgumentNullException(nameof(storageCenterUtility));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        // retrieve-sc2sc for storage cetner to storage center
        //
        [SCAuthorize("RetrieveSC2SC")]
        [HttpGet]
        [Route("~/RetrieveSC2SC.ashx")]
        public IResult RetrieveSC2SC()
        {
            // -1 means no AppStatus task is registered yet; the error handlers check for it before
            // removing a task.
            int pendingTask = -1;

            ICurrentHttpRequestWrapper request = _httpContext.Request;

            try
            {
                // Parse params
                string? sharedKey = request.Query["k"].FirstOrDefault();
                string? basePath = request.Query["p"].FirstOrDefault();
                string? filePath = request.Query["f"].FirstOrDefault();
                string? account = request.Query["a"].FirstOrDefault();
                string? part = request.Query["part"].FirstOrDefault();

                // The part parameter is optional; the other four are required, and any of them
                // missing is refused before any storage access.
                if (sharedKey is null || basePath is null || filePath is null || account is null)
                {
                    return ApiResult.Forbid("Invalid request.");
                }

                var secret = BusinessLogic.Configuration.SharedSecret();

                if (secret == null)
                {
                    return ApiResult.Forbid("Invalid credentials.");
                }

                // Only the first non-empty ';'-separated entry is used as the base path, so "a;b"
                // becomes "a".
                if (basePath.Contains(";"))
                {
                    basePath = basePath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)[0];
                }

                IStorageCenterProvider storageCenterProvider;
                try
                {
                    storageCenterProvider = _storageCenterUtility.GetNewStorageProvider(basePath);
                }
                catch (ArgumentException)
                {
                    // The provider factory rejects an unknown base path with ArgumentException,
                    // which is turned into a refusal here rather than a server error.
                    return ApiResult.Forbid("Invalid base path.");
                }

                if (filePath.Contains(@"../"))
                {
                    return ApiResult.Forbid("Invalid file.");
                }

                // A missing or non-numeric part stays at -1, which means the whole file goes in
                // one response. -2 starts a block transfer and values of 0 or more ask for that
                // block.
                var partNum = -1;
                if (part != null)
                {
                    try
                    {
                        partNum = int.Parse(part);
                    }
                    catch { partNum = -1; }
                }

                // log request
                if (partNum == -1)
                {
                    _logger.LogInformation($"RetrieveSC2SC START - {filePath}");
                }
                else
                {
                    _logger.LogInformation($"RetrieveSC2SC(part={partNum}) - {filePath}");
                    // The start marker shows the init request (-2) as block 000.
                    _logger.LogDebug($"RetrieveSC2SC S-{(partNum == -2 ? 0 : partNum):000} {filePath}");
                }

                // Handle resumption request
                string rc;
                string tempdir;
                string tempfile;

                // Both -1 and -2 go through this branch, so each one copies the file into a new
                // temp directory.
                if (partNum < 0)
                {
                    // it's a new request, not resumption
                    rc = Guid.NewGuid().ToString("n");

                    pendingTask = AppStatus.AddTask("sc2sc-" + rc, "retrieving from storage");
                    tempdir = BusinessLogic.Configuration.TempDir + "sc2sc-" + rc;
                    Directory.CreateDirectory(tempdir);
                    tempfile = tempdir + Path.DirectorySeparatorChar + "file";

                    // Copy file from storage
                    try
                    {
                        // When cloud storage is enabled, the file is first pulled into the local
                        // cache before it is copied to the temp file.
                        if (OnPremise.IsCloudStorageEnabled())
                            storageCenterProvider.CopyToLocalCache(new List<string> { basePath }, filePath, false, null);

                        storageCenterProvider.CopyToLocalFile(basePath, filePath, tempfile, null);

                    }
                    catch (Exception xe)
                    {
                        _logger.LogError(xe, "RetrieveSC2SC Copy Error");
                        AppStatus.DeleteTask(pendingTask, "error - not returned from storage");
                        return ApiResult.InternalServerError("Copy error.");
                    }

                    // A copy that finishes without creating the temp file is reported as not found
                    // rather than as a copy error.
                    if (!File.Exists(tempfile))
                    {
                        _logger.LogError("RetrieveSC2SC - 404 - " + filePath);
                        AppStatus.DeleteTask(pendingTask, "error - file not found");
                        return ApiResult.NotFound("File not found.");
                    }

                    _logger.LogDebug("RetrieveSC2SC COPY+ " + filePath);

                }
                else
                {
                    rc = _httpContext.Request["rc"] ?? "";
                    if (string.IsNullOrEmpty(rc))
                    {
                        _logger.LogError($"RetrieveSC2SC - Invalid request, missing 'rc' on query string for part = {partNum}");
                        AppStatus.DeleteTask(pendingTask, "error - missing 'rc' parameter");

                        return ApiResult.InternalServerError("Missing 'rc' parameter");
                    }

                    // Requiring the 32-hex-digit "n" GUID format means the temp directory name is
                    // always built from a GUID string like the one issued on the init request.
                    if (!Guid.TryParseExact(rc, "n", out _))
                    {
                        _logger.LogError($"RetrieveSC2SC - Invalid request, malformed 'rc' on query string for part = {partNum}");
                        return ApiResult.Forbid("Invalid request.");
                    }

                    // resuming request
                    pendingTask = AppStatus.AddTask("sc2sc-" + rc, "resuming request");

                    // The file is not copied again here; the block is served from the temp file
                    // the init request left behind.
                    tempdir = BusinessLogic.Configuration.TempDir + "sc2sc-" + rc;
                    tempfile = tempdir + Path.DirectorySeparatorChar + "file";

                }

                // Emit to stream
                FileStream? fileContents = null;
                bool wasFinalShot = false;

                var timerStart = DateTime.Now;

                try
                {
                    // FileShare.Read lets several block requests for the same rc read the temp
                    // file at the same time.
                    fileContents = new FileStream(tempfile, FileMode.Open, FileAccess.Read, FileShare.Read);

                    _httpContext.Response.StatusCode = StatusCodes.Status200OK;
                    _httpContext.Response.ContentType = "application/octet-stream";

                    _httpContext.Response.AppendHeader("Content-Disposition", "attachment; filename=file.dat");

                    if (partNum == -1)
                    {
                        AppStatus.UpdateTask(pendingTask, $"request entire file; {fileContents.Length/1024.0/1024.0:0.00}MB");
                        // Download entire file (no range)
                        string enckey = global::StorageCenter.Libraries.Encryption.Wrapper.CreateParameterHash().Generate(secret, new string[] { "file-key", basePath, filePath });

                        // Content-Length is the plain file length because the transform writes
                        // exactly as many bytes as it reads.
                        _httpContext.Response.AppendHeader("Content-Length", fileContents.Length.ToString());
                        EmitByteRangeEncrypted(fileContents, 0, fileContents.Length - 1, enckey);
                        SaveStats(1, fileContents.Length);

                        wasFinalShot = true;
                        AppStatus.DeleteTask(pendingTask, string.Format("finished in {0:0.00}sec; entire file ({1:0.00}MB)",
                            DateTime.Now.Subtract(timerStart).TotalSeconds, fileContents.Length / 1024.0 / 1024.0));
                    }

                    else
                    {
                        // Emit single block (partNum)
                        long blockSize = BLOCK_SIZE;

                        // The init request announces the rc, file size and block size in headers,
                        // then is served as block 0.
                        if (partNum == -2)
                        {
                            // this is the init - let caller know how to request the rest

                            _httpContext.Response.AppendHeader("X-MeldaRix-RC", rc);
                            _httpContext.Response.AppendHeader("X-MeldaRix-Size", fileContents.Length.ToString());
                            _httpContext.Response.AppendHeader("X-MeldaRix-Blocksize", blockSize.ToString());
                            // This is set before the key is derived, so the init response uses
                            // block 0's key.
                            partNum = 0;
                        }

                        long startByte = partNum * blockSize;
                        // Example for a 100MB file (104857600 bytes): part 3 gives startByte
                        // 100663296 and endByte min(104857600, 134217728) - 1 = 104857599, so
                        // 4194304 bytes.
                        long endByte = Math.Min(fileContents.Length, startByte + blockSize) - 1; // -1 is ok, as we're networking
                        // This is the ceiling of length/blockSize minus one. For 104857600 bytes
                        // that is (104857600 + 33554431) / 33554432 - 1 = 3, so the blocks are 0
                        // to 3.
                        long lastblock = (fileContents.Length + blockSize - 1) / blockSize - 1;
                        AppStatus.UpdateTask(pendingTask, string.Format("request block {0}/{1} ({2:0.00}MB)", partNum, lastblock, fileContents.Length/1024.0/1024.0));

                        // The block number is part of the hashed parameters, so each block has its
                        // own key, different from the whole-file key.
                        string enckey = global::StorageCenter.Libraries.Encryption.Wrapper.CreateParameterHash().Generate(secret, new string[] { "file-key", basePath, filePath, partNum.ToString() });

                        _httpContext.Response.AppendHeader("X-MeldaRix-Start", startByte.ToString());
                        _httpContext.Response.AppendHeader("Content-Length", (endByte - startByte + 1).ToString());
                        EmitByteRangeEncrypted(fileContents, startByte, endByte, enckey);
                        // Only the block that reaches the file's last byte counts as final. That
                        // lets the temp directory be removed and the file be counted once in the
                        // stats.
                        wasFinalShot = endByte == (fileContents.Length - 1);

                        SaveStats(wasFinalShot ? 1 : 0, endByte - startByte + 1);
                        _logger.LogDebug($"RetrieveSC2SC END-- {(endByte - startByte + 1) / (float)1024 / 1024:0.00}mb {DateTime.Now.Subtract(timerStart).TotalSeconds:0.00}sec {filePath}");
                        AppStatus.DeleteTask(pendingTask, string.Format("finished in {0:0.00}sec; block {1}/{2} ({3:0.00}MB)",
                            DateTime.Now.Subtract(timerStart).TotalSeconds, partNum, lastblock, fileContents.Length / 1024.0 / 1024.0));

                    }

                    fileContents.Close();
                }
                catch (Exception xe)
                {
                    if (pendingTask != -1)
                        AppStatus.DeleteTask(pendingTask, "error - " + xe.Message);

                    _logger.LogError(xe, "RetrieveSC2SC Send Error");
                    return ApiResult.InternalServerError(xe.Message);
                }
                finally
                {
                    if (fileContents != null)
                        fileContents.Close();

                    // The temp directory is kept after earlier blocks so later part requests can
                    // reopen it. Failures to delete it are logged only at debug level.
                    if (wasFinalShot)
                    {
                        try
                        {
                            Directory.Delete(tempdir, true);
                        }
                        catch (Exception _xe)
                        {
                            _logger.LogDebug(_xe, "Exception thrown.");
                        }
                    }
                }
            }
            catch (ThreadAbortException xe)
            {
                // A ThreadAbortException is logged and swallowed, so control reaches the final
                // return.
                _logger.LogDebug(xe, "Exception thrown.");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception thrown.");
                if (pendingTask != -1)
                    AppStatus.DeleteTask(pendingTask, "error - " + e.Message);
                return ApiResult.InternalServerError("Request failed.");
            }

            // A streamed file has already started the response; there is nothing left to write.
            return _httpContext.Response.Started ? ApiResult.DoNothing() : ApiResult.Ok();
        }

        /// <summary>
        /// Adds one file and the bytes sent to today's SC2SC totals. Any failure is swallowed so
        /// stats can never fail a transfer.
        /// </summary>
        private void SaveStats(int fileCount, long bytesSent)
        {
            try
            {
                DailyStats today = new DailyStats(DateTime.Today);
                today.RecordSC2SC(fileCount, bytesSent);
                today.Save();
            }
            catch (Exception xe)
            {
                _logger.LogDebug(xe, "Exception thrown.");
            }
        }

        /// <summary>
        /// Emit file encrypted
        /// </summary>
        /// <param name="file"></param>
        /// <param name="startOfs"></param>
        /// <param name="endOfs"></param>
        /// <param name="key"></param>
        /// <returns>The number of bytes emitted</returns>
        private long EmitByteRangeEncrypted(FileStream file, long startOfs, long endOfs, string key)
        {
            // Streams the inclusive range startOfs..endOfs of the file through a freshly keyed
            // MeldaRixRC4 object, flushing after every buffer, and stops early if the client
            // disconnects.
            ICurrentHttpResponseWrapper response = _httpContext.Response;
            var cs = new CloudStorage();
            var rc4 = new MeldaRixRC4();

            // The raw key bytes come from both the per-request key string and this IV; the
            // receiver needs the same values to reverse the transform.
            var IV = global::StorageCenter.InitializationVector.GetInitializationVector(null);
            rc4.Key = cs.GetRawKeyBytes(key, IV);

            file.Seek(startOfs, SeekOrigin.Begin);

            long bytesToEmit = endOfs - startOfs + 1; // +1 for inclusive loop
            int bytesRead = 0;
            long bytesEmitted = 0;
            byte[] buffer = new byte[TRANSFORM_BUFFER_SIZE];
            byte[] transformedBuffer = new byte[TRANSFORM_BUFFER_SIZE];

            while (bytesToEmit > 0)
            {
                if (response.IsClientConnected)
                {
                    // Each read asks for a full buffer whatever is left in the range. The range
                    // stays exact because block starts and lengths are multiples of the buffer
                    // size, or the range ends at end of file.
                    bytesRead = file.Read(buffer, 0, TRANSFORM_BUFFER_SIZE);
                    if (bytesRead > 0)
                    {
                        rc4.TransformBlock(buffer, 0, bytesRead, transformedBuffer, 0);

                        response.OutputStream.Write(transformedBuffer, 0, bytesRead);
                        response.Flush();

                        bytesToEmit -= bytesRead;
                        bytesEmitted += bytesRead;
                    }
                }
                else
                {
                    // A disconnected client ends the loop at once, so the returned count can be
                    // less than the range length.
                    bytesToEmit = -1;
                }
            }

            return bytesEmitted;
        }

    }
}
