/*
 * Adds file lock details to an Item; the lock info argument is optional and defaults to null.
 */
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public interface IFileLockEnumeration
    {
        Task FillFileLockInfoForItem(Item item, LockedFileInfo lockedFileInfo = null);
    }
}
