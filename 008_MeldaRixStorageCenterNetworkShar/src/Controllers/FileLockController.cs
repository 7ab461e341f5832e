/*
 * Stores the services an API controller needs for its file-lock work: an ICicoService, an
 * ICicoEventHandler, a file utility, an IAuth and a logger, all supplied by constructor injection.
 * Construction fails unless every one is non-null.
 */
using System;
using System.Text.Json;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Attributes;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
#pragma warning disable CA1861

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    [ApiController]
    public class FileLockController : ControllerBase
    {
        private readonly ICicoService _cicoService;
        private readonly ICicoEventHandler _cicoEventHandler;
        private readonly IFileUtility _fileUtility;
        private readonly Util.IAuth _auth;
        /// <summary>
        /// The field initializer runs before the constructor body, so this SzcLogger instance is
        /// replaced by the injected logger on any successful construction.
        /// </summary>
        private readonly ILogger<FileLockController> _logger = new SzcLogger<FileLockController>();

        public FileLockController(ICicoService cicoService, ICicoEventHandler cicoEventHandler, IFileUtility fileUtility, Util.IAuth auth, ILogger<FileLockController> logger)
        {
            // Checks run in parameter order, so when several arguments are null the exception
            // names the first one.
            _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
            _cicoEventHandler = cicoEventHandler ?? throw new ArgumentNullException(nameof(cicoEventHandler));
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
    }
}
