/*
 * Exposes check-out and check-in of network share files. Each action decrypts the parent id into a
 * file path, asks the CICO service to lock or unlock that path, then reports the change through
 * the CICO event handler. Discard and DeleteByItem unlock in the same way and differ only in the
 * event they raise and in their logging. Failures inside each action's try block become a 500
 * ODataException whose message starts with the check-in or check-out failure text, with a separate
 * message when the service endpoint cannot be reached.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using NetworkShareConnector.Util;
using System;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Web.Http;

namespace NetworkShareConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(false)]
    public class FileLockController : ApiController
    {
        private readonly ICicoService _cicoService;

        private readonly ICicoEventHandler _cicoEventHandler;

        private readonly IFileUtility _fileUtility;
        private readonly IAuth _auth;

        private readonly Microsoft.Extensions.Logging.ILogger<FileLockController> _logger = new SzcLogger<FileLockController>();

        /// <summary>
        /// Wires the production objects. The event handler gets its own FileLockEnumeration, built
        /// on a separately created CICO service and file utility rather than the instances passed
        /// to the controller.
        /// </summary>
        public FileLockController()
            : this(CICO.CicoClientWrapper.CreateCicoService(),
                new CicoEventHandler(new MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics.ConnectorEventHandler(), new NetworkShareSerializer(),
                    new FileLockEnumeration(CICO.CicoClientWrapper.CreateCicoService(), new FileUtilityWrapper(), new SzcLogger<FileLockEnumeration>()),
                    new MeldaRix.StorageCenter.Connector.Web.Shared.Util.MeldaRixClientFactory(), new SzcLogger<CicoEventHandler>()),
                new FileUtilityWrapper(),
                new AuthWrapper())
        { }

        /// <summary>
        /// Every dependency is required; a null throws ArgumentNullException at construction
        /// instead of failing later inside an action.
        /// </summary>
        public FileLockController(ICicoService cicoService, ICicoEventHandler cicoEventHandler, IFileUtility fileUtility, IAuth auth)
        {
            _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
            _cicoEventHandler = cicoEventHandler ?? throw new ArgumentNullException(nameof(cicoEventHandler));
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        }

        [CicoEnabled]
        public async Task<HttpResponseMessage> Discard(string parentid, string grandparentid)
        {
            // Decryption and its debug log sit outside the try, so an exception thrown here is not
            // wrapped in the check-in ODataException.
            string filePath = this._fileUtility.GetDecryptedFolderPathById(parentid);
            _logger.LogDebug($"FileLock.Discard: called for [ParentId: {parentid}, DecryptedFilePath: {filePath}]");

            try
            {
                // The unlock must complete before the discard event is raised, so a failed unlock
                // leaves no event behind.
                await this._cicoService.UnlockFile(filePath);
                await this._cicoEventHandler.FileLockDiscardEvent(filePath, Request.RequestUri);

                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            catch (EndpointNotFoundException)
            {
                // EndpointNotFoundException is the WCF error for an unreachable service endpoint.
                // It gets the service-not-running text instead of the raw exception message and,
                // unlike other errors, is not logged.
                throw new ODataException(HttpStatusCode.InternalServerError, AppResources.ErrGenericCheckInFail + "\n" + AppResources.ErrCicoServiceNotRunning);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred");
                throw new ODataException(HttpStatusCode.InternalServerError, AppResources.ErrGenericCheckInFail + "\n" + ex.Message);
            }
        }

        [CicoEnabled]
        public async Task<FileLock> CreateByItem(string parentid)
        {
            try
            {
                // Here the user id lookup and the path decryption sit inside the try, so their
                // failures are also wrapped in the check-out error.
                string sfUserId = await this._auth.GetMeldaRixUserIdForCurrentADUser();
                string filePath = this._fileUtility.GetDecryptedFolderPathById(parentid);
                _logger.LogDebug("CreateByItem: called for filePath:" + filePath + " and sfUserId:" + sfUserId);

                var lockedFileInfo = await this._cicoService.LockFile(filePath, sfUserId);

                // The parent id serves as both constructor ids and as LockId.
                // ExpirationTimeInMinutes is the remaining lock time rounded to the nearest minute
                // by Convert.ToInt32: an expiry 29.6 minutes ahead gives 30, and an expiry already
                // past gives a negative value.
                FileLock fileLock = new FileLock(parentid, parentid)
                {
                    LockId = parentid,
                    LockType = LockType.CheckOut,
                    ExpirationDate = lockedFileInfo.ExpirationDate,
                    ExpirationTimeInMinutes = Convert.ToInt32((lockedFileInfo.ExpirationDate - DateTime.UtcNow).TotalMinutes),
                    Owner = new User(sfUserId)
                };

                // The create event is raised only after the lock succeeds, and it receives the
                // service's lock info together with the request URI.
                await this._cicoEventHandler.FileLockCreateEvent(filePath, lockedFileInfo, Request.RequestUri);

                return fileLock;
            }
            catch (EndpointNotFoundException)
            {
                throw new ODataException(HttpStatusCode.InternalServerError, AppResources.ErrGenericCheckOutFail + "\n" + AppResources.ErrCicoServiceNotRunning);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred");
                throw new ODataException(HttpStatusCode.InternalServerError, AppResources.ErrGenericCheckOutFail + "\n" + ex.Message);
            }
        }

        [CicoEnabled]
        public async Task<HttpResponseMessage> DeleteByItem(string parentid, string id)
        {
            // Unlocks exactly as Discard does, with the same error wrapping, but raises a
            // FileLockDeleteEvent instead.
            string filePath = this._fileUtility.GetDecryptedFolderPathById(parentid);
            _logger.LogDebug($"DeleteByItem: called for Id: {id}, filePath: {filePath}");

            try
            {
                await this._cicoService.UnlockFile(filePath);
                await this._cicoEventHandler.FileLockDeleteEvent(filePath, Request.RequestUri);

                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            catch (EndpointNotFoundException)
            {
                throw new ODataException(HttpStatusCode.InternalServerError, AppResources.ErrGenericCheckInFail + "\n" + AppResources.ErrCicoServiceNotRunning);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred");
                throw new ODataException(HttpStatusCode.InternalServerError, AppResources.ErrGenericCheckInFail + "\n" + ex.Message);
            }
        }
    }
}
