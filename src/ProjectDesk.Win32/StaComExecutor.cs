/*
 * Runs COM work on one dedicated STA background thread, which takes queued work items and pumps
 * window messages while the queue is idle. Callers enqueue a delegate and await its completion
 * source against a timeout. On timeout the item is flagged abandoned and recorded as the stalled
 * item, and new calls then fail at once with TimeoutException until that item's task completes.
 * The Try variants turn any failure into a fallback chosen by the caller.
 */
using System.Collections.Concurrent;

namespace ProjectDesk.Win32;

/// <summary>
/// Single-thread, single-apartment request queue for COM calls.
/// Every call is observed for a bounded-time response.
/// A blocking COM call stops this thread, so the executor quarantines future calls
/// until the stalled call completes.
/// </summary>
public sealed class StaComExecutor : IDisposable
{
    private readonly BlockingCollection<WorkItem> _queue = new(new ConcurrentQueue<WorkItem>());
    private readonly TimeSpan _defaultTimeout;
    private readonly Action<string, Exception?>? _log;
    /// <summary>
    /// Holds the last item that timed out. IsStalled is true only while that item's task is
    /// unfinished, so the stall ends by itself without any reset.
    /// </summary>
    private WorkItem? _stalled;
    private volatile bool _disposed;

    public StaComExecutor(TimeSpan? callTimeout = null, string threadName = "ComWorker-STA", Action<string, Exception?>? onFailure = null)
    {
        _defaultTimeout = callTimeout ?? TimeSpan.FromSeconds(3);
        _log = onFailure;
        var thread = new Thread(RunLoop) { Name = threadName, IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public bool IsStalled => Volatile.Read(ref _stalled) is { Completion.Task.IsCompleted: false };

    public async Task<T> InvokeAsync<T>(Func<T> work, string operation, TimeSpan? timeout = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsStalled)
            throw new TimeoutException($"COM está travado; '{operation}' foi ignorado para não travar o aplicativo.");

        var item = new WorkItem(() => work());
        _queue.Add(item);

        TimeSpan limit = timeout ?? _defaultTimeout;
        // The limit starts counting when the item is enqueued, so time spent waiting behind
        // earlier items is included: with the 3 s default and 2 s of queue wait, the call itself
        // gets only 1 s.
        Task completed = await Task.WhenAny(item.Completion.Task, Task.Delay(limit)).ConfigureAwait(false);
        if (completed != item.Completion.Task)
        {
            // If the worker has not started the item yet, this flag makes it cancel the item
            // instead of running it; if the item is already running, the flag changes nothing.
            item.Abandoned = true;
            MarkStalled(item, operation, limit);
            throw new TimeoutException($"COM não respondeu em {limit.TotalSeconds:0.#}s durante '{operation}'.");
        }

        // An exception thrown by the work is rethrown here from the completion source.
        return (T)await item.Completion.Task.ConfigureAwait(false);
    }

    public Task InvokeAsync(Action work, string operation, TimeSpan? timeout = null)
        => InvokeAsync<object?>(() => { work(); return null; }, operation, timeout);

    public async Task<T> TryInvokeAsync<T>(Func<T> work, T fallback, string operation, TimeSpan? timeout = null)
    {
        try { return await InvokeAsync(work, operation, timeout).ConfigureAwait(false); }
        catch (Exception ex) { _log?.Invoke($"COM call {operation} failed; using fallback.", ex); return fallback; }
    }

    public T TryInvoke<T>(Func<T> work, T fallback, string operation, TimeSpan? timeout = null)
    {
        try { return TryInvokeAsync(work, fallback, operation, timeout).GetAwaiter().GetResult(); }
        catch { return fallback; }
    }

    private void RunLoop()
    {
        while (!_disposed)
        {
            WorkItem? item;
            try
            {
                // The 50 ms timeout lets the loop recheck _disposed and pump messages between
                // items. After CompleteAdding, an empty queue returns false at once and the
                // disposed flag ends the loop.
                if (!_queue.TryTake(out item, millisecondsTimeout: 50))
                {
                    PumpMessages();
                    continue;
                }
            }
            catch (ObjectDisposedException) { break; }
            catch (InvalidOperationException) { break; }

            if (item is null || item.Abandoned)
            {
                // An abandoned item is completed unrun, so it no longer holds the executor stalled.
                item?.Completion.TrySetCanceled();
                continue;
            }

            try { item.Completion.TrySetResult(item.Work()); }
            catch (Exception ex) { item.Completion.TrySetException(ex); }
        }
    }

    /// <summary>
    /// Drains every window message pending for this thread without blocking, so messages posted to
    /// the STA thread are dispatched while no work item is queued.
    /// </summary>
    private static void PumpMessages()
    {
        while (NativeMethods.PeekMessage(out NativeMethods.MSG msg, 0, 0, 0, NativeMethods.PM_REMOVE))
        {
            NativeMethods.TranslateMessage(ref msg);
            NativeMethods.DispatchMessage(ref msg);
        }
    }

    private void MarkStalled(WorkItem item, string operation, TimeSpan limit)
    {
        Volatile.Write(ref _stalled, item);
        _log?.Invoke(
            $"COM não respondeu em {limit.TotalSeconds:0.#}s durante {operation}. " +
            "Chamadas seguintes serão ignoradas até a thread destravar.",
            null);

        item.Completion.Task.ContinueWith(
            task =>
            {
                // Reading Exception marks a faulted task's exception as observed, so a late
                // failure of the stalled call is not reported as an unobserved task exception.
                _ = task.Exception;
                _log?.Invoke($"COM voltou a responder após travar em {operation}.", null);
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try { _queue.CompleteAdding(); }
        catch (ObjectDisposedException) { }
    }

    private sealed class WorkItem
    {
        public WorkItem(Func<object?> work)
        {
            Work = work;
            // Continuations run asynchronously, so an awaiting caller does not resume on the STA
            // worker thread from inside TrySetResult.
            Completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Func<object?> Work { get; }
        public TaskCompletionSource<object?> Completion { get; }
        public volatile bool Abandoned;
    }
}
