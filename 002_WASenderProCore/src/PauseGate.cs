namespace WASenderPro.Core;

/// <summary>
/// Pause switch shared between whoever runs a batch and whoever holds the gate. The batch waits
/// on it between items; a wait ends on Resume or on cancellation.
/// </summary>
public sealed class PauseGate
{
    private readonly object _lock = new();
    private TaskCompletionSource? _resumed;

    public bool IsPaused { get { lock (_lock) return _resumed is not null; } }

    public void Pause()
    {
        lock (_lock) _resumed ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        TaskCompletionSource? resumed;
        lock (_lock) { resumed = _resumed; _resumed = null; }
        resumed?.TrySetResult();
    }

    public Task WaitIfPausedAsync(CancellationToken ct)
    {
        Task? wait;
        lock (_lock) wait = _resumed?.Task;
        return wait is null ? Task.CompletedTask : wait.WaitAsync(ct);
    }
}
