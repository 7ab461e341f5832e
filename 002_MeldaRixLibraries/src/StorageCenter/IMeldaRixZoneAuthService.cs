/*
 * Declares a single yes-or-no authorization check for configuring.
 */
namespace MeldaRix.Libraries.StorageCenter
{
    public interface IMeldaRixZoneAuthService
    {
        bool IsAuthorizedToConfigure();
    }
}
