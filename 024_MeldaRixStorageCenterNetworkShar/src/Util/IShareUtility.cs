/*
 * Declares helpers for sending network share files as a share. They create an empty share from
 * send parameters or from a share object, resolve items or ids to local files and build a fallback
 * title. They also get a direct link and copy the files into the share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Models;
using MeldaRix.Api.Client.Models;

using Item = MeldaRix.Api.Client.Models.Item;
using Share = MeldaRix.Api.Models.Share;
using ShareSendParams = MeldaRix.Api.Models.ShareSendParams;
using System.Security.Principal;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public interface IShareUtility
    {
        Task<Share> CreateEmptyShareAsync(IInternalMeldaRixClient sfClient, ShareSendParams shareSendParams, IEnumerable<FileInfo> files);
        Task<Share> CreateEmptyShareAsync(IInternalMeldaRixClient sfClient, Share share, bool notify, IEnumerable<FileInfo> files);
        string GenerateAlternateSendTitle(IEnumerable<Item> sentItems, int maxLength = 256);
        Task<Share> GetDirectLink(Share share, Uri requestUri);
        IEnumerable<FileInfo> GetFiles(IEnumerable<MeldaRix.Api.Models.Item> items);
        IEnumerable<FileInfo> GetFiles(IEnumerable<string> itemIds);
        /// <summary>
        /// Takes a plain client where the create methods take an internal one, plus the caller's
        /// identity and optional send parameters.
        /// </summary>
        Task CopyToMeldaRixAsync(
            CancellationToken ct,
            IMeldaRixClient sfClient,
            Share emptyShare,
            IEnumerable<FileInfo> fileInfos,
            IIdentity identity,
            ShareSendParams sendParams = null);
    }
}
