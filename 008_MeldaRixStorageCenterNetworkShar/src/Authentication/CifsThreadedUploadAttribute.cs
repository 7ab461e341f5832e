/*
 * Limits threaded-upload endpoints to the cookie scheme. Finish feeds grant authorization, and
 * GrantKey keys the accepted grant in Items.
 */
using MeldaRix.StorageCenter.NetworkShareConnector.Constants;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication;

public sealed class CifsThreadedUploadAttribute(bool isFinish = false)
    : CifsAuthorizeAttribute(AuthenticationTypes.Cookie)
{
    public bool Finish { get; } = isFinish;

    internal static readonly object GrantKey = new();
}
