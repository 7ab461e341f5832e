namespace MeldaRix.StorageCenter.Common.Utilities;

/// <summary>
/// Collapses a burst of change notifications (a file save often fires several) into one call of
/// the action, made once no new notification came for the delay.
/// </summary>
public class ChangeTokenDebouncer
{
    private readonly TimeSpan _delay;
    private readonly object _sync = new();
    private CancellationTokenSource? _pending;

    public ChangeTokenDebouncer() : this(TimeSpan.FromMilliseconds(500))
    {
    }

    public ChangeTokenDebouncer(TimeSpan delay)
    {
        _delay = delay;
    }

    public void Debounce(Action action)
    {
        CancellationTokenSource cts;

        lock (_sync)
        {
            _pending?.Cancel();
            _pending = cts = new CancellationTokenSource();
        }

        Task.Delay(_delay, cts.Token).ContinueWith(
            t =>
            {
                if (!t.IsCanceled)
                    action();
            },
            TaskScheduler.Default);
    }
}
