/*
 * Handles uploads over a wrapped HTTP context, with separate entry points for receiving upload
 * data and for finishing, each returning an IResult.
 */
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services;

public interface IThreadedUploadService
{
    Task<IResult> HandleUploadData(IHttpContextWrapper httpContext);

    Task<IResult> HandleUploadFinish(IHttpContextWrapper httpContext);
}
