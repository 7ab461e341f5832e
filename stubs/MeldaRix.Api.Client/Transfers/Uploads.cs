// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Transfers, .Transfers.Uploaders): file uploads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Transfers.Uploaders;
using Newtonsoft.Json;

namespace MeldaRix.Api.Client.Transfers
{
    /// <summary>What to upload and where: the parent folder's URL, the name and size of the file.</summary>
    public class UploadSpecificationRequest
    {
        public string FileName { get; set; }
        public string Title { get; set; }
        public string Details { get; set; }
        public long FileSize { get; set; }
        public Uri Parent { get; set; }
        public string Tool { get; set; }
        public bool Overwrite { get; set; }
        public string BatchId { get; set; }
        public bool BatchLast { get; set; }
    }

    /// <summary>One uploaded file as the API reports it.</summary>
    public class UploadResult
    {
        public string Id { get; set; }
        public string Hash { get; set; }
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public long Size { get; set; }
        public string ParentID { get; set; }
        public string StreamID { get; set; }
    }

    /// <summary>The files an upload created.</summary>
    public class UploadResponse : List<UploadResult>
    {
    }
}

namespace MeldaRix.Api.Client.Transfers.Uploaders
{
    public class FileUploaderConfig
    {
        /// <summary>Milliseconds.</summary>
        public int HttpTimeout { get; set; } = 100000;
    }

    /// <summary>
    /// Uploads one stream: POST {parent}/Upload2 with the request parameters gives the upload
    /// specification; the content is then POSTed to its ChunkUri, whose answer lists the created files.
    /// </summary>
    public class FileUploader
    {
        private readonly MeldaRixClient _client;
        private readonly UploadSpecificationRequest _request;
        private readonly Stream _stream;
        private readonly int? _expirationDays;

        public FileUploader(MeldaRixClient client, UploadSpecificationRequest request, Stream stream, FileUploaderConfig config = null, int? expirationDays = null)
        {
            _client = client;
            _request = request;
            _stream = stream;
            _expirationDays = expirationDays;
            Config = config ?? new FileUploaderConfig();
        }

        public FileUploaderConfig Config { get; set; }

        public async Task<UploadResponse> UploadAsync(Dictionary<string, object> transferMetadata = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var parameters = new UploadRequestParams
            {
                Method = UploadMethod.Standard,
                Raw = true,
                FileName = _request.FileName,
                Title = _request.Title,
                Details = _request.Details,
                FileLength = _request.FileSize,
                Overwrite = _request.Overwrite,
                Tool = _request.Tool,
                BatchID = _request.BatchId,
                BatchLast = _request.BatchLast,
                ExpirationDays = _expirationDays
            };
            var specQuery = new Query<UploadSpecification>(_client, HttpMethod.Post, _request.Parent) { Body = parameters };
            specQuery.Action("Upload2");
            UploadSpecification spec = await specQuery.ExecuteAsync(cancellationToken).ConfigureAwait(false);

            var content = new StreamContent(_stream);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            Uri chunk = new Uri(spec.ChunkUri.AbsoluteUri + (spec.ChunkUri.Query.Length > 1 ? "&" : "?") + "finish=true&fmt=json");
            using (HttpResponseMessage response = await _client.SendRawAsync(HttpMethod.Post, chunk, content, null, false, cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<UploadResponse>(body, MeldaRixClient.JsonSettings) ?? new UploadResponse();
            }
        }
    }
}
