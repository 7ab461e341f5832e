/*
 * Upload result: a success flag, a message or an error, and compound item responses grouped by
 * name.
 */
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using System.Collections.Generic;
namespace MeldaRix.StorageCenter.NetworkShareConnector.Models
{
    public class FileUploadResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public ApiError Error { get; set; }

        public Dictionary<string, CompoundResponse[]> Data { get; set; }
    }
}
