/*
 * Builds the WOPI answers for a file, a folder and the ecosystem, each from its own details
 * object, through three independent static mappers that share no state and can be called in any
 * order. The file mapper sets most Supports flags to true and takes write, rename, print and
 * co-authoring settings from the per-user flags on the file details. The container mapper copies
 * the folder name, host URL and folder permissions field by field.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.OfficeModels;

namespace MeldaRix.Storage.Wopi.Models
{
    /// <summary>
    /// Turns the MeldaRix session data carried in an access token (or refreshed from the
    /// bootstrapper) into the WOPI JSON answers. Each method returns null when it has no data.
    /// </summary>
    public static class SFToWopiConverter
    {
        public static WopiFile CreateWopiFileFromRawFileData(string id, string downloadUrl, string fileUrl, BaseFileInfo baseFileInfo,
            List<string> permittedOperations, string fileShareUrl, string meldaRixRefreshTokenForW365CC, string sfHostContext)
        {
            if (baseFileInfo == null)
            {
                return null;
            }

            long size;
            // TryParse leaves size at 0 when FileSizeInBytes is null, empty, not a whole number or
            // out of range, so "2048" gives 2048 but "12ab" gives 0 instead of an exception.
            long.TryParse(baseFileInfo.FileSizeInBytes, out size);

            // Version falls back from FileHash to FileId and then to the id argument. A false
            // CanUserEdit makes UserCanWrite false and both ReadOnly and UserCanNotWriteRelative
            // true. BlockDownloadAndPrint sets DisablePrint and HidePrintOption together.
            // FileExtension keeps the dot ("report.docx" gives ".docx") and is empty for a null
            // name or a name without an extension. Empty URL arguments become null rather than
            // empty strings.
            return new WopiFile
            {
                BaseFileName = baseFileInfo.FileName,
                OwnerId = baseFileInfo.UserId,
                Size = size,
                UserId = baseFileInfo.UserId,
                UserFriendlyName = baseFileInfo.UserName,
                // The version is the content hash; a file without one is versioned by its id.
                Version = string.IsNullOrWhiteSpace(baseFileInfo.FileHash) ? (baseFileInfo.FileId ?? id) : baseFileInfo.FileHash,
                FileExtension = System.IO.Path.GetExtension(baseFileInfo.FileName ?? string.Empty),
                SupportsLocks = true,
                SupportsGetLock = true,
                SupportsExtendedLockLength = true,
                SupportsUpdate = true,
                SupportsRename = true,
                SupportsDeleteFile = true,
                SupportsCoauth = baseFileInfo.CoauthEnabled,
                SupportsContainers = true,
                SupportsEcosystem = true,
                UserCanWrite = baseFileInfo.CanUserEdit,
                UserCanRename = baseFileInfo.CanUserRename,
                UserCanNotWriteRelative = !baseFileInfo.CanUserEdit,
                ReadOnly = !baseFileInfo.CanUserEdit,
                DisablePrint = baseFileInfo.BlockDownloadAndPrint,
                HidePrintOption = baseFileInfo.BlockDownloadAndPrint,
                LicenseCheckForEditIsEnabled = true,
                FileUrl = string.IsNullOrEmpty(fileUrl) ? null : fileUrl,
                DownloadUrl = string.IsNullOrEmpty(downloadUrl) ? null : downloadUrl,
                FileSharingUrl = string.IsNullOrEmpty(fileShareUrl) ? null : fileShareUrl,
            };
        }

        public static WopiContainer CreateWopiContainerFromRawContainerData(BaseContainerInfo baseContainerInfo, List<string> userCapabilities)
        {
            if (baseContainerInfo == null)
            {
                return null;
            }

            // Each folder permission maps one-to-one onto the matching WOPI capability, and
            // HostUrl comes from MeldaRixUrl.
            return new WopiContainer
            {
                Name = baseContainerInfo.FolderName,
                HostUrl = baseContainerInfo.MeldaRixUrl,
                UserCanCreateChildContainer = baseContainerInfo.UserCanCreateChildFolders,
                UserCanCreateChildFile = baseContainerInfo.UserCanCreateChildFile,
                UserCanDelete = baseContainerInfo.UserCanDeleteFolder,
                UserCanRename = baseContainerInfo.UserCanRenameFolder,
            };
        }

        public static WopiEcosystem CreateWopiEcosystemFromRawEcosystemData(BaseEcoSystemInfo baseEcoSystemInfo)
        {
            if (baseEcoSystemInfo == null)
            {
                return null;
            }

            // Any non-null details give the same answer: only SupportsContainers is set, and
            // nothing is read from the details object.
            return new WopiEcosystem
            {
                SupportsContainers = true,
            };
        }
    }
}
