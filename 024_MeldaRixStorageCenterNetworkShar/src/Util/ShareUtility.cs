/*
 * Builds MeldaRix send shares from files on a network share. GetFiles turns encrypted item ids
 * into local files and checks under impersonation that the caller can read them.
 * CreateEmptyShareAsync checks the send parameters and creates a share that has no items yet.
 * CopyToMeldaRixAsync then uploads each file, attaches the uploaded ids to that share and can
 * email the recipients. GetDirectLink instead gives one file a path-based link and publishes
 * analytics events. ToClientModel and ToServerModel convert the share between the two model types
 * on the way to the API and back, and the class keeps no state beyond its injected services.
 */
using System.Net;
using System.Security.Principal;
using AutoMapper;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Enums;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using FileInfo = System.IO.FileInfo;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public class ShareUtility : IShareUtility
{
    /// <summary>
    /// The field name is appended with no separator, so a missing subject gives "Invalid Argument
    /// Share.Subject".
    /// </summary>
    public const string InvalidArgMsg = "Invalid Argument Share.";

    /// <summary>
    /// Used to run file-system access under the caller's Windows identity rather than the service
    /// account.
    /// </summary>
    private readonly IAuthService _authService;
    private readonly IMeldaRixClientFactory _meldaRixClientFactory;
    /// <summary>
    /// Only GetDirectLink uses this, to turn a FileInfo into an OData Item for analytics.
    /// </summary>
    private readonly INetworkShareSerializer _ns;
    private readonly ILogger<ShareUtility> _logger;

    public ShareUtility(IAuthService authService,
        IMeldaRixClientFactory meldaRixClientFactory,
        INetworkShareSerializer ns,
        ILogger<ShareUtility> logger)
    {
        // Each dependency is checked here, so a wiring mistake fails at construction rather than
        // on first use.
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
        _ns = ns ?? throw new ArgumentNullException(nameof(ns));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Create an empty Share and return it
    /// </summary>
    public async Task<Api.Models.Share> CreateEmptyShareAsync(IInternalMeldaRixClient sfClient, ShareSendParams shareSendParams, IEnumerable<FileInfo> files)
    {
        // Both a null list and an empty list give a 400, because a send share needs at least one
        // recipient.
        if (shareSendParams.Emails == null || shareSendParams.Emails.Count == 0)
        {
            throw new ODataException(HttpStatusCode.BadRequest, InvalidArgMsg + "Emails");
        }

        // Only null is rejected here, so an empty subject string is accepted.
        if (shareSendParams.Subject == null)
        {
            throw new ODataException(HttpStatusCode.BadRequest, InvalidArgMsg + "Subject");
        }

        DateTime? expirationDate;
        // -1 means the share never expires and is stored as DateTime.MaxValue.
        // GetFileExpirationDays later recognises that value and turns it back into -1.
        if (shareSendParams.ExpirationDays == -1)
        {
            expirationDate = DateTime.MaxValue;
        }
        else if (shareSendParams.ExpirationDays is <= 0 or > 731)
        {
            throw new ODataException(HttpStatusCode.BadRequest, "Invalid value for expiration; must be -1 for never, or between 1 and 730 days.");
        }
        else
        {
            // Uses local time. For example, ExpirationDays 7 gives now plus 7 days, and
            // GetFileExpirationDays turns that back into about 7.
            expirationDate = DateTime.Now.AddDays(shareSendParams.ExpirationDays);
        }

        // The access right is copied into a new object rather than shared with the request.
        var share = new Api.Models.Share
        {
            ExpirationDate = expirationDate,
            IsViewOnly = shareSendParams.IsViewOnly,
            MaxDownloads = shareSendParams.MaxDownloads,
            RequireLogin = shareSendParams.RequireLogin,
            RequireUserInfo = shareSendParams.RequireUserInfo,
            Settings = new ShareSettings
            {
                NotifyOnUse = shareSendParams.NotifyOnDownload
            },
            UsesStreamIDs = shareSendParams.UsesStreamIDs,
            ShareAccessRight = shareSendParams.ShareAccessRight == null ? null : new ShareAccessRight
            {
                AccessRightType = shareSendParams.ShareAccessRight.AccessRightType,
                Id = shareSendParams.ShareAccessRight.Id,
                DisplayText = shareSendParams.ShareAccessRight.DisplayText
            }
        };
        // NotifyOnDownload is used twice: as Settings.NotifyOnUse on the share and as the notify
        // flag for the create call.
        return await CreateEmptyShareAsync(sfClient, share, shareSendParams.NotifyOnDownload, files);
    }

    /// <summary>
    /// Create an empty Share and return it
    /// </summary>
    public async Task<Api.Models.Share> CreateEmptyShareAsync(IInternalMeldaRixClient sfClient, Api.Models.Share share, bool notify, IEnumerable<FileInfo> files)
    {
        // Need impersonation
        var sfFiles = new List<Api.Client.Models.File>();
        // Reading file.Length touches the file system. ToList runs inside the lambda so the lazy
        // Select is evaluated while impersonated, not later under the service identity.
        _authService.RunImpersonated(() =>
        {
            sfFiles = files.Select(file => new Api.Client.Models.File
            {
                FileName = file.Name,
                FileSizeBytes = file.Length,
                Name = file.Name
            }).ToList();
        });

        // The preview check runs only for view-only shares or download-type access rights, against
        // the box alias, using the names and sizes collected above. It happens before any share is
        // created.
        if (share.IsViewOnly == true || share.ShareAccessRight is { AccessRightType: ShareAccessRightType.Download })
        {
            var link = sfClient.Items.GetAlias(ItemAlias.box);
            await sfClient.Items.CheckIfPreviewable(link, sfFiles).ExecuteAsync();
        }

        // Whatever ShareType the caller set is replaced with SendShare. ToClientModel has already
        // forced the subtype to Other.
        var newShare = ToClientModel(share);
        newShare.ShareType = Api.Client.Models.ShareType.SendShare;
        newShare.ShareSubType = new Api.Client.Models.SafeEnum<Api.Client.Models.ShareSubType> { Enum = Api.Client.Models.ShareSubType.Other };
        // Sets the parent to the "box" alias and clears Items, because this creates an empty
        // share. The files are uploaded and attached later by CopyToMeldaRixAsync.
        newShare.Parent = new Api.Client.Models.Folder { Id = "box" };
        newShare.Items = null;
        // Both null and empty titles are replaced by a title made from the file names.
        if (string.IsNullOrEmpty(newShare.Title))
        {
            newShare.Title = GenerateAlternateSendTitle(sfFiles);
        }

        // The created share comes back as a client model and is turned into the server model for
        // the caller.
        var result = await sfClient.Shares.Create(newShare, notify).ExecuteAsync();
        return ToServerModel(result);
    }

    /// <summary>
    /// Joins item names with ", " until the text is longer than maxLength, then cuts it to
    /// maxLength-3 and adds "...". For example, with maxLength 10, "alpha" and "beta" build "alpha,
    /// beta, " (13 characters), which is cut to 7 and gives "alpha...". Empty input gives "".
    /// </summary>
    public string GenerateAlternateSendTitle(IEnumerable<Api.Client.Models.Item> sentItems, int maxLength = 256)
    {
        var titleBuilder = new System.Text.StringBuilder();

        // MaxLength is 512, Truncate to 256 plus ...
        var truncated = false;
        foreach (var item in sentItems)
        {
            // Items with a null or empty name add nothing, but the length check below still runs
            // for them.
            if (!string.IsNullOrEmpty(item.Name))
            {
                titleBuilder.Append(item.Name + ", ");
            }
            if (titleBuilder.Length > maxLength)
            {
                truncated = true;
                break;
            }
        }

        if (truncated)
        {
            // Setting StringBuilder.Length to a negative number throws, so a maxLength below 3
            // gives length 0 and the title becomes just "...".
            titleBuilder.Length = maxLength + -3 >= 0 ? (maxLength + -3) : 0;
        }

        // TrimEnd removes the trailing ", " separator and any commas or spaces left at the cut
        // point.
        var title = titleBuilder.ToString().TrimEnd(',', ' ');
        return truncated ? title + "..." : title;
    }

    /// <summary>
    /// A null items list becomes null ids, which the overload rejects with "Must specify one or
    /// more Items".
    /// </summary>
    public IEnumerable<FileInfo> GetFiles(IEnumerable<Item> items)
    {
        return GetFiles(items?.Select(item => item.Id));
    }

    public IEnumerable<FileInfo> GetFiles(IEnumerable<string> itemIds)
    {
        var fileInfos = new List<FileInfo>();
        if (itemIds != null)
        {
            foreach (string itemId in itemIds)
            {
                // Each id is decrypted into a share path. Any lookup result that is not a FileInfo
                // gives a 400, so one bad id fails the whole call.
                var nsPath = FileUtility.GetDecryptedFolderPathById(itemId);
                if (FileUtility.Get(nsPath) is not FileInfo fi)
                {
                    throw new ODataException(HttpStatusCode.BadRequest, "A Folder can only be shared if getting a Network Share link.");
                }
                // The file is opened for read under impersonation and disposed at once, only to
                // prove the caller's identity can read it. FileShare.ReadWrite lets the open
                // succeed while other processes have the file open for writing.
                try
                {
                    //Open for READ, no actual I/O so won't count in user access.
                    _authService.RunImpersonated(() =>
                    {
                        using var stream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    });
                }
                catch (Exception e)
                {
                    // The failing path is logged, but the client gets a generic 403 without it.
                    _logger.LogError(e, $"GetFiles: Failed to open file: {nsPath}");
                    throw new ODataException(HttpStatusCode.Forbidden, "Client doesn't have Permission to open the file");
                }

                _logger.LogInformation($"GetFiles: Adding {nsPath}");
                fileInfos.Add(fi);
            }
        }

        // This is also reached when itemIds is null, so the method never returns an empty list.
        if (fileInfos.Count == 0)
        {
            throw new ODataException(HttpStatusCode.BadRequest, "Must specify one or more Items.");
        }

        // The result is a List, which CopyToMeldaRixAsync enumerates and counts several times.
        return fileInfos;
    }

    /// <summary>
    /// Copy the local files to the MeldaRix Share.
    /// </summary>
    public async Task CopyToMeldaRixAsync(
        CancellationToken ct,
        IMeldaRixClient sfClient,
        Api.Models.Share emptyShare,
        IEnumerable<FileInfo> fileInfos,
        IIdentity identity,
        ShareSendParams? sendParams = null)
    {
        // Uploads are grouped into a batch only when there is more than one file. The expiration
        // is sent with each uploaded file.
        var batchID = GetBatchId(fileInfos.Count());
        var fileExpirationDays = GetFileExpirationDays(emptyShare);

        var uploadResponses = new List<UploadResponse>();

        int i = 0;
        // Files are uploaded one after another. The index i marks the last upload of the batch.
        foreach (var fileInfo in fileInfos)
        {
            FileStream? sourceStream = null;
            try
            {
                long fileSize = default;
                string filename = default!;
                // Length, name and stream are all taken under the caller's identity. The stream
                // opened here is then read by the uploader outside the impersonation block.
                _authService.RunImpersonated(() =>
                {
                    fileSize = fileInfo.Length;
                    filename = fileInfo.Name;
                    sourceStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }, identity as WindowsIdentity);


                // BatchLast is true only for the final file, for example i == 2 when there are
                // three files. Every upload goes to the box alias.
                UploadSpecificationRequest uploadSpec = new UploadSpecificationRequest
                {
                    FileName = filename,
                    FileSize = fileSize,
                    Parent = sfClient.Items.GetAlias(ItemAlias.box),
                    BatchId = batchID,
                    BatchLast = i == fileInfos.Count() - 1,
                    Tool = "connector",
                };
                var result = await sfClient.GetFileUploader(uploadSpec, sourceStream, fileExpirationDays: fileExpirationDays).UploadAsync();
                uploadResponses.Add(result);
            }
            catch (Exception ex)
            {
                // Upload errors are rethrown rather than swallowed.
                _logger.LogError(ex, $"An error occurred");
                // An upload failure is logged and the method stops. The share stays empty and no
                // email is sent; the exception is passed on to the caller.
                throw;
            }
            finally
            {
                // The stream is disposed in finally, so its handle is released whether the upload
                // succeeded or threw.
                sourceStream?.Dispose();
            }
            i++;
        }

        // One upload response can hold several uploaded files, so all their ids are flattened into
        // one list of item references.
        var items = new List<Api.Client.Models.Item>();
        foreach (UploadResponse? ur in uploadResponses)
        {
            foreach (var uf in ur)
            {
                items.Add(new Api.Client.Models.File { Id = uf.Id! });
            }
        }

        // If the ids do not match the file count, the method logs and returns normally. The share
        // is left without items and no email is sent.
        if (items.Count != fileInfos.Count())
        {
            _logger.LogError($"Failed to upload all files for Share {emptyShare.Id}");
            return;
        }

        var shareUpdate = new Api.Client.Models.Share()
        {
            ShareSubType = new Api.Client.Models.SafeEnum<Api.Client.Models.ShareSubType> { Enum = Api.Client.Models.ShareSubType.Other },
            Items = items,
        };

        // The item list is attached through the share's url. A null result is logged and ends the
        // method before any email.
        shareUpdate = await sfClient.Shares.Update(emptyShare.url, shareUpdate, true).ExecuteAsync();

        if (shareUpdate == null)
        {
            _logger.LogError($"Failed to add Items to Share {emptyShare.Id}");
            return;
        }

        // An email goes out only when send parameters are given. Recipients, subject and body come
        // from them, and the share id comes from the update result.
        if (sendParams != null)
        {
            var resendParams = new Api.Client.Models.ShareResendParams
            {
                Body = sendParams.Body,
                CcSender = sendParams.CcSender,
                NotifyOnUse = sendParams.NotifyOnDownload,
                Recipients = sendParams.Emails,
                ShareId = shareUpdate.Id,
                Subject = sendParams.Subject
            };

            shareUpdate = await sfClient.Shares.Resend(resendParams).ExecuteAsync();
            // A failed resend is only logged, and the method still completes without an exception.
            if (shareUpdate == null)
            {
                _logger.LogError($"Failed to send Email for Share {emptyShare.Id}");
            }
        }
    }

    /// <summary>
    /// Returns null for zero or one file. Otherwise it takes the first 10 characters of a GUID in
    /// "n" format, which has 32 hex digits and no hyphens.
    /// </summary>
    private static string GetBatchId(int fileInfosCount)
    {
        if (fileInfosCount <= 1)
        {
            return null;
        }
        return Guid.NewGuid().ToString("n").Substring(0, 10);
    }

    /// <summary>
    /// Null expiration gives null. A date within two days of DateTime.MaxValue gives -1, which
    /// still catches values near but not exactly MaxValue. Any other date gives rounded days from
    /// now: 7 days minus a few milliseconds rounds to 7, and past dates give zero or less.
    /// </summary>
    private static int? GetFileExpirationDays(Api.Models.Share emptyShare)
    {
        if (emptyShare.ExpirationDate != null)
        {
            var timespan = DateTime.MaxValue - emptyShare.ExpirationDate.Value;

            // If just a few minutes off of MaxValue, then make this where we won't use days
            if (timespan <= TimeSpan.FromDays(2))
            {
                return -1; // meaning never
            }
            else
            {
                timespan = emptyShare.ExpirationDate.Value - DateTime.Now;
                return (int)Math.Round(timespan.TotalDays);
            }
        }

        return null;
    }

    /// <summary>
    /// MeldaRix v6.7 V3-style Share
    /// </summary>
    private Api.Client.Models.Share ToClientModel(Api.Models.Share share)
    {
        // A null share maps to null, which also ends the recursion for recipients that have no
        // share.
        if (share == null)
        {
            return null;
        }

        // Items and Recipients stay lazy Select projections, so they are evaluated when read.
        // ShareSubType is always set to Other whatever the source holds, ShareType is cast through
        // its numeric value, and recipient shares are converted recursively.
        var o = new Api.Client.Models.Share
        {
            AliasID = share.AliasID,
            CreationDate = share.CreationDate,
            Creator = share.Creator == null ? null : new Api.Client.Models.User { Id = share.Creator.Id },
            ExpirationDate = share.ExpirationDate,
            HasRemoteChildren = share.HasRemoteChildren,
            HasSentMessage = share.HasSentMessage,
            Id = share.Id,
            IsArchived = share.IsArchived,
            IsConsumed = share.IsConsumed,
            IsRead = share.IsRead,
            IsViewOnly = share.IsViewOnly,
            Items = share.Items?.Select(i => new Api.Client.Models.Item { Id = i.Id }),
            LastDateSent = share.LastDateSent,
            MaxDownloads = share.MaxDownloads,
            Parent = share.Parent == null ? null : new Api.Client.Models.Folder { Id = share.Parent.Id },
            Recipients = share.Recipients?.Select(r => new Api.Client.Models.ShareAlias
            {
                Id = r.Id,
                Downloads = r.Downloads,
                Email = r.Email,
                IsArchived = r.IsArchived,
                IsConsumed = r.IsConsumed,
                IsRead = r.IsRead,
                Uri = r.Uri,
                url = r.url,
                User = r.User == null ? null : new Api.Client.Models.User
                {
                    Id = r.User.Id,
                    Email = r.User.Email
                },
                Share = ToClientModel(r.Share)
            }),
            RequireLogin = share.RequireLogin,
            RequireUserInfo = share.RequireUserInfo,
            SendFrequency = share.SendFrequency,
            SendInterval = share.SendInterval,
            SendMethod = share.SendMethod,
            SendTool = share.SendTool,
            SentMessageTitle = share.SentMessageTitle,
            Settings = share.Settings == null ? null : new Api.Client.Models.ShareSettings
            {
                NotifyOnUse = share.Settings.NotifyOnUse
            },
            ShareType = share.ShareType.HasValue
                ? (Api.Client.Models.SafeEnum<Api.Client.Models.ShareType>)(Api.Client.Models.ShareType)share.ShareType.Value
                : default(Api.Client.Models.SafeEnum<Api.Client.Models.ShareType>),
            ShareSubType = new Api.Client.Models.SafeEnum<Api.Client.Models.ShareSubType> { Enum = Api.Client.Models.ShareSubType.Other },
            Signature = share.Signature,
            Title = share.Title,
            TotalDownloads = share.TotalDownloads,
            TrackUntilDate = share.TrackUntilDate,
            Uri = share.Uri,
            url = share.url,
            User = share.User == null ? null : new Api.Client.Models.User { Id = share.User.Id },
            UsesStreamIDs = share.UsesStreamIDs,
            Zone = share.Zone == null ? null : new Api.Client.Models.Zone { Id = share.Zone.Id },
            ShareAccessRight = share.ShareAccessRight == null ? null : new Api.Client.Models.ShareAccessRight
            {
                Id = share.ShareAccessRight.Id,
                AccessRightType = share.ShareAccessRight.AccessRightType.ToSafeEnum<Api.Client.Models.ShareAccessRightType>(),
                DisplayText = share.ShareAccessRight.DisplayText
            }
        };

        return o;
    }

    /// <summary>
    /// Converts an API response share back into the server model, carrying the url of each nested
    /// entity.
    /// </summary>
    private Api.Models.Share ToServerModel(Api.Client.Models.Share share)
    {
        // Null input gives null, as in ToClientModel.
        if (share == null)
        {
            return null;
        }

        // Collections are materialised with ToList. Enum values the client model could not
        // recognise (Enum null) become null, except the access right type, which becomes Email.
        // Redirection and ShareItemHistory are only mapped in this direction.
        var o = new Api.Models.Share
        {
            AliasID = share.AliasID,
            CreationDate = share.CreationDate,
            Creator = share.Creator == null ? null : new User(share.Creator.Id, null)
            {
                url = share.Creator.url
            },
            ExpirationDate = share.ExpirationDate,
            HasRemoteChildren = share.HasRemoteChildren,
            HasSentMessage = share.HasSentMessage,
            Id = share.Id,
            IsArchived = share.IsArchived,
            IsConsumed = share.IsConsumed,
            IsRead = share.IsRead,
            IsViewOnly = share.IsViewOnly,
            Items = share.Items?.Select(i => new Item(i.Id, null) { 
                url = i.url
            }).ToList(),
            LastDateSent = share.LastDateSent,
            MaxDownloads = share.MaxDownloads,
            Parent = share.Parent == null ? null : new Item(share.Parent.Id, null)
            {
                url = share.Parent.url
            },
            Recipients = share.Recipients?.Select(r => new ShareAlias
            {
                Id = r.Id,
                Downloads = r.Downloads,
                Email = r.Email,
                IsArchived = r.IsArchived,
                IsConsumed = r.IsConsumed,
                IsRead = r.IsRead,
                Uri = r.Uri,
                url = r.url,
                User = r.User == null ? null : new User
                {
                    Id = r.User.Id,
                    Email = r.User.Email,
                    url = r.User.url
                },
                Share = ToServerModel(r.Share)
            }).ToList(),
            Redirection = share.Redirection == null ? null : new Redirection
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
                Zone = share.Redirection.Zone == null ? null : new Zone(share.Redirection.Zone.Id, null)
                {
                    url = share.Redirection.Zone.url
                },
                url = share.Redirection.url
            },
            RequireLogin = share.RequireLogin,
            RequireUserInfo = share.RequireUserInfo,
            SendFrequency = share.SendFrequency,
            SendInterval = share.SendInterval,
            SendMethod = share.SendMethod,
            SendTool = share.SendTool,
            SentMessageTitle = share.SentMessageTitle,
            Settings = share.Settings == null ? null : new ShareSettings
            {
                NotifyOnUse = share.Settings.NotifyOnUse,
                url = share.Settings.url
            },
            ShareItemHistory = share.ShareItemHistory?.Select(h => new ShareItemHistory(h.Id, null)
            {
                url = h.url,
                ActivityType = h.ActivityType.Enum == null ? null : (Api.Models.ItemAction)h.ActivityType.Enum.Value,
                DownloadDate = h.DownloadDate,
                Recipient = h.Recipient,
                Title = h.Title
            }).ToList(),
            ShareSubType = share.ShareSubType.Enum == null ? null : (Api.Models.ShareSubType)share.ShareSubType.Enum.Value,
            ShareType = share.ShareType.Enum == null ? null : (Api.Models.ShareType)share.ShareType.Enum.Value,
            Signature = share.Signature,
            Title = share.Title,
            TotalDownloads = share.TotalDownloads,
            TrackUntilDate = share.TrackUntilDate,
            Uri = share.Uri,
            url = share.url,
            User = share.User == null ? null : new User(share.User.Id, null)
            {
                url = share.User.url
            },
            UsesStreamIDs = share.UsesStreamIDs,
            Zone = share.Zone == null ? null : new Zone(share.Zone.Id, null)
            {
                url = share.Zone.url
            },
            ShareAccessRight = share.ShareAccessRight == null ? null : new ShareAccessRight(share.ShareAccessRight.Id, null)
            {
                AccessRightType = share.ShareAccessRight.AccessRightType.Enum == null
            ? Api.Models.ShareAccessRightType.Email
            : (Api.Models.ShareAccessRightType)share.ShareAccessRight.AccessRightType.Enum.Value
            ,
                DisplayText = share.ShareAccessRight.DisplayText
            }
        };

        return o;
    }

    /// <summary>
    /// Get a Direct Link (UNC URL) for the provided Share
    /// </summary>
    public async Task<Api.Models.Share> GetDirectLink(Api.Models.Share share, Uri requestUri)
    {
        // The link type comes from connector configuration. None turns the feature off with a 405.
        var directLinkType = V6Config.Get<NetworkShareConnectorOptions>().DirectLinkType;
        if (directLinkType == DirectLinkType.None)
        {
            throw new ODataException(HttpStatusCode.MethodNotAllowed, "This feature is disabled.");
        }

        // The following checks require exactly one item with a non-empty Id, each failing with its
        // own 400 message.
        if (share.Items == null || share.Items.Count == 0)
        {
            throw new ODataException(HttpStatusCode.BadRequest, "Must specify an item to share.");
        }

        if (share.Items.Count > 1)
        {
            throw new ODataException(HttpStatusCode.BadRequest, "The file server cannot provide a link for multiple items. Please select one item only.");
        }

        if (share.Items[0] == null || string.IsNullOrEmpty(share.Items[0].Id))
        {
            throw new ODataException(HttpStatusCode.BadRequest, "Item must have an Id.");
        }

        var path = FileUtility.GetDecryptedFolderPathById(share.Items[0].Id);
        _logger.LogDebug($"GetDirectLink(): url='{path}'");

        FileUtility.Get(path);
        if (directLinkType == DirectLinkType.Unc)
        {
            path = new Uri(path).AbsoluteUri;
        }
        share.Uri = new Uri(path);

        // Analytics is best effort. Exceptions from GetFiles, the client factory or publishing are
        // logged as warnings, so the link is returned even if GetFiles would reject the item.
        try
        {
            // Get the analytics context to publish share events to analytics
            var eventHandler = new ConnectorEventHandler();
            IEnumerable<FileInfo> fileInfos = GetFiles(share.Items);
            var sfClient = await _meldaRixClientFactory.GetMeldaRixClientAsync();
            // instantiate the mapper once for performance and pass it into the loop
            IMapper sfMapper = SFClientModelMapper.GetMapper();

            // publish share event for each file
            foreach (var file in fileInfos)
            {
                // convert file info to a Meldarix item for the publish function
                Item itemData = _ns.ToOData(file, requestUri);
                // One direct-share event is published per file, tagged "CIFS", after the OData
                // item is mapped to the client Item model.
                await eventHandler.PublishConnectorDirectShareEvent(sfClient, sfMapper.Map<Api.Client.Models.Item>(itemData), "CIFS");
            }
        }
        catch (Exception e)
        {
            // Do not throw here as no Analytics Service is available
            _logger.LogWarning(e, "Failed to publish share event.");
        }

        // The input share is returned with only its Uri set here.
        return share;
    }
}
