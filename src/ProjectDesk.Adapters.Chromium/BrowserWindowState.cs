using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ProjectDesk.Domain;

namespace ProjectDesk.Adapters.Chromium;

/// <summary>
/// Extension-reported Brave/Chrome window state with tabs.
/// Keyed by logical window id, with a window HWND mapping so capture can look up by enumerated top-level handle.
/// </summary>
public sealed record BrowserWindowState(
    [property: JsonPropertyName("logicalBrowserWindowId")] string LogicalBrowserWindowId,
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("profile")] string Profile,
    [property: JsonPropertyName("windowId")] int? WindowId,
    [property: JsonPropertyName("focused")] bool Focused,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("left")] int? Left,
    [property: JsonPropertyName("top")] int? Top,
    [property: JsonPropertyName("width")] int? Width,
    [property: JsonPropertyName("height")] int? Height,
    [property: JsonPropertyName("tabs")] IReadOnlyList<BrowserTab> Tabs)
{
    /// <summary>
    /// Not serialized, so a reloaded store holds Hwnd 0 everywhere until Upsert or AssociateHwnd
    /// supplies handles again.
    /// </summary>
    [JsonIgnore]
    public nint Hwnd { get; init; }
}

public sealed record BrowserTab(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("title")] string? Title = null,
    [property: JsonPropertyName("index")] int Index = 0,
    [property: JsonPropertyName("active")] bool Active = false,
    [property: JsonPropertyName("pinned")] bool Pinned = false,
    [property: JsonPropertyName("groupId")] int GroupId = -1);

/// <summary>
/// In-memory store of browser window states, persisted to a JSON file and reloaded when the file changes.
/// </summary>
public static class BrowserWindowStateStore
{
    /// <summary>
    /// Logical ids match case-insensitively, so ids differing only in case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BrowserWindowState> ByLogicalId = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<nint, string> HwndToLogical = new();
    private static readonly object FileSync = new();
    private static DateTime _lastLoadUtc = DateTime.MinValue;

    public static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ProjectDeskRestore",
        "browser-state.json");

    public static void Upsert(BrowserWindowState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Blank ids are dropped without error, since they cannot serve as keys.
        if (string.IsNullOrWhiteSpace(state.LogicalBrowserWindowId)) return;
        // Chrome and Edge each run their own host on this one file: the other's newer writes are
        // taken up first, so the write below keeps their windows. The lock keeps a reload on
        // another thread from clearing the new state before it is written.
        lock (FileSync)
        {
            ReloadIfStale();
            ByLogicalId[state.LogicalBrowserWindowId] = state;
            // A zero handle adds no mapping; the state is still stored and reachable through the
            // zero-handle lookup.
            if (state.Hwnd != 0) HwndToLogical[state.Hwnd] = state.LogicalBrowserWindowId;
            Persist();
        }
    }

    public static void AssociateHwnd(string logicalId, nint hwnd)
    {
        if (string.IsNullOrWhiteSpace(logicalId) || hwnd == 0) return;
        HwndToLogical[hwnd] = logicalId;
        // If the logical id is not stored yet, only the handle mapping is kept, and TryGet misses
        // until a state with that id arrives.
        if (ByLogicalId.TryGetValue(logicalId, out var existing))
            ByLogicalId[logicalId] = existing with { Hwnd = hwnd };
        Persist();
    }

    /// <summary>
    /// Same as Upsert.
    /// </summary>
    public static void Set(BrowserWindowState state) => Upsert(state);

    public static bool TryGet(nint hwnd, out BrowserWindowState? state)
    {
        ReloadIfStale();
        state = null;
        if (hwnd != 0)
        {
            if (HwndToLogical.TryGetValue(hwnd, out var logicalId)
                && ByLogicalId.TryGetValue(logicalId, out var byHwnd))
            {
                state = byHwnd;
                return true;
            }
            // Fallback for states that carry a handle but whose mapping entry is missing; linear
            // in the window count.
            foreach (var candidate in ByLogicalId.Values)
            {
                if (candidate.Hwnd == hwnd) { state = candidate; return true; }
            }

            return false;
        }

        // A zero handle means "any window": the first focused state wins, otherwise whichever
        // state enumerates first, whose order is not defined.
        BrowserWindowState? any = null;
        foreach (var candidate in ByLogicalId.Values)
        {
            any ??= candidate;
            if (candidate.Focused)
            {
                any = candidate;
                break;
            }
        }

        if (any is null) return false;
        state = any;
        return true;
    }

    public static BrowserStateDiagnostics GetDiagnostics()
    {
        ReloadIfStale();
        DateTimeOffset? lastWrite = null;
        // File errors leave LastWriteUtc null instead of failing diagnostics.
        try { if (File.Exists(StorePath)) lastWrite = File.GetLastWriteTimeUtc(StorePath); } catch { }
        return new BrowserStateDiagnostics(ByLogicalId.Count, lastWrite, StorePath);
    }

    public static IReadOnlyCollection<BrowserWindowState> Snapshot()
    {
        ReloadIfStale();
        return ByLogicalId.Values.ToArray();
    }

    public static void Remove(nint hwnd)
    {
        // Only handles with a mapping remove a state; the file is rewritten even when nothing was
        // removed.
        if (HwndToLogical.TryRemove(hwnd, out var logicalId))
            ByLogicalId.TryRemove(logicalId, out _);
        Persist();
    }

    private static void Persist()
    {
        lock (FileSync)
        {
            try
            {
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(StorePath, JsonSerializer.Serialize(ByLogicalId.Values.ToArray()));
                // Stamps the load time with our own write's mtime, so ReloadIfStale skips re-reading
                // the file just written but not a later write of another process.
                _lastLoadUtc = File.GetLastWriteTimeUtc(StorePath);
            }
            catch
            {
                // persistence failure is non-fatal
            }
        }
    }

    private static void ReloadIfStale()
    {
        lock (FileSync)
        {
            try
            {
                // No file (never written, or cleared from the settings page) is an empty store.
                if (!File.Exists(StorePath))
                {
                    ByLogicalId.Clear();
                    HwndToLogical.Clear();
                    return;
                }

                var mtime = File.GetLastWriteTimeUtc(StorePath);
                // Reloads only when another writer touched the file after our last load or write.
                if (mtime <= _lastLoadUtc) return;

                var json = File.ReadAllText(StorePath);
                // A literal JSON null deserializes to null and is treated as an empty store.
                var arr = JsonSerializer.Deserialize<BrowserWindowState[]>(json) ?? Array.Empty<BrowserWindowState>();
                // Replaces the whole in-memory set with the file contents; handle mappings are
                // rebuilt only from states that still carry a nonzero Hwnd.
                ByLogicalId.Clear();
                HwndToLogical.Clear();
                foreach (var state in arr)
                {
                    if (string.IsNullOrWhiteSpace(state.LogicalBrowserWindowId)) continue;
                    ByLogicalId[state.LogicalBrowserWindowId] = state;
                    if (state.Hwnd != 0) HwndToLogical[state.Hwnd] = state.LogicalBrowserWindowId;
                }
                _lastLoadUtc = mtime;
            }
            catch
            {
                // unreadable store -> keep current snapshot
            }
        }
    }
}

public sealed record BrowserStateDiagnostics(int WindowCount, DateTimeOffset? LastWriteUtc, string StorePath);
