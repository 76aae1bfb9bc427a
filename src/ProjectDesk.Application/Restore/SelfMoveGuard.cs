/*
 * Keeps, for each window handle, the moment its suppression ends. NoteSelfMove sets or replaces
 * that moment. IsSuppressed reports whether the moment is still ahead and removes the entry once
 * it has passed, while ClearExpired removes all passed entries in one sweep. All access to the
 * dictionary goes through one lock. The optional now arguments let callers supply the clock.
 */
namespace ProjectDesk.Application.Restore;

/// <summary>
/// Remembers, for a limited time, windows that ProjectDesk moved itself during restore.
/// </summary>
public sealed class SelfMoveGuard
{
    private readonly object _sync = new();
    private readonly Dictionary<nint, DateTimeOffset> _until = new();
    private readonly TimeSpan _defaultTtl;

    public SelfMoveGuard(TimeSpan? defaultTtl = null) => _defaultTtl = defaultTtl ?? TimeSpan.FromSeconds(8);

    public void NoteSelfMove(nint hwnd, TimeSpan? ttl = null, DateTimeOffset? now = null)
    {
        // A zero handle is never recorded, and IsSuppressed always reports false for it.
        if (hwnd == 0)
        {
            return;
        }

        lock (_sync)
        {
            // A repeat call overwrites the entry rather than adding to it. For example, noting a
            // move at 10:00:00 with the default 8 s suppresses the window until 10:00:08.
            _until[hwnd] = (now ?? DateTimeOffset.UtcNow) + (ttl ?? _defaultTtl);
        }
    }

    public bool IsSuppressed(nint hwnd, DateTimeOffset? now = null)
    {
        if (hwnd == 0)
        {
            return false;
        }

        var clock = now ?? DateTimeOffset.UtcNow;
        lock (_sync)
        {
            if (!_until.TryGetValue(hwnd, out var until))
            {
                return false;
            }

            // Suppression ends at the expiry instant itself, using the same boundary as
            // ClearExpired's <=.
            if (clock >= until)
            {
                _until.Remove(hwnd);
                return false;
            }

            return true;
        }
    }

    public void Clear(nint hwnd)
    {
        lock (_sync)
        {
            _until.Remove(hwnd);
        }
    }

    public void ClearExpired(DateTimeOffset? now = null)
    {
        var clock = now ?? DateTimeOffset.UtcNow;
        lock (_sync)
        {
            var expired = _until.Where(kv => kv.Value <= clock).Select(kv => kv.Key).ToArray();
            foreach (var hwnd in expired)
            {
                _until.Remove(hwnd);
            }
        }
    }
}
