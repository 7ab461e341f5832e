/*
 * Declares four direct link kinds, numbered implicitly 0 through 3 in order.
 */
namespace MeldaRix.StorageCenter.Common.Configuration;

public enum DirectLinkType
{
    Uri,
    Unc,
    None,
    Client
}
