/*
 * Declares three HTTP proxy authentication modes; None is 0, the default value.
 */
namespace MeldaRix.StorageCenter.Common.Configuration;

public enum HttpProxyAuthType
{
    None,
    Basic,
    NTLM
}
