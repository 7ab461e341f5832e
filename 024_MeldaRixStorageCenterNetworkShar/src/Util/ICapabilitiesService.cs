/*
 * Asynchronously answers one capability question: whether copying to SF is possible.
 */
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public interface ICapabilitiesService
    {
        Task<bool> CanCopyToSF();
    }
}
