/*
 * Wraps calls to the ASP.NET Core Results factory in helpers that each return one IResult with a
 * fixed status. The helpers that take optional content use the bare status result when
 * content.HasValue() is false. Otherwise they return a content result that carries that text with
 * the same status.
 */
using System.IO;
using Microsoft.AspNetCore.Http;
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.Web.Shared
{
    public static class ApiResult
    {
        public static IResult Html(string content, int statusCode)
        {
            return Results.Content(content, "text/html", null, statusCode);
        }

        public static IResult Forbid(string content = null)
        {
            // With no content, Results.Forbid runs the authentication forbid handling and writes
            // no body of its own. With content, a plain 403 response carries the text.
            return content.HasValue() ? Results.Content(content, null, null, StatusCodes.Status403Forbidden) : Results.Forbid();
        }

        public static IResult Ok(string content = null, string contentType = null)
        {
            return content.HasValue() ? Results.Content(content, contentType, null, StatusCodes.Status200OK) : Results.Ok();
        }

        public static IResult OkJson(object content)
        {
            // The object is serialized as the JSON body of a 200 response.
            return Results.Ok(content);
        }

        public static IResult NoContent()
        {
            return Results.NoContent();
        }

        public static IResult PartialContent(Stream stream, string contentType)
        {
            // enableRangeProcessing makes the framework honour Range request headers and answer
            // with 206 and only the requested bytes. No download name is passed, so no attachment
            // disposition is set.
            return Results.File(stream, contentType, null, enableRangeProcessing: true);
        }

        public static IResult File(Stream stream, string contentType, string fileDownloadName)
        {
            // A non-null fileDownloadName adds a Content-Disposition attachment header with that
            // name.
            return Results.File(stream, contentType, fileDownloadName);
        }

        public static IResult Redirect(string url)
        {
            return Results.Redirect(url);
        }

        public static IResult BadRequest(string content, string contentType = null)
        {
            return Results.Content(content, contentType, null, StatusCodes.Status400BadRequest);
        }

        public static IResult NotFound(string content = null)
        {
            return content.HasValue() ? Results.Content(content, null, null, StatusCodes.Status404NotFound) : Results.NotFound();
        }

        public static IResult RequestEntityTooLarge(string content, string contentType = null)
        {
            return Results.Content(content, contentType, null, StatusCodes.Status413PayloadTooLarge);
        }

        public static IResult ServiceUnavailable(string content)
        {
            return Results.Content(content, null, null, StatusCodes.Status503ServiceUnavailable);
        }

        public static IResult InternalServerError(string content, string contentType = null)
        {
            return Results.Content(content, contentType, null, StatusCodes.Status500InternalServerError);
        }

        public static IResult Bytes(byte[] buffer, string contentType)
        {
            return Results.Bytes(buffer, contentType);
        }

        public static IResult DoNothing()
        {
            // Results.Empty writes nothing and leaves the status code and headers as they already
            // stand.
            return Results.Empty;
        }
    }
}
