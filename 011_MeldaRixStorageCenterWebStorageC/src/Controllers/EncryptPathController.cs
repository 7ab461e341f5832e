using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MeldaRix.StorageCenter.BusinessLogic.Services.EncryptPathService;
using MeldaRix.StorageCenter.Web.StorageCenter.Authentication;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using System;
using System.Linq;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Controllers
{
    /// <summary>
    /// Controller to turn a connector path into that connector's item id.
    /// </summary>
    [ApiController]
    public class EncryptPathController
    {
        private readonly IHttpContextWrapper _httpContext;
        private readonly IEncryptPathService _encryptPathService;

        public EncryptPathController(IHttpContextWrapper httpContext, IEncryptPathService encryptPathService)
        {
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            _encryptPathService = encryptPathService ?? throw new ArgumentNullException(nameof(encryptPathService));
        }

        /// <summary>
        /// Return the item id of "path" for the connector named by "provider" ("cifs" or "sp"); empty for any other.
        /// </summary>
        [HttpGet]
        [Route("~/EncryptPath.ashx")]
        [SCAuthorize("ZoneHash")]
        public IResult EncryptPath()
        {
            ICurrentHttpRequestWrapper request = _httpContext.Request;

            var result = _encryptPathService.EncryptPath(request.Query["provider"].FirstOrDefault(), request.Query["path"].FirstOrDefault());
            // The caller keeps the link as it was on an empty reply (e.g. a provider with no id scheme here).
            if (!result.IsSuccess)
            {
                return ApiResult.Ok(string.Empty, "text/plain");
            }

            // The id alone, as plain text: the caller puts the reply into an item link as it stands.
            return ApiResult.Ok(result.Value, "text/plain");
        }
    }
}
