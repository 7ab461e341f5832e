/*
 * Forwards connector activity (upload, copy, update, direct share, delete, download, and lock
 * create, delete and discard) to one shared ConnectorEventPublisher, reordering arguments to match
 * the publisher's signatures. Copy, update, direct-share and delete calls return without
 * publishing when the item is a Folder. Upload, download and the three lock calls forward every
 * item. Each method awaits the publisher, so exceptions from publishing reach the caller.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using System;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    public class ConnectorEventHandler : IConnectorEventHandler
    {
		/// <summary>
		/// Obtained once when the type is initialized and shared by every handler instance.
		/// </summary>
		private static ConnectorEventPublisher connectorEventPublisher = ConnectorEventPublisher.GetEventPublisherInstance();

        /// <summary>
        /// The optional user is passed through unchanged, and is null when the caller omits it.
        /// </summary>
        public async Task PublishConnectorUploadEvent(IInternalMeldaRixClient client, Item item, long fileSize, string hash, string connectorType, User sfUser = null)
        {
            await connectorEventPublisher.PublishConnectorFileUploadEvent(item, connectorType, fileSize, hash, client, sfUser);
        }

        public async Task PublishConnectorCopyEvent(IInternalMeldaRixClient client, Item item, string connectorType)
        {
            // Folders produce no copy event; the same check guards update, direct share and delete
            // below.
            if (item is Folder)
                return;

            await connectorEventPublisher.PublishConnectorFileCopyEvent(item, connectorType, client);
        }

        public async Task PublishConnectorUpdateEvent(IInternalMeldaRixClient client, Item item, string connectorType, string oldStreamId, User sfUser = null)
        {
            if (item is Folder)
                return;

            await connectorEventPublisher.PublishConnectorUpdateEvent(item, connectorType, client, oldStreamId, sfUser);
        }

        public async Task PublishConnectorDirectShareEvent(IInternalMeldaRixClient client, Item item, string connectorType)
        {
            if (item is Folder)
                return;

            await connectorEventPublisher.PublishConnectorDirectShareEvent(item, connectorType, client);
        }

        public async Task PublishConnectorDeleteEvent(IInternalMeldaRixClient client, Item item, string connectorType, User sfUser = null)
        {
            if (item is Folder)
                return;

            await connectorEventPublisher.PublishConnectorDeleteEvent(item, connectorType, client, sfUser);
        }

        /// <summary>
        /// The start and end times are forwarded as given, and no ordering between them is checked
        /// here.
        /// </summary>
        public async Task PublishConnectorDownloadEvent(IInternalMeldaRixClient client, Item item, DateTime startTime, DateTime endTime, string connectorType, User sfUser = null)
        {
            await connectorEventPublisher.PublishConnectorFileDownloadEvent(item, startTime, endTime, connectorType, client, sfUser);
        }

        public async Task PublishConnectorFileLockCreateEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy)
        {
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
