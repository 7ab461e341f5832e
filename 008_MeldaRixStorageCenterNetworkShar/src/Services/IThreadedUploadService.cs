/*
 * Declares two asynchronous upload handlers, one for data and one for finishing, each taking a
 * wrapped HTTP context and returning an IResult.
 */
#nullable enable

using System.Threading.Tasks;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    public interface IThreadedUploadService
    {
        Task<IResult> HandleUploadData(IHttpContextWrapper httpContext);
        Task<IResult> HandleUploadFinish(IHttpContextWrapper httpContext);
    }
}
