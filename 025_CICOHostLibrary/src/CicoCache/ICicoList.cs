/*
 * Tracks checked-out items by full file path: add with an owner and user id, look up, move, remove
 * and set status. Also builds a per-folder map of LockedFileInfo and records lock info on this
 * SZC.
 */
using CICOHostLibrary.Model;
using System.Collections.Generic;

namespace CICOHostLibrary.CicoCache
{
    public interface ICicoList
    {
        Dictionary<string, LockedFileInfo> GetCheckedOutMapForFolder(string parentFolderPath);
        CicoItem GetCheckedOutItem(string fileFullPath);
        CicoItem AddCheckedOutItem(string fileFullPath, string owner, string sfUserId);
        CicoItem MoveCheckedOutItem(RequestedFile requestedFile);
        bool RemoveCheckedOutItem(string fileFullPath);
        CicoItem UpdateCicoItemStatus(string fileFullPath, CicoItemStatus cicoItemStatus);
        bool AddLockInfoToThisSzc(CicoItem cicoItem);
    }
}
