/*
 * Publishes file-lock create, delete and discard events for items on a network share. Each public
 * method resolves the path to a file system entry and turns it into an API Item through the
 * serializer, adding lock details when it has them. It then obtains a client from the factory and
 * passes the client-model Item to the connector event handler with the connector type "CIFS".
 * Publishing is best effort: any exception along that path is logged as a warning and swallowed,
 * so a caller awaiting these methods never sees the failure. The mapper is built once in the
 * constructor and reused by every call.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using System;
using System.Threading.Tasks;


namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico
{
    public class CicoEventHandler : ICicoEventHandler
    {
        private readonly IConnectorEventHandler _eventHandler;
        private readonly INetworkShareSerializer _ns;
        private readonly IFileLockEnumeration _fileLockEnumeration;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly ILogger<CicoEventHandler> _logger;
        /// <summary>
        /// Converts API-model Items into the client-model Items the event handler accepts; it comes
        /// from SFClientModelMapper rather than from injection.
        /// </summary>
        private readonly IMapper _mapper;

        /// <summary>
        /// Every injected dependency is required; a null argument throws ArgumentNullException
        /// before the object exists.
        /// </summary>
        public CicoEventHandler(IConnectorEventHandler eventHandler, INetworkShareSerializer ns, IFileLockEnumeration fileLockEnumeration, IMeldaRixClientFactory meldaRixClientFactory, ILogger<CicoEventHandler> logger)
        {
            _eventHandler = eventHandler ?? throw new ArgumentNullException(paramName: nameof(eventHandler));
            _ns = ns ?? throw new ArgumentNullException(paramName: nameof(ns));
            _fileLockEnumeration = fileLockEnumeration ?? throw new ArgumentNullException(paramName: nameof(fileLockEnumeration));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(paramName: nameof(meldaRixClientFactory));
            _logger = logger ?? throw new ArgumentNullException(paramName: nameof(logger));
            _mapper = SFClientModelMapper.GetMapper();
        }

        /// <summary>
        /// Builds the Item an event carries. Without lock info it holds only what the serializer
        /// produces. With lock info, FillFileLockInfoForItem adds the details, and because this
        /// method is synchronous it blocks until that task finishes.
        /// </summary>
        private Item GetItemWithFileLockInfo(string path, Uri requestUri, LockedFileInfo? lockedFileInfo = null)
        {
            System.IO.FileSystemInfo fileSystemInfo = FileUtility.Get(path);

            Item itemWithFileLockInfo;
            itemWithFileLockInfo = _ns.ToOData(fileSystemInfo, requestUri);
            if (lockedFileInfo is null)
            {
                return itemWithFileLockInfo;
            }

            _fileLockEnumeration.FillFileLockInfoForItem(itemWithFileLockInfo, lockedFileInfo).ExecuteSync();

            return itemWithFileLockInfo;
        }


        public async Task FileLockCreateEvent(string path, LockedFileInfo lockedFileInfo, Uri requestUri)
        {
            try
            {
                // Lock info is passed so the published Item carries the lock details; its UserName
                // is also sent as the event's user.
                Item itemWithFileLockInfo = GetItemWithFileLockInfo(path, requestUri, lockedFileInfo);
                IInternalMeldaRixClient client = await _meldaRixClientFactory.GetMeldaRixClientAsync();
                await _eventHandler.PublishConnectorFileLockCreateEvent(client, _mapper.Map<MeldaRix.Api.Client.Models.Item>(itemWithFileLockInfo), "CIFS", lockedFileInfo.UserName);
            }
            catch (Exception ex)
            {
                this._logger.LogWarning(ex, "Failed to publish Filelock create event.");
            }
        }

        public async Task FileLockDeleteEvent(string path, Uri requestUri)
        {
            try
            {
                var item = GetItemWithFileLockInfo(path, requestUri);
                IInternalMeldaRixClient sfClient = await _meldaRixClientFactory.GetMeldaRixClientAsync();
                // Delete and discard build the Item without lock info and publish an empty user
                // name.
                await _eventHandler.PublishConnectorFileLockDeleteEvent(sfClient, _mapper.Map<MeldaRix.Api.Client.Models.Item>(item), "CIFS", "");
            }
            catch (Exception ex)
            {
                this._logger.LogWarning(ex, "Failed to publish Filelock delete event.");
            }
        }

        public async Task FileLockDiscardEvent(string path, Uri requestUri)
        {
            try
            {
                var item = GetItemWithFileLockInfo(path, requestUri);
                IInternalMeldaRixClient sfClient = await _meldaRixClientFactory.GetMeldaRixClientAsync();
                await _eventHandler.PublishConnectorFileLockDiscardEvent(sfClient, _mapper.Map<MeldaRix.Api.Client.Models.Item>(item), "CIFS", "");
            }
            catch (Exception ex)
            {
                this._logger.LogWarning(ex, "Failed to publish Filelock discard event.");
            }
        }
    }
}
