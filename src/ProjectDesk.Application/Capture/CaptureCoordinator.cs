/*
 * Builds one SessionSnapshot per call. Under a per-instance semaphore it records monitors and
 * their topology hash, then reconciles project spaces against the live virtual desktops. It then
 * walks the manageable windows, drops layout noise and privacy-excluded ones, and lets the first
 * adapter by ascending Priority that accepts a window capture its content. Each window gets either
 * the project space mapped to its desktop or a lazily resolved Global space, plus a logical key
 * made unique within the pass by an ordinal. A failing window downgrades the snapshot to Partial
 * instead of aborting; at the end a state hash is stored, and saving is skipped when it equals the
 * caller's hash.
 */
using System.Text.Json;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Application.Services;
using ProjectDesk.Application.Settings;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Matching;
using ProjectDesk.Infrastructure.Display;
using ProjectDesk.Infrastructure.Logging;
using ProjectDesk.Infrastructure.Sqlite;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;
using ProjectDesk.Win32;

namespace ProjectDesk.Application.Capture;

/// <summary>
/// Coordinates a single capture pass: inventory windows, choose an adapter, capture
/// content, attach monitor and Virtual Desktop mapping, then persist.
/// Uses a semaphore to guarantee at most one capture executes at a time.
/// </summary>
public sealed class CaptureCoordinator
{
    private readonly IWindowService _windows;
    private readonly IVirtualDesktopService _desktops;
    private readonly ISnapshotRepository _snapshots;
    private readonly ProjectSpaceRepository _spaces;
    private readonly MonitorMapper _monitors;
    /// <summary>
    /// Sorted by ascending Priority in the constructor, so the first adapter whose CanHandle
    /// returns true wins.
    /// </summary>
    private readonly IReadOnlyList<IApplicationAdapter> _adapters;
    /// <summary>
    /// Initial and maximum count of 1; released in the finally of CaptureOnceAsync even when a
    /// window step or persistence throws.
    /// </summary>
    private readonly SemaphoreSlim _captureLock = new(1, 1);

    public CaptureCoordinator(
        IWindowService windows,
        IVirtualDesktopService desktops,
        ISnapshotRepository snapshots,
        ProjectSpaceRepository spaces,
        MonitorMapper monitors,
        IEnumerable<IApplicationAdapter> adapters)
    {
        _windows = windows;
        _desktops = desktops;
        _snapshots = snapshots;
        _spaces = spaces;
        _monitors = monitors;
        // Materialized once so the order is fixed for every pass; OrderBy is a stable sort, so
        // adapters with equal Priority keep their enumeration order.
        _adapters = adapters.OrderBy(a => a.Priority).ToArray();
    }

    /// <summary>Optional stable state hash exposed for skip checks outside the lock.</summary>
    public string? LastComputedHash { get; private set; }

    /// <summary>Runs a single serialized capture pass.</summary>
    public async Task<SessionSnapshot> CaptureOnceAsync(
        bool isAutomatic = true,
        CancellationToken cancellationToken = default,
        string? skipPersistIfHashEquals = null)
    {
        // If the token fires while waiting, the lock was never taken, and the finally is not
        // entered because the try starts after this line.
        await _captureLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Starts as Creating, unhealthy and Complete; within this method only the quality
            // changes afterwards, to Partial when any window fails.
            var snapshot = new SessionSnapshot
            {
                Id = Guid.NewGuid(),
                CreatedAt = now,
                UpdatedAt = now,
                Status = SnapshotStatus.Creating,
                WindowsBuild = Environment.OSVersion.VersionString,
                IsAutomatic = isAutomatic,
                IsHealthy = false,
                CaptureRole = CaptureRole.Observation,
                CaptureQuality = CaptureQuality.Complete
            };

            // Monitor rows are tied to the new snapshot Id, and the same list is reused in the
            // loop to look up StableMonitorId by device name.
            var monitorSnapshots = _monitors.CaptureMonitors(snapshot.Id);
            snapshot.MonitorSnapshots = monitorSnapshots.ToList();
            snapshot.MonitorTopologyHash = _monitors.ComputeTopologyHash(monitorSnapshots);

            var desktopInfos = await _desktops.GetDesktopsAsync(cancellationToken).ConfigureAwait(false);
            // Deleted spaces are included so a desktop that matches one by binding or name revives
            // it instead of creating a new space.
            var projectSpaces = await _spaces.ListAsync(includeDeleted: true, cancellationToken).ConfigureAwait(false);
            var bindings = await _spaces.ListBindingsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            // Must run before the window loop, because it creates or revives spaces and returns
            // the desktop-Id to space-Id map every window is looked up in.
            var projectByDesktop = await EnsureProjectSpacesAsync(
                    desktopInfos,
                    projectSpaces,
                    bindings,
                    snapshot.WindowsBuild,
                    cancellationToken)
                .ConfigureAwait(false);
            // Settings are reloaded on every pass, so edits to the exclusion lists apply from the
            // next capture.
            var settings = await AppSettings.LoadAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            var privacy = CapturePrivacyFilter.FromSettings(settings);

            var zOrder = 0;
            // Resolved at most once per pass through ??= and only when a window needs it, so a
            // pass where every window sits on a mapped desktop never touches the Global space.
            Guid? globalSpaceId = null;
            var qualityReasons = new List<string>();
            // Counts, case-insensitively, how many windows have already produced each base key in
            // this pass.
            var ordinalByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var window in _windows.EnumerateManageableWindows())
            {
                // Cancellation between windows aborts the whole pass; nothing is saved because
                // persistence comes after the loop.
                cancellationToken.ThrowIfCancellationRequested();

                if (ProjectDeskWindow.IsLayoutNoise(window.ProcessName, window.ExecutablePath, window.Title, window.ClassName))
                    continue;
                if (privacy.ShouldSkip(window.ProcessName, window.ExecutablePath, window.Title, window.ClassName))
                    continue;

                // Windows that no adapter accepts are dropped without counting as a quality
                // failure.
                var adapter = _adapters.FirstOrDefault(a => a.CanHandle(window));
                if (adapter is null)
                    continue;

                try
                {
                    var isPinned = await _desktops.IsWindowPinnedAsync(window.Hwnd, cancellationToken).ConfigureAwait(false);
                    var desktopId = await _desktops.GetDesktopIdForWindowAsync(window.Hwnd, cancellationToken).ConfigureAwait(false);
                    // An empty desktop Guid is treated as no desktop, which makes the window
                    // global below.
                    if (desktopId == Guid.Empty)
                    {
                        desktopId = null;
                    }

                    // Pinned ("show all desktops") windows are GLOBAL: one physical window
                    // that spans every desktop.
                    Guid mappedSpaceId = default;
                    // mappedSpaceId is only meaningful when this is true; the short-circuit means
                    // pinned windows never consult the map.
                    var mappedToNamedSpace = !isPinned && desktopId.HasValue && projectByDesktop.TryGetValue(desktopId.Value, out mappedSpaceId);
                    var projectSpaceId = mappedToNamedSpace
                        ? mappedSpaceId
                        : (globalSpaceId ??= await EnsureGlobalProjectSpaceAsync(projectSpaces, cancellationToken).ConfigureAwait(false));
                    // Always equal to !mappedToNamedSpace, since that flag already requires an
                    // unpinned window with a desktop Id; a window whose desktop is missing from
                    // the map is also global.
                    var isGlobal = isPinned || !desktopId.HasValue || !mappedToNamedSpace;

                    var content = await adapter.CaptureContentAsync(window, cancellationToken).ConfigureAwait(false);
                    var placement = _windows.GetPlacement(window.Hwnd);
                    var monitor = MonitorEnumerator.MatchByWindow(window.Hwnd);
                    // Fall back to the live rect when the placement carries no normal bounds.
                    var originLeft = placement.NormalWidth > 0 ? placement.NormalLeft : window.Left;
                    var originTop = placement.NormalHeight > 0 ? placement.NormalTop : window.Top;
                    var originWidth = placement.NormalWidth > 0 ? placement.NormalWidth : window.Width;
                    var originHeight = placement.NormalHeight > 0 ? placement.NormalHeight : window.Height;

                    // Keep LogicalWindowKey stable across captures. Ordinal disambiguates only
                    // when two windows share the same stable key.
                    var baseKey = content.ContentKey
                        ?? LogicalWindowKey.ForGeneric(window.ExecutablePath ?? window.ProcessName, window.ClassName, window.Title, 0);
                    // A missing key leaves ordinal at 0. Trace: two generic windows with the same
                    // path, class and title both give base key K; the first gets ordinal 0 and the
                    // second ordinal 1. With a content key C the results are C and then C|1.
                    ordinalByKey.TryGetValue(baseKey, out var ordinal);
                    ordinalByKey[baseKey] = ordinal + 1;
                    // The first occurrence keeps the unsuffixed key, so a window alone in its
                    // group keeps the same key from capture to capture.
                    var stableKey = content.ContentKey is null
                        ? LogicalWindowKey.ForGeneric(window.ExecutablePath ?? window.ProcessName, window.ClassName, window.Title, ordinal)
                        : ordinal == 0 ? content.ContentKey : $"{content.ContentKey}|{ordinal}";

                    // Relative values are fractions of the matched monitor: an origin at 1920 on a
                    // monitor with Left 1920 and Width 1920 gives RelativeLeft 0.0, and a width of
                    // 960 gives 0.5. They are null when no monitor matched or its size is zero.
                    // ContentKey stores the disambiguated key, not the adapter's raw one, and
                    // StableMonitorId is null when no captured monitor has the window's device
                    // name.
                    snapshot.WindowSnapshots.Add(new WindowSnapshot
                    {
                        Id = Guid.NewGuid(),
                        SessionSnapshotId = snapshot.Id,
                        ProjectSpaceId = projectSpaceId,
                        AdapterId = adapter.AdapterId,
                        LogicalWindowKey = stableKey,
                        ExecutablePath = window.ExecutablePath,
                        ProcessName = window.ProcessName,
                        WindowClass = window.ClassName,
                        WindowTitle = window.Title,
                        ContentType = content.ContentType,
                        ContentKey = stableKey,
                        ContentPayloadJson = content.PayloadJson,
                        WindowsDesktopGuid = isGlobal ? null : desktopId,
                        MonitorKey = monitor?.DeviceName,
                        StableMonitorId = monitorSnapshots.FirstOrDefault(m =>
                            string.Equals(m.MonitorKey, monitor?.DeviceName, StringComparison.OrdinalIgnoreCase))?.StableMonitorId,
                        LeftPosition = window.Left,
                        TopPosition = window.Top,
                        Width = window.Width,
                        Height = window.Height,
                        RelativeLeft = monitor is { Width: > 0 } ? (double)(originLeft - monitor.Left) / monitor.Width : null,
                        RelativeTop = monitor is { Height: > 0 } ? (double)(originTop - monitor.Top) / monitor.Height : null,
                        RelativeWidth = monitor is { Width: > 0 } ? (double)originWidth / monitor.Width : null,
                        RelativeHeight = monitor is { Height: > 0 } ? (double)originHeight / monitor.Height : null,
                        NormalLeft = placement.NormalLeft,
                        NormalTop = placement.NormalTop,
                        NormalWidth = placement.NormalWidth,
                        NormalHeight = placement.NormalHeight,
                        ShowCommand = placement.ShowCmd,
                        IsMaximized = window.IsMaximized,
                        IsMinimized = window.IsMinimized,
                        IsGlobal = isGlobal,
                        ZOrderIndex = zOrder++,
                        RestorePriority = adapter.Priority,
                        LastSeenAt = now,
                        SourceHwnd = window.Hwnd
                    });
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation passes through the filter; for any other error the window is
                    // skipped and a reason naming the adapter is recorded.
                    qualityReasons.Add($"Falha ao capturar uma janela com o adaptador {adapter.AdapterId}.");
                    LogBootstrap.Capture.Warning(ex, "Could not capture window {Window}", window.Hwnd);
                }
            }

            // Reasons are deduplicated before serialization, so several failures from one adapter
            // leave a single entry.
            if (qualityReasons.Count > 0)
            {
                snapshot.CaptureQuality = CaptureQuality.Partial;
                snapshot.QualityReasonsJson = JsonSerializer.Serialize(
                    qualityReasons.Distinct(StringComparer.Ordinal).ToArray());
            }

            var hash = SessionStateHasher.Compute(snapshot);
            // Stored even when saving is skipped, so a caller can pass it back as
            // skipPersistIfHashEquals on the next pass.
            LastComputedHash = hash;
            if (skipPersistIfHashEquals is not null &&
                string.Equals(hash, skipPersistIfHashEquals, StringComparison.Ordinal))
            {
                LogBootstrap.Capture.Debug("Skipped persisting identical capture hash.");
                // The snapshot is still returned but nothing of it is written; the space and
                // binding upserts made earlier in this pass are already saved.
                return snapshot;
            }

            await _snapshots.SaveCurrentStateAsync(snapshot, cancellationToken).ConfigureAwait(false);
            return snapshot;
        }
        finally
        {
            _captureLock.Release();
        }
    }

    /// <summary>
    /// Upserts project spaces for live Virtual Desktops only; returns desktop → space map.
    /// </summary>
    private async Task<Dictionary<Guid, Guid>> EnsureProjectSpacesAsync(
        IReadOnlyList<VirtualDesktopInfo> desktops,
        IReadOnlyList<ProjectSpace> spaces,
        IReadOnlyList<DesktopBinding> bindings,
        string? windowsBuild,
        CancellationToken cancellationToken)
    {
        // Keyed by Windows desktop Id. Each desktop is matched to a space in order: through a
        // binding, then by space name, then by creating a new space.
        var result = new Dictionary<Guid, Guid>();
        var now = DateTimeOffset.UtcNow;
        var liveSpaceIds = new HashSet<Guid>();

        foreach (var desktop in desktops)
        {
            // A binding matched by desktop Guid wins; name matching is only a fallback and never
            // applies to desktops with blank names.
            var binding = bindings.FirstOrDefault(b => b.WindowsDesktopGuid == desktop.Id)
                          ?? bindings.FirstOrDefault(b =>
                              !string.IsNullOrWhiteSpace(desktop.Name) &&
                              string.Equals(b.WindowsDesktopName, desktop.Name, StringComparison.OrdinalIgnoreCase));

            ProjectSpace? space = null;
            if (binding is not null)
                space = spaces.FirstOrDefault(s => s.Id == binding.ProjectSpaceId);

            // Reuse a non-global space when the Windows desktop name matches.
            space ??= spaces.FirstOrDefault(s =>
                !s.IsGlobalSpace &&
                !string.IsNullOrWhiteSpace(desktop.Name) &&
                string.Equals(s.Name, desktop.Name, StringComparison.OrdinalIgnoreCase));

            // An unnamed desktop at Order 2, for example, gets a new space called "Desktop 3".
            space ??= new ProjectSpace
            {
                Id = Guid.NewGuid(),
                Name = string.IsNullOrWhiteSpace(desktop.Name) ? $"Desktop {desktop.Order + 1}" : desktop.Name,
                SortOrder = desktop.Order,
                IsEnabled = true,
                IsDeleted = false,
                CreatedAt = now,
                UpdatedAt = now
            };

            // Applied to every matched space: a live desktop always re-enables and undeletes its
            // space, and a blank Windows name keeps the stored name.
            space.Name = string.IsNullOrWhiteSpace(desktop.Name) ? space.Name : desktop.Name;
            space.SortOrder = desktop.Order;
            space.IsEnabled = true;
            space.IsDeleted = false;
            space.DeletedAt = null;
            space.UpdatedAt = now;

            await _spaces.UpsertAsync(space, cancellationToken).ConfigureAwait(false);
            // Passing the matched binding's Id lets the upsert target that binding, now carrying
            // the current Guid, name and order; a fresh Id is used when none matched.
            await _spaces.UpsertBindingAsync(
                    new DesktopBinding
                    {
                        Id = binding?.Id ?? Guid.NewGuid(),
                        ProjectSpaceId = space.Id,
                        WindowsDesktopGuid = desktop.Id,
                        WindowsDesktopName = desktop.Name,
                        WindowsDesktopOrder = desktop.Order,
                        WindowsBuild = windowsBuild,
                        LastSeenAt = now
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            // Spaces recorded here are exempt from the disabling pass below.
            liveSpaceIds.Add(space.Id);
            result[desktop.Id] = space.Id;
        }

        // Stop auto-restoring content for desktops removed outside ProjectDesk.
        foreach (var space in spaces.Where(s =>
                     !s.IsGlobalSpace &&
                     !s.IsDeleted &&
                     s.IsEnabled &&
                     !liveSpaceIds.Contains(s.Id)))
        {
            // Only disabled, never deleted, so the space can be revived if its desktop returns. If
            // no desktops were reported, every enabled non-global space is disabled here.
            space.IsEnabled = false;
            space.UpdatedAt = now;
            await _spaces.UpsertAsync(space, cancellationToken).ConfigureAwait(false);
            LogBootstrap.Capture.Information("Disabled project space {Name} — no longer present in Windows.", space.Name);
        }

        return result;
    }

    /// <summary>
    /// Resolves the canonical Global space for pinned windows: the row flagged
    /// <see cref="ProjectSpace.IsGlobalSpace"/>, else a legacy row literally named
    /// “Global”, else a freshly created Global.
    /// </summary>
    private async Task<Guid> EnsureGlobalProjectSpaceAsync(
        IReadOnlyList<ProjectSpace> spaces,
        CancellationToken cancellationToken)
    {
        // Candidates are flagged rows or any row named Global, case-insensitively; flagged rows
        // sort first, then the oldest CreatedAt.
        var globals = spaces
            .Where(s => s.IsGlobalSpace || string.Equals(s.Name, "Global", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.IsGlobalSpace) // prefer the canonical flagged row
            .ThenBy(s => s.CreatedAt)
            .ToArray();
        if (globals.Length > 0)
        {
            // The chosen row is promoted to flagged and enabled, and it is saved only when
            // something actually changed.
            var keep = globals[0];
            var mustPersist = false;
            // A legacy row may have been disabled, earlier or by the stale-desktop pass above.
            if (!keep.IsGlobalSpace || !keep.IsEnabled)
            {
                keep.IsGlobalSpace = true;
                keep.IsEnabled = true;
                mustPersist = true;
            }

            if (keep.IsDeleted)
            {
                keep.IsDeleted = false;
                keep.DeletedAt = null;
                keep.IsEnabled = true;
                mustPersist = true;
            }

            if (mustPersist)
            {
                keep.UpdatedAt = DateTimeOffset.UtcNow;
                await _spaces.UpsertAsync(keep, cancellationToken).ConfigureAwait(false);
            }

            // Other candidates are disabled, not deleted, leaving one enabled Global among the
            // loaded rows; their IsGlobalSpace flag is left as it is.
            foreach (var duplicate in globals.Skip(1).Where(s => s.IsEnabled))
            {
                duplicate.IsEnabled = false;
                duplicate.UpdatedAt = DateTimeOffset.UtcNow;
                await _spaces.UpsertAsync(duplicate, cancellationToken).ConfigureAwait(false);
            }

            return keep.Id;
        }

        var now = DateTimeOffset.UtcNow;
        // Gets the largest possible SortOrder, above any desktop Order. It is not added to the
        // spaces list, but the caller caches its Id, so it is created at most once per pass.
        var global = new ProjectSpace
        {
            Id = Guid.NewGuid(),
            Name = "Global",
            SortOrder = int.MaxValue,
            IsGlobalSpace = true,
            CreatedAt = now,
            UpdatedAt = now
        };
        await _spaces.UpsertAsync(global, cancellationToken).ConfigureAwait(false);
        return global.Id;
    }
}
