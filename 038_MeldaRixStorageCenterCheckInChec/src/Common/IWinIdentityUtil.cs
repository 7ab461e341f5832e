/*
 * Returns the WindowsIdentity of the service account that the service options describe.
 */
using MeldaRix.StorageCenter.CheckInCheckOutService.Enums;
using MeldaRix.StorageCenter.Common.Configuration;
using System.Security.Principal;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Common
{
    public interface IWinIdentityUtil
    {
        WindowsIdentity GetServiceAccountIdentity(CicoServiceOptions options);
    }
}
