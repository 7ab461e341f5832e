/*
 * Creates outgoing file shares for SharePoint documents on the remote storage service, and builds
 * direct SharePoint links. A caller resolves encrypted item ids to SharePoint files with GetFiles,
 * then creates an empty link share with CreateEmptyShareAsync. Next it calls CopyToMeldaRixAsync,
 * which stages each file in a temp directory for the share, uploads it, attaches the uploaded ids
 * to the share and can resend the email. Clients come from GetMeldaRixClientAsync and use zone
 * authentication, acting as the caller's mapped account unless a zone user is asked for.
 * ToClientModel and ToServerModel convert shares between the two model layers on each API call.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Enums;
using MeldaRix.Api.Client.Events;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.V6Compatibility;
using SharePointConnector.Mappers;
using Client = MeldaRix.Api.Client;
using OnPremise = MeldaRix.Libraries.StorageCenter.OnPremise;
using StorageCenterOptions = MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions;

namespace SharePointConnector.Util;

/// <summary>
/// Static helper with no instance state; its shared static state is the logger and the lock object
/// used while building clients.
/// </summary>
internal class ShareUtility
{
    internal const string InvalidArgMsg = "Invalid Argument Share.";
    /// <summary>
    /// Key under which GetZoneUserIdAsync stores the built client in the request's Properties, so
    /// later handling of the same request can reuse it.
    /// </summary>
    internal const string SFClient = "SFClient";
    /// <summary>
    /// Connector type tag passed with the analytics event that GetDirectLink publishes.
    /// </summary>
    internal const string ConnectorType = "SP";
    private static readonly ILogger<ShareUtility> _logger = new SzcLogger<ShareUtility>();
    /// <summary>
    /// Used with the lock statement as a plain monitor, so only one thread at a time builds a
    /// client configuration and client object in GetMeldaRixClientAsync.
    /// </summary>
    private static readonly object SpinLock = new();

    // This event will be handled whenever we use EventHandlerResponse.Redirect()
    private static readonly ChangeDomainCallback ProxyServiceCallback =
        (requestMessage, redirection) =>
        {
            // A redirect into the /ProxyService/ path is refused with 403 instead of being
            // followed; every other redirect is followed unchanged. GetMeldaRixClientAsync
            // installs this only on clients that act for a user.
            if ((redirection.Uri != null) &&
                redirection.Uri.AbsolutePath.StartsWith("/ProxyService/", StringComparison.OrdinalIgnoreCase))
            {
                throw new ODataException(System.Net.HttpStatusCode.Forbidden, "Cannot share files from a connector if your Default Storage Zone is Restricted.");
            }

            return EventHandlerResponse.Redirect(redirection);
        };

    //May be used in shareAPI
    protected ShareUtility()
    {
    }

    /// <summary>
    /// Checks the send parameters, copies the share settings onto a new Share and hands it to the
    /// overload below. Subject, Emails and Body are not copied onto the share, so its Title is
    /// empty and the overload always makes a title from the file names; CopyToMeldaRixAsync uses
    /// Subject and Emails later when it resends.
    /// </summary>
    internal static async Task<Share> CreateEmptyShareAsync(IInternalMeldaRixClient sfClient,
        ShareSendParams shareSendParams, IEnumerable<Microsoft.SharePoint.Client.File> files)
    {
        // A null or empty recipient list is rejected with 400 before anything is created.
        if (shareSendParams.Emails == null || shareSendParams.Emails.Count == 0)
        {
            throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Invalid Argument Share.Emails");
        }

        if (shareSendParams.Subject == null)
        {
            throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Invalid Argument Share.Subject");
        }

        DateTime? expires;
        // -1 is the only value that means "never expires".
        if (shareSendParams.ExpirationDays == -1)
        {
            // DateTime.MaxValue marks a share that never expires; CopyToMeldaRixAsync detects it
            // by its distance from MaxValue.
            expires = DateTime.MaxValue;
        }
        else
        {
            // Other values must be in 1..731 days; 0, negatives and anything larger give 400.
            if (shareSendParams.ExpirationDays <= 0 || shareSendParams.ExpirationDays > 731)
            {
                throw new ODataException(System.Net.HttpStatusCode.BadRequest,
                    "Invalid value for expiration; must be -1 for never, or between 1 and 730 days.");
            }

            // Uses local time, as does the matching DateTime.Now in CopyToMeldaRixAsync, so the
            // day count recovered there lines up; for example, 7 gives now plus 7 days.
            expires = DateTime.Now.AddDays(shareSendParams.ExpirationDays);
        }

        var share = new Share
        {
            ExpirationDate = expires,
            IsViewOnly = shareSendParams.IsViewOnly,
            MaxDownloads = shareSendParams.MaxDownloads,
            RequireLogin = shareSendParams.RequireLogin,
            RequireUserInfo = shareSendParams.RequireUserInfo,
            Settings = new ShareSettings { NotifyOnUse = shareSendParams.NotifyOnDownload },
            UsesStreamIDs = shareSendParams.UsesStreamIDs,
            ShareAccessRight = shareSendParams.ShareAccessRight == null ? null : new ShareAccessRight
                {
                    AccessRightType = shareSendParams.ShareAccessRight.AccessRightType,
                    Id = shareSendParams.ShareAccessRight.Id,
                    DisplayText = shareSendParams.ShareAccessRight.DisplayText
                },
        };

        // NotifyOnDownload is used both in the share settings and as the notify flag for Create.
        return await CreateEmptyShareAsync(sfClient, share, shareSendParams.NotifyOnDownload, files);
    }

    /// <summary>
    /// Builds file descriptors (name and size) from the SharePoint files, runs a preview check for
    /// view-only shares, then creates the share on the service with no items and returns it in
    /// server form.
    /// </summary>
    internal static async Task<Share> CreateEmptyShareAsync(IInternalMeldaRixClient sfClient, Share share, bool notify,
        IEnumerable<Microsoft.SharePoint.Client.File> files)
    {
        var sfFiles = new List<MeldaRix.Api.Client.Models.File>();
        foreach (var f in files)
        {
            var fileName = f.Name;
            sfFiles.Add(new MeldaRix.Api.Client.Models.File
            {
                FileName = fileName,
                FileSizeBytes = Convert.ToInt64(f.ListItemAllFields["File_x0020_Size"]),
                Name = fileName
            });
        }

        // Logically it doesn't make sense that Custom Link Share doesn't check preview on view only items.
        // However, if you check ready to download link on custom link share page it will fail.
        // Check is preview so only subtype custom link will fail.
        if (share.IsViewOnly == true || (share.ShareAccessRight != null && share.ShareAccessRight.AccessRightType == ShareAccessRightType.ViewOnly))
        {
            // The preview check is awaited before Create, so if it throws, no share is created.
            var aliasUrl = sfClient.Items.GetAlias(ItemAlias.Box);
            await sfClient.Items.CheckIfPreviewable(aliasUrl, sfFiles).ExecuteAsync();
        }

        // ShareType and ShareSubType are set again after conversion, forcing a Send link share
        // whatever the input held.
        var clientShare = ToClientModel(share);
        clientShare.ShareType = Client.Models.ShareType.Send;
        clientShare.ShareSubType = new Client.Models.SafeEnum<Client.Models.ShareSubType>
        { Enum = Client.Models.ShareSubType.Link };
        // The share is created empty in the "box" folder; files are attached later by
        // CopyToMeldaRixAsync.
        clientShare.Parent = new Client.Models.Folder { Id = "box" };
        // Items is cleared so the share is always created empty; the files are attached later by
        // CopyToMeldaRixAsync.
        clientShare.Items = null;

        //Add a title when shareSendParams.Subject is not set
        if (string.IsNullOrEmpty(clientShare.Title))
        {
            // For files named a.txt and b.txt this gives "a.txt, b.txt".
            clientShare.Title = GenerateAlternateSendTitle(sfFiles);
        }

        // The Id and url of the created share are what CopyToMeldaRixAsync later uses for the temp
        // directory name and for the Update call.
        clientShare = await sfClient.Shares.Create(clientShare, notify).ExecuteAsync();

        return ToServerModel(clientShare);
    }

    /// <summary>
    /// Joins the non-empty item names with ", ", stopping at the first append that takes the text
    /// past maxLength. It then cuts the text to maxLength-3, trims any trailing commas and spaces,
    /// and adds "...". Example with maxLength 10: "report.docx, " is 13 characters, so it is cut to
    /// "report." and the result is "report....". Empty input gives "". Items with empty names are
    /// skipped but still trigger the length check.
    /// </summary>
    internal static string GenerateAlternateSendTitle(IEnumerable<MeldaRix.Api.Client.Models.Item> sentItems,
        int maxLength = 256)
    {
        var sb = new StringBuilder();
        var cutOff = false;
        foreach (var item in sentItems)
        {
            if (!string.IsNullOrEmpty(item.Name))
            {
                sb.Append($"{item.Name}, ");
            }

            if (sb.Length <= maxLength) continue;
            cutOff = true;
            break;
        }

        if (cutOff)
        {
            sb.Length = maxLength - 3;
        }

        var result = sb.ToString().TrimEnd(',', ' ');

        return !cutOff ? result : result + "...";
    }

    internal static IEnumerable<Microsoft.SharePoint.Client.File> GetFiles(IEnumerable<MeldaRix.Api.Models.Item> items)
    {
        // This method currently has no way to send a list mixing paths and relative urls
        return GetFiles(items?.Select(item => item.Id));
    }

    /// <summary>
    /// Decrypts each id into a path, a relative url and a type, then loads the SharePoint object.
    /// It returns the files in input order and throws 400 if any id is not a file, or if the list
    /// is null or empty.
    /// </summary>
    internal static IEnumerable<Microsoft.SharePoint.Client.File> GetFiles(IEnumerable<string> itemIds)
    {
        var files = new List<Microsoft.SharePoint.Client.File>();

        if (itemIds != null)
        {
            foreach (var itemId in itemIds)
            {
                SharePointUtility.GetDecryptedPathById(itemId, out var path, out var relativeUrl, out var type);
                // The negated type pattern is also true when Get returns null, so a missing item
                // gets the same folder message as a real folder.
                if (SharePointUtility.Get(path, relativeUrl, type) is not Microsoft.SharePoint.Client.File file)
                {
                    throw new ODataException(System.Net.HttpStatusCode.BadRequest,
                        "A Folder can only be shared if getting a SharePoint link.");
                }

                _logger.LogInformation($"ShareUtility/GetFiles: Adding {path} Relative url: {relativeUrl} Type: {type}");
                files.Add(file);
            }
        }

        if (files.Count() == 0)
        {
            throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Must specify one or more Items.");
        }

        return files;
    }

    /// <summary>
    /// Uploads the files into an existing empty share and attaches them to it. Download and upload
    /// failures are logged and end the method with the share left empty. The Update and Resend
    /// calls run after the try block, so their exceptions reach the caller.
    /// </summary>
    internal static async Task CopyToMeldaRixAsync(
        CancellationToken ct,
        IMeldaRixClient sfClient,
        Share emptyShare,
        IEnumerable<Microsoft.SharePoint.Client.File> files,
        IIdentity identity,
        ShareSendParams sendParams = null)
    {
        // With more than one file, every upload shares one batch id made from the first 10 hex
        // digits of a new GUID; a single file gets no batch id.
        var batchID = files.Count() > 1 ? Guid.NewGuid().ToString("n").Substring(0, 10) : null;

        // This is to preserve existing behavior.
        // If no expiry, set it to never.
        // Otherwise, use the original number of days. The share will expire approx. that many days from now.
        int? fileExpirationDays = null;

        // Works out a day count from the share's expiry. A date within 2 days of DateTime.MaxValue
        // (the "never" marker) gives -1. Otherwise it rounds the days left, so a 7-day share
        // created seconds earlier gives 6.9999, which rounds to 7. A null expiry passes null.
        if (emptyShare.ExpirationDate != null)
        {
            if (DateTime.MaxValue - emptyShare.ExpirationDate <= TimeSpan.FromDays(2))
            {
                fileExpirationDays = -1;
            }
            else
            {
                fileExpirationDays = (int)Math.Round((emptyShare.ExpirationDate.Value - DateTime.Now).TotalDays);
            }
        }

        var uploadResponses = new List<MeldaRix.Api.Client.Transfers.UploadResponse>();
        DirectoryInfo tempDir = null;
        try
        {
            // The temp directory is named after the share id under the configured temp root;
            // CreateDirectory also succeeds if the directory already exists.
            tempDir =
                Directory.CreateDirectory(Path.Combine(SharePointConnector.Uploaders.Configuration.TempDir,
                    emptyShare.Id));
            for (var fileCount = 0; fileCount < files.Count(); fileCount++)
            {
                var file = files.ElementAt(fileCount);
                var tempFilePath = Path.Combine(tempDir.FullName, file.Name);

                // Impersonate so we can check system permissions.
                Microsoft.SharePoint.Client.FileInformation fileInfo;
                // Only the open call runs under the caller's identity, so that user's permissions
                // apply to reading the file; the stream is copied to disk after the impersonation
                // scope has ended.
                using (Auth.Impersonate(identity))
                {
                    fileInfo = Microsoft.SharePoint.Client.File.OpenBinaryDirect((Microsoft.SharePoint.Client.ClientContext)file.Context, file.ServerRelativeUrl);
                }

                // The whole file goes to disk first and is reopened for the upload; disposing
                // fileInfo closes the SharePoint stream.
                using (fileInfo)
                {
                    using var fs = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                    await fileInfo.Stream.CopyToAsync(fs);
                }

                // The size given to the upload comes from the list item field, not from the temp
                // file that was just written.
                var fileSize = Convert.ToInt64(file.ListItemAllFields["File_x0020_Size"]);
                // Keep mostly same as old uploader URL params.
                var uploadSpecificationRequest = new MeldaRix.Api.Client.Transfers.UploadSpecificationRequest
                {
                    FileName = file.Name,
                    FileSize = fileSize,
                    Parent = sfClient.Items.GetAlias(ItemAlias.Box),
                    BatchId = batchID,
                    BatchLast = fileCount == files.Count() - 1,
                    Tool = "connector",
                };

                using (var fs = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // Cancelling through ct makes this throw, and the catch below ends the method
                    // without changing the share.
                    var uploadResponse = await sfClient
                        .GetFileUploader(uploadSpecificationRequest, fs, expirationDays: fileExpirationDays)
                        .UploadAsync(null, ct);
                    uploadResponses.Add(uploadResponse);
                }

                try
                {
                    // A failed delete of one file is only logged, because the finally block
                    // removes the whole directory.
                    System.IO.File.Delete(tempFilePath);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e,
                        $"Share {emptyShare.Id}: Failed to delete temp file {tempFilePath}");
                }
            }
        }
        catch (Exception e)
        {
            // Any failure while creating the directory, downloading or uploading lands here, and
            // the share stays empty and unchanged.
            _logger.LogError(e,
                $"Share {emptyShare.Id}: Failed to copy files to MeldaRix. Share will not be updated.");
            return;
        }
        finally
        {
            // The finally block also runs on the early return above, and deletes the directory
            // recursively.
            if (tempDir != null)
            {
                try
                {
                    tempDir.Delete(true);
                }
                catch (Exception e)
                {
                    //don't throw
                    _logger.LogWarning(e,
                        $"Share {emptyShare.Id}: Failed to delete temp dir {tempDir.FullName}");
                }
            }
        }

        var uploadedItems = new List<MeldaRix.Api.Client.Models.Item>();
        foreach (
            var resp in
            uploadResponses)
        {
            // Each upload response lists the items it created; only their ids are kept to attach
            // to the share.
            foreach (
                var item in
                resp)
            {
                uploadedItems.Add(new MeldaRix.Api.Client.Models.File { Id = item.Id });
            }
        }

        // If the service reports a different number of uploaded items than there are source files,
        // the items are not attached and the share stays empty.
        if (uploadedItems.Count != files.Count())
        {
            _logger.LogError($"Failed to upload all files for Share {emptyShare.Id}");
            return;
        }

        var uploadedShare = new Client.Models.Share
        {
            ShareSubType = new Client.Models.SafeEnum<Client.Models.ShareSubType> { Enum = Client.Models.ShareSubType.Link },
            Items = uploadedItems
        };

        // The share is addressed by the url of the empty share; only the subtype and the new item
        // list are sent.
        uploadedShare = await sfClient.Shares.Update(emptyShare.url, uploadedShare, true).ExecuteAsync();
        if (uploadedShare == null)
        {
            _logger.LogError($"Failed to add Items to Share {emptyShare.Id}");
            return;
        }

        // The email goes out only after the items are attached; with no sendParams this method
        // sends no email.
        if (sendParams != null)
        {
            var clientShareResendParams = new Client.Models.ShareResendParams
            {
                Body = sendParams.Body,
                CcSender = sendParams.CcSender,
                NotifyOnUse = sendParams.NotifyOnDownload,
                Recipients = sendParams.Emails,
                ShareId = uploadedShare.Id,
                Subject = sendParams.Subject
            };

            uploadedShare = await sfClient.Shares.Resend(clientShareResendParams).ExecuteAsync();
            if (uploadedShare == null)
            {
                _logger.LogError($"Failed to send Email for Share {emptyShare.Id}");
            }
        }
    }

    /// <summary>
    /// Copies a server share into the client model, reducing referenced users, folders, items and
    /// zones to bare ids. Recipient shares are converted recursively. Items and Recipients are lazy
    /// Select sequences, run when enumerated. ShareSubType is always Link, and a missing ShareType
    /// becomes an empty SafeEnum.
    /// </summary>
    private static Client.Models.Share ToClientModel(Share share)
    {
        return share == null
            ? null
            : new Client.Models.Share
            {
                AliasID = share.AliasID,
                CreationDate = share.CreationDate,
                Creator = share.Creator == null ? null : new Client.Models.User { Id = share.Creator.Id },
                ExpirationDate = share.ExpirationDate,
                HasRemoteChildren = share.HasRemoteChildren,
                HasSentMessage = share.HasSentMessage,
                Id = share.Id,
                IsArchived = share.IsArchived,
                IsConsumed = share.IsConsumed,
                IsRead = share.IsRead,
                IsViewOnly = share.IsViewOnly,
                Items = share.Items?.Select(i => new Client.Models.Item { Id = i.Id }),
                LastDateSent = share.LastDateSent,
                MaxDownloads = share.MaxDownloads,
                Parent = share.Parent == null ? null : new Client.Models.Folder { Id = share.Parent.Id },
                Recipients = share.Recipients?.Select(r => new Client.Models.ShareAlias
                {
                    Id = r.Id,
                    Downloads = r.Downloads,
                    Email = r.Email,
                    IsArchived = r.IsArchived,
                    IsConsumed = r.IsConsumed,
                    IsRead = r.IsRead,
                    Uri = r.Uri,
                    url = r.url,
                    User = r.User == null ? null : new Client.Models.User { Id = r.User.Id, Email = r.User.Email },
                    Share = ToClientModel(r.Share)
                }),
                RequireLogin = share.RequireLogin,
                RequireUserInfo = share.RequireUserInfo,
                SendFrequency = share.SendFrequency,
                SendInterval = share.SendInterval,
                SendMethod = share.SendMethod,
                SendTool = share.SendTool,
                SentMessageTitle = share.SentMessageTitle,
                Settings = share.Settings == null
                    ? null
                    : new Client.Models.ShareSettings { NotifyOnUse = share.Settings.NotifyOnUse },
                ShareType = share.ShareType.HasValue
                    ? (Client.Models.ShareType)share.ShareType.Value
                    : new Client.Models.SafeEnum<Client.Models.ShareType>(),
                ShareSubType = new Client.Models.SafeEnum<Client.Models.ShareSubType>
                { Enum = Client.Models.ShareSubType.Link },
                Signature = share.Signature,
                Title = share.Title,
                TotalDownloads = share.TotalDownloads,
                TrackUntilDate = share.TrackUntilDate,
                Uri = share.Uri,
                url = share.url,
                User = share.User == null ? null : new Client.Models.User { Id = share.User.Id },
                UsesStreamIDs = share.UsesStreamIDs,
                Zone = share.Zone == null ? null : new Client.Models.Zone { Id = share.Zone.Id },
                ShareAccessRight = share.ShareAccessRight == null ? null : new Client.Models.ShareAccessRight
                {
                    Id = share.ShareAccessRight.Id,
                    AccessRightType = share.ShareAccessRight.AccessRightType.ToSafeEnum<Client.Models.ShareAccessRightType>(),
                    DisplayText = share.ShareAccessRight.DisplayText,
                },
            };
    }

    /// <summary>
    /// Converts a client share back into the server model, keeping the url on each reference and
    /// turning sequences into lists. It also maps Redirection and ShareItemHistory, which
    /// ToClientModel does not carry.
    /// </summary>
    private static Share ToServerModel(Client.Models.Share share)
    {
        return share == null
            ? null
            : new Share
            {
                AliasID = share.AliasID,
                CreationDate = share.CreationDate,
                Creator = share.Creator == null
                    ? null
                    : new User(share.Creator.Id) { url = share.Creator.url },
                ExpirationDate = share.ExpirationDate,
                HasRemoteChildren = share.HasRemoteChildren,
                HasSentMessage = share.HasSentMessage,
                Id = share.Id,
                IsArchived = share.IsArchived,
                IsConsumed = share.IsConsumed,
                IsRead = share.IsRead,
                IsViewOnly = share.IsViewOnly,
                Items = share.Items == null
                    ? null
                    : new List<MeldaRix.Api.Models.Item>(share.Items.Select(i =>
                        new MeldaRix.Api.Models.Item(i.Id) { url = i.url })),
                LastDateSent = share.LastDateSent,
                MaxDownloads = share.MaxDownloads,
                Parent = share.Parent == null
                    ? null
                    : new MeldaRix.Api.Models.Item(share.Parent.Id) { url = share.Parent.url },
                Recipients = share.Recipients == null
                    ? null
                    : new List<ShareAlias>(share.Recipients.Select(r => new ShareAlias
                    {
                        Id = r.Id,
                        Downloads = r.Downloads,
                        Email = r.Email,
                        IsArchived = r.IsArchived,
                        IsConsumed = r.IsConsumed,
                        IsRead = r.IsRead,
                        Uri = r.Uri,
                        url = r.url,
                        User = r.User == null
                            ? null
                            : new User
                            {
                                Id = r.User.Id,
                                Email = r.User.Email,
                                url = r.User.url
                            },
                        Share = ToServerModel(r.Share)
                    })),
                Redirection = share.Redirection == null
                    ? null
                    : new Redirection
                    {
                        Available = share.Redirection.Available,
                        Body = share.Redirection.Body,
                        FormsUri = share.Redirection.FormsUri,
                        Method = share.Redirection.Method,
                        Root = share.Redirection.Root,
                        SessionCheck = share.Redirection.SessionCheck,
                        SessionUri = share.Redirection.SessionUri,
                        TokenUri = share.Redirection.TokenUri,
                        Uri = share.Redirection.Uri,
                        Zone = share.Redirection.Zone == null
                            ? null
                            : new Zone(share.Redirection.Zone.Id) { url = share.Redirection.Zone.url },
                        url = share.Redirection.url
                    },
                RequireLogin = share.RequireLogin,
                RequireUserInfo = share.RequireUserInfo,
                SendFrequency = share.SendFrequency,
                SendInterval = share.SendInterval,
                SendMethod = share.SendMethod,
                SendTool = share.SendTool,
                SentMessageTitle = share.SentMessageTitle,
                Settings = share.Settings == null
                    ? null
                    : new ShareSettings { NotifyOnUse = share.Settings.NotifyOnUse, url = share.Settings.url },
                ShareItemHistory = share.ShareItemHistory?.Select(h => new ShareItemHistory(h.Id)
                {
                    url = h.url,
                    ActivityType = h.ActivityType.Enum == null ? null : (ItemAction?)h.ActivityType.Enum,
                    DownloadDate = h.DownloadDate,
                    Recipient = h.Recipient,
                    Title = h.Title,
                }).ToList(),
                ShareSubType = (ShareSubType?)share.ShareSubType.Enum,
                ShareType = (ShareType?)share.ShareType.Enum,
                Signature = share.Signature,
                Title = share.Title,
                TotalDownloads = share.TotalDownloads,
                TrackUntilDate = share.TrackUntilDate,
                Uri = share.Uri,
                url = share.url,
                User = share.User == null ? null : new User(share.User.Id) { url = share.User.url },
                UsesStreamIDs = share.UsesStreamIDs,
                Zone = share.Zone == null ? null : new Zone(share.Zone.Id) { url = share.Zone.url },
                ShareAccessRight = share.ShareAccessRight == null ? null :
                    new ShareAccessRight(share.ShareAccessRight.Id)
                    {
                        AccessRightType = (ShareAccessRightType)(share.ShareAccessRight?.AccessRightType.Enum ?? Client.Models.ShareAccessRightType.FullAccess),
                        DisplayText = share.ShareAccessRight.DisplayText
                    },
            };
    }

    /// <summary>
    /// Builds a zone-authenticated client in one of three modes. With useZoneUser it acts as the
    /// zone, with no user id and no redirect handler. With sfUserId it acts as that user. With
    /// neither, it maps the current Windows user to an email through Active Directory, then looks
    /// up the service user id by that email.
    /// </summary>
    internal static async Task<IInternalMeldaRixClient> GetMeldaRixClientAsync(bool useZoneUser = false, string sfUserId = null)
    {
        var sfUsername = string.Empty;

        if (!useZoneUser && string.IsNullOrEmpty(sfUserId))
        {
            string userName;
            using (Auth.Impersonate(null))
            {
                // The Windows account name is read inside the Auth.Impersonate(null) scope and
                // logged at debug level.
                userName = WindowsIdentity.GetCurrent().Name;
                _logger.LogDebug($"ShareUtility/GetMeldaRixClientAsync: Username acquired - {userName}");
            }

            // If no email can be found for the account, the request fails with 403.
            if (!MeldaRix.Libraries.StorageCenter.OnPremise.GetEmailIdFromADContext(out sfUsername, userName))
            {
                throw new ODataException(System.Net.HttpStatusCode.Forbidden,
                    "Failed to get email address from Active Directory.");
            }
        }

        var hs256 = new HmacSha256Provider();

        var sfUrl = MeldaRix.StorageCenter.Connector.Web.Shared.ConnectorUtils.GetSfApiUrl();
        var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
        var zoneSecret = MeldaRix.Libraries.StorageCenter.OnPremise.GetZoneSecret();

        IInternalMeldaRixClient sfClient;
        // The lock covers only building the configuration and the client; the user lookup below
        // runs outside it.
        lock (SpinLock)
        {
            // Directly use sfUrl here since we resolved earlier
            var config = MeldaRix.Api.Client.Configuration.Default();
            config.ProxyConfiguration = MeldaRix.Libraries.StorageCenter.OnPremise.GetProxyObject();
            sfClient = new InternalMeldaRixClient(sfUrl, config)
            {
                CustomAuthentication = new ZoneAuthentication(zoneId, zoneSecret)
            };
        }

        if (!useZoneUser)
        {
            if (string.IsNullOrEmpty(sfUserId))
            {
                // Looks up the service user by email to get the id that the zone authentication
                // will act as.
                var sfUser = await sfClient.Users.Get(null, sfUsername).ExecuteAsync();
                sfUserId = sfUser.Id;
            }

            ((ZoneAuthentication)sfClient.CustomAuthentication).UserId = sfUserId;
            // Only clients acting for a user get the handler that refuses ProxyService redirects.
            sfClient.AddChangeDomainHandler(ProxyServiceCallback);
        }

        return sfClient;
    }

    /// <summary>
    /// Returns false when there is no control plane, and true for multi-tenant setups without
    /// asking the service. Otherwise it reads the account preference through a zone-user client,
    /// where a null value counts as false. Any exception is logged and gives false.
    /// </summary>
    internal static async Task<bool> CanCopyToSF()
    {
        try
        {
            if (!MeldaRix.Libraries.StorageCenter.OnPremise.HasControlPlane())
            {
                return false;
            }

            if (MeldaRix.Libraries.StorageCenter.Configuration.IsMultiTenant)
            {
                return true;
            }

            var client = await GetMeldaRixClientAsync(useZoneUser: true);
            var prefs = await client.Accounts.GetPreferences().ExecuteAsync();
            return prefs.EnableSharingConnectorItems.GetValueOrDefault();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred");
            return false;
        }
    }

    /// <summary>
    /// Reads the zone user id cached for the session cookie. If none is found, the empty id makes
    /// GetMeldaRixClientAsync do the Active Directory lookup. Either way the built client is stored
    /// on the request, and the id it uses is returned.
    /// </summary>
    internal static async Task<string> GetZoneUserIdAsync(HttpRequestMessage request)
    {
        string sfUserId = string.Empty;
        var cookie = HttpContext.Current.Request.Cookies["SPConnector_AuthId"];
        if (cookie != null)
        {
            var id = cookie.Value;
            // A cache entry that is missing or of another type is ignored, and the id stays empty.
            if (!string.IsNullOrEmpty(id) && HttpContext.Current.Cache[id] is SessionCookieAttribute attribute)
            {
                sfUserId = attribute.ZoneUserId;
            }
        }

        var sfClient = await GetMeldaRixClientAsync(false, sfUserId);
        sfUserId = ((ZoneAuthentication)sfClient.CustomAuthentication).UserId;
        request.Properties[SFClient] = sfClient;
        _logger.LogInformation($"Zuid acquired: {sfUserId}");

        return sfUserId;
    }

    /// <summary>
    /// Each FileInfo is built from the bare file name only, so it is relative to the process's
    /// current directory and does not point at the SharePoint content.
    /// </summary>
    internal static List<FileInfo> GetFileInfoListFromSharePointFiles(IEnumerable<Microsoft.SharePoint.Client.File> sharePointFiles)
    {
        // convert files as ShareInvoker.Share is expecting a specific object type
        var listOfFiles = new List<FileInfo>();
        foreach (var file in sharePointFiles)
        {
            var fileInfo = new FileInfo(file.Name);
            listOfFiles.Add(fileInfo);
        }

        return listOfFiles;
    }

    /// <summary>
    /// Checks that exactly one item with an Id is given and that it exists, then sets share.Uri to
    /// a direct SharePoint address. The address is the scheme, host and port of the decrypted url
    /// followed by relativeUrl. The same share object is returned.
    /// </summary>
    internal static async Task<Share> GetDirectLink(Share share)
    {
        // Throws 405 when direct links are turned off in configuration, before any item is looked
        // at.
        if (Configuration.DisableDirectLink)
        {
            throw new ODataException(System.Net.HttpStatusCode.MethodNotAllowed, "This feature is disabled.");
        }

        if (share.Items == null || share.Items.Count == 0)
        {
            throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Must specify an item to share.");
        }

        if (share.Items.Count > 1)
        {
            throw new ODataException(System.Net.HttpStatusCode.BadRequest,
                "SharePoint cannot provide a link for multiple items. Please select one item only.");
        }

        if (share.Items[0] == null || string.IsNullOrEmpty(share.Items[0].Id))
        {
            throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Item must have an Id.");
        }

        // Test stream decryption of path and url.
        SharePointUtility.GetDecryptedPathById(share.Items[0].Id, out var url, out var relativeUrl, out var type);
        _logger.LogDebug($"ShareUtility.GetDirectLink(): url='{url}', relativeUrl='{relativeUrl}', type='{type}'");

        if (SharePointUtility.Get(url, relativeUrl, type) == null)
        {
            throw new ODataException(System.Net.HttpStatusCode.NotFound, "Item not found.");
        }

        var sfDomain = new Uri(url).GetLeftPart(UriPartial.Authority);
        var relativeAbsUrl = sfDomain + relativeUrl;

        // Parsing again and taking AbsoluteUri escapes characters such as spaces in the combined
        // address.
        var fullUri = new Uri(relativeAbsUrl).AbsoluteUri;
        _logger.LogDebug($"ShareUtility.GetDirectLink(): absoluteUrl='{fullUri}'");

        share.Uri = new Uri(fullUri);

        // MeldaRix Analytics
        try
        {
            // Failures while publishing analytics are only logged, so the link is still returned.
            // Because GetFiles throws for folders, a folder link publishes no event.
            var serializer = SharePointSerializer.GetInstance();
            var eventHandler = new MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics.ConnectorEventHandler();
            var files = GetFiles(share.Items);
            var sfClient = await GetMeldaRixClientAsync();
            foreach (var file in files)
            {
                // We don't need all the file information, we only need var id
                var model = serializer.ToOData(file, null, null, null);
                var mapper = SFClientModelMapper.GetMapper();
                await eventHandler.PublishConnectorDirectShareEvent(sfClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(model), ConnectorType);
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to publish share event.");
        }

        return share;
    }
}
