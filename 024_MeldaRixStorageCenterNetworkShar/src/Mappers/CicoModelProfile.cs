using AutoMapper;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers
{
    /// <summary>
    /// The map this connector adds to the shared SFClientModelMapper: lock details as the
    /// check-in/check-out service returns them, to the connector's own lock details.
    /// </summary>
    public class CicoModelProfile : Profile
    {
        public CicoModelProfile()
        {
            CreateMap<CheckInCheckOutService.Models.LockedFileInfo, Cico.LockedFileInfo>();
        }
    }
}
