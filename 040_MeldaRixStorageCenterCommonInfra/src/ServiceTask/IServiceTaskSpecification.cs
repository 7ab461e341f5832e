/*
 * Describes a scheduled task: its name, its run period, a log suppression flag, how to execute it,
 * and a token that signals period changes.
 */
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.Primitives;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

public interface IServiceTaskSpecification
{
    public string Name { get; }
    public TimeSpan Period { get; }
    public bool SuppressInvocationLogs { get; }
    public Task ExecuteTask(CancellationToken ct);
    public IChangeToken GetPeriodChangeToken();
}
