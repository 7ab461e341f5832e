/*
 * Forwards connector file activity (upload, copy, update, direct share, delete, download, and lock
 * create, delete and discard) to one publisher held in a static field, passing the caller's
 * client, item and connector type straight through. Copy, update, direct share and delete return
 * without publishing when the item is a Folder. Upload, download and the lock events publish for
 * any item. ConnectorEventDetails groups an event, a client and a client IP address, and nothing
 * in this file reads it.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.StorageCenter.Web.Shared.EventAnalytics;
using System;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    public class ConnectorEventDetails
    {
        public ConnectorEvent ConnectorEvent { get; set; }

        public IInternalMeldaRixClient ZoneAuthClient { get; set; }

        public string ClientIPAddress { get; set; }
    }

    public class ConnectorEventHandler : IConnectorEventHandler
    {
        /// <summary>
        /// Obtained once when the type is initialized and shared by every handler instance, so a
        /// handler keeps no state of its own.
        /// </summary>
        private static ConnectorEventPublisher connectorEventPublisher = ConnectorEventPublisher.GetEventPublisherInstance();

        public async Task PublishConnectorUploadEvent(IInternalMeldaRixClient client, Item item, long fileSize, string hash, string connectorType, User sfUser = null)
        {
            // The publisher takes connectorType before fileSize and hash, and the client near the
            // end, so arguments are reordered here; sfUser stays null when the caller leaves it
            // out.
            await connectorEventPublisher.PublishConnectorFileUploadEvent(item, connectorType, fileSize, hash, client, sfUser);
        }

        public async Task PublishConnectorCopyEvent(IInternalMeldaRixClient client, Item item, string connectorType)
        {
            // Copies are reported only for files: for a Folder the method completes without
            // publishing anything.
            if (item is Folder)
                return;

            await connectorEventPublisher.PublishConnectorFileCopyEvent(item, connectorType, client);
        }

        public async Task PublishConnectorUpdateEvent(IInternalMeldaRixClient client, Item item, string connectorType, string oldStreamId, User sfUser = null)
        {
            if (item is Folder) // won't publish event in case of folder
                return;

            await connectorEventPublisher.PublishConnectorUpdateEvent(item, connectorType, client, oldStreamId, sfUser);
        }

        public async Task PublishConnectorDirectShareEvent(IInternalMeldaRixClient client, Item item, string connectorType)
        {
            if (item is Folder) // won't publish event in case of folder
                return;

            await connectorEventPublisher.PublishConnectorDirectShareEvent(item, connectorType, client);
        }

        public async Task PublishConnectorDeleteEvent(IInternalMeldaRixClient client, Item item, string connectorType, User sfUser = null)
        {
            if (item is Folder) // won't publish event in case of folder
                return;

            await connectorEventPublisher.PublishConnectorDeleteEvent(item, connectorType, client, sfUser);
        }

        public async Task PublishConnectorDownloadEvent(IInternalMeldaRixClient client, Item item, DateTime startTime, DateTime endTime, string connectorType, User sfUser = null)
        {
            // There is no Folder check here, so a download of any Item is published with the
            // caller's start and end times unchanged.
            await connectorEventPublisher.PublishConnectorFileDownloadEvent(item, startTime, endTime, connectorType, client, sfUser);
        }

        public async Task PublishConnectorFileLockCreateEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy)
        {
            // The lock events also skip the Folder check, and lockedBy is passed through as given,
            // including null.
            await connectorEventPublisher.PublishConnectorLockCreateEvent(item, connectorType, client, lockedBy);
        }

        public async Task PublishConnectorFileLockDeleteEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy)
        {
            await connectorEventPublisher.PublishConnectorLockDeleteEvent(item, connectorType, client, lockedBy);
        }

        public async Task PublishConnectorFileLockDiscardEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy)
        {
            await connectorEventPublisher.PublishConnectorLockDiscardEvent(item, connectorType, client, lockedBy);
        }
    }
}
