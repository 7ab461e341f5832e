using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

/// <summary>
///     Provides an abstraction to a service executing tasks in a certain period
/// </summary>
public interface IServiceTask
{
    /// <summary>
    ///     Executes a service task
    /// </summary>
    /// <param name="ct">Task is allowed to access the CancellationToken</param>
    Task Execute(CancellationToken ct);
}
