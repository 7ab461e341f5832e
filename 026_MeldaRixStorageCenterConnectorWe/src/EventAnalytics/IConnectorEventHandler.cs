/*
 * Declares asynchronous operations that publish analytics events for connector actions on an item:
 * upload, copy, update, delete, download, and creating, deleting or discarding a file lock. Every
 * method takes a client and the item. Several also take an optional user.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using System;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    public interface IConnectorEventHandler
    {
        Task PublishConnectorUploadEvent(IInternalMeldaRixClient client, Item item, long fileSize, string hash, string connectorType, User sfUser = null);

        Task PublishConnectorCopyEvent(IInternalMeldaRixClient client, Item item, string connectorType);

        Task PublishConnectorUpdateEvent(IInternalMeldaRixClient client, Item item, string connectorProtocol, string oldStreamId, User sfUser = null);

        /// <summary>
        /// The optional user here is named ownerObj, unlike the sfUser parameter in the upload,
        /// update and download methods.
        /// </summary>
        Task PublishConnectorDeleteEvent(IInternalMeldaRixClient client, Item item, string connectorProtocol, User ownerObj = null);

        Task PublishConnectorDownloadEvent(IInternalMeldaRixClient client, Item item, DateTime startTime, DateTime endTime, string connectorType, User sfUser = null);

        Task PublishConnectorFileLockCreateEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy);

        Task PublishConnectorFileLockDeleteEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy);

        Task PublishConnectorFileLockDiscardEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy);
    }
}
