/*
 * Builds an AutoMapper mapper that converts the CICO host library's LockedFileInfo into the
 * business-logic LockedFileInfo, and configures no other mappings. The first GetMapper call
 * creates the mapper and keeps it in a static field, so later calls return that same instance.
 */
using AutoMapper;
using CICOHostLibrary.Model;
using System.Diagnostics.CodeAnalysis;

namespace NetworkShareConnector.Mappers
{
    [ExcludeFromCodeCoverage]
    class CicoModelMapper
    {
        private static CicoModelMapper _cicoModelMapper;
        private readonly IMapper _mapper;

        private CicoModelMapper()
        {
            var configuration = new MapperConfiguration(config =>
            {
                config.CreateMap<LockedFileInfo, MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico.LockedFileInfo>();
            });
            _mapper = configuration.CreateMapper();
        }

        internal static IMapper GetMapper()
        {
            _cicoModelMapper = _cicoModelMapper ?? new CicoModelMapper();
            return _cicoModelMapper._mapper;
        }
    }
}
