/*
 * Contract for registering a callback; when it runs depends on the implementation.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration.ChangeTracking;

public interface IConfigurationChangeTracker
{
    void OnChange(Action action);
}
