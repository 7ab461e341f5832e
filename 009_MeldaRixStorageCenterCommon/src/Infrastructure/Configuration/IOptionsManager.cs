using Microsoft.Extensions.Configuration;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

/// <summary>
/// The configuration that holds the components' options files (settings.json). It is built up as
/// a manager and reloaded as a root.
/// </summary>
public interface IOptionsManager : IConfigurationManager, IConfigurationRoot
{
}
