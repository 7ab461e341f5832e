/*
 * Chooses whether a direct share link is a URI, a UNC path, or none.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic
{
    public enum CifsDirectLinkType
    {
        Uri,
        Unc,
        None
    }
}
