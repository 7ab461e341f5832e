using Microsoft.Extensions.Configuration;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

/// <summary>
/// The configuration that holds the components' state files (state.json), kept apart from the
/// options so state writes never reload the options.
/// </summary>
public interface IStateManager : IConfigurationManager, IConfigurationRoot
{
}
