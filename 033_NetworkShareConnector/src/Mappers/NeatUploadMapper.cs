/*
 * Builds an AutoMapper mapper that converts the NeatUpload InputFile into the business-logic
 * upload model's InputFile, and configures no other mappings. The first GetMapper call creates the
 * mapper and keeps it in a static field, so later calls return that same instance.
 */
using AutoMapper;
using System.Diagnostics.CodeAnalysis;

namespace NetworkShareConnector.Mappers
{
    [ExcludeFromCodeCoverage]
    class NeatUploadMapper
    {
        private static NeatUploadMapper _neatUploadMapper;
        private readonly IMapper _mapper;

        private NeatUploadMapper()
        {
            var configuration = new MapperConfiguration(config =>
            {
                config.CreateMap<Brettle.Web.NeatUpload.InputFile, MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels.InputFile>();
            });
            _mapper = configuration.CreateMapper();
        }

        internal static IMapper GetMapper()
        {
            _neatUploadMapper = _neatUploadMapper ?? new NeatUploadMapper();
            return _neatUploadMapper._mapper;
        }
    }
}
