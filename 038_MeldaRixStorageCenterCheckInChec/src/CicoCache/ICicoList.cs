/*
 * Contract for the store of checked-out files: lookup by folder or file path, add, remove, status
 * change, move and recording lock info, each taking the service options. Lookups and changes
 * return the affected CicoItem, while removal and AddLockInfoToThisSzc report a bool.
 */
using MeldaRix.StorageCenter.CheckInCheckOutService.Enums;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.Common.Configuration;
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache
{
    public interface ICicoList
    {
        Dictionary<string, LockedFileInfo> GetCheckedOutMapForFolder(string parentFolderPath,CicoServiceOptions options);
        CicoItem GetCheckedOutItem(string fileFullPath, CicoServiceOptions options);
        CicoItem AddCheckedOutItem(string fileFullPath, string owner, string sfUserId, CicoServiceOptions options);
        bool RemoveCheckedOutItem(string fileFullPath, CicoServiceOptions options);
        CicoItem UpdateCicoItemStatus(string fileFullPath, CicoItemStatus cicoItemStatus, CicoServiceOptions options);
        bool AddLockInfoToThisSzc(CicoItem cicoItem, CicoServiceOptions options);
        CicoItem MoveCheckedOutItem(RequestedFile requestedFile, CicoServiceOptions options);
    }
}
