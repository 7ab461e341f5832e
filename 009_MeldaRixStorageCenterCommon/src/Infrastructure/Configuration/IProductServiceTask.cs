using System;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

/// <summary>
/// Implementation is expected to be a type implementing IServiceTask, which is what the scheduler
/// runs on each period.
/// </summary>
public interface IProductServiceTask
{
    /// <summary>
    ///     Gets the implementation type of the ProductServiceTask.
    ///     <see cref="IServiceTask" />
    /// </summary>
    /// <value>
    ///     The implementation.
    /// </value>
    Type Implementation { get; }
}
