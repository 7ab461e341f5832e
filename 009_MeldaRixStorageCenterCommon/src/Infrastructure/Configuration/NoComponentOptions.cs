/*
 * Marker options type for which ProductComponent<TOptions> adds no settings storage item.
 */
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

public class NoComponentOptions : ComponentOptionsBase
{
}
