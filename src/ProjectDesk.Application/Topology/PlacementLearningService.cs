/*
 * Records where windows were placed so later restores on the same monitor arrangement can reuse
 * it. EnsureCurrentTopologyAsync captures the monitors, upserts a topology profile and publishes
 * it to the shared TopologySession, along with whether any variants already exist for it.
 * LearnFromSnapshotAsync calls it first and then passes each eligible window to LearnWindowAsync.
 * That method writes a routing memory, a placement variant keyed to the profile and a legacy
 * placement memory, in that order. Placements from automatic or deferred restore are ignored, so
 * restoring never feeds back into learning.
 */
using ProjectDesk.Application.Restore;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Topology;
using ProjectDesk.Infrastructure.Display;
using ProjectDesk.Infrastructure.Logging;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Application.Topology;

/// <summary>
/// Registra aprendizado positivo por combinação lógica + topologia.
/// Ausência em Restore nunca gera aprendizado negativo.
/// </summary>
public sealed class PlacementLearningService
{
    private readonly TopologyProfileRepository _profiles;
    private readonly WindowRoutingMemoryRepository _routing;
    private readonly PlacementVariantRepository _variants;
    private readonly PlacementMemoryRepository _legacy;
    private readonly TopologySession _session;
    private readonly SelfMoveGuard _selfMoveGuard;
    private readonly MonitorMapper _monitors;

    public PlacementLearningService(
        TopologyProfileRepository profiles,
        WindowRoutingMemoryRepository routing,
        PlacementVariantRepository variants,
        PlacementMemoryRepository legacy,
        TopologySession session,
        SelfMoveGuard selfMoveGuard,
        MonitorMapper monitors)
    {
        _profiles = profiles;
        _routing = routing;
        _variants = variants;
        _legacy = legacy;
        _session = session;
        _selfMoveGuard = selfMoveGuard;
        _monitors = monitors;
    }

    public async Task<MonitorTopologyProfile> EnsureCurrentTopologyAsync(CancellationToken cancellationToken = default)
    {
        // With no monitors reported, this throws instead of publishing an empty profile.
        // LearnFromSnapshotAsync lets the exception propagate.
        var monitors = _monitors.CaptureMonitors(Guid.Empty);
        if (monitors.Count == 0)
            throw new InvalidOperationException("Windows ainda não expôs uma topologia de monitores estável.");

        var profile = await _profiles.UpsertFromMonitorsAsync(monitors, cancellationToken).ConfigureAwait(false);
        // A profile counts as known as soon as at least one variant of any window is stored for
        // it.
        var known = (await _variants.ListForTopologyAsync(profile.Id, cancellationToken).ConfigureAwait(false)).Count > 0;

        _session.Set(
            profile,
            known,
            known
                ? $"Topologia conhecida: {profile.FriendlyName} ({profile.MonitorCount} monitores)"
                : $"Topologia inédita: {profile.FriendlyName} ({profile.MonitorCount} monitores)");

        return profile;
    }

    public async Task LearnFromSnapshotAsync(
        SessionSnapshot snapshot,
        IReadOnlyDictionary<string, nint>? hwndByKey = null,
        PlacementOrigin origin = default,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Returns before capturing the topology, so restore-originated snapshots neither learn
        // anything nor change the session.
        if (origin is PlacementOrigin.AutoRestore or PlacementOrigin.RestoreDeferred)
            return;

        var profile = await EnsureCurrentTopologyAsync(cancellationToken).ConfigureAwait(false);
        var learned = 0;

        foreach (var window in snapshot.WindowSnapshots)
        {
            if (string.IsNullOrWhiteSpace(window.LogicalWindowKey))
                continue;

            // The window's own handle takes precedence; the dictionary is consulted only when
            // SourceHwnd is null.
            var sourceHwnd = window.SourceHwnd;
            if (sourceHwnd is null && hwndByKey is not null && hwndByKey.TryGetValue(window.LogicalWindowKey, out var hwnd))
                sourceHwnd = hwnd;

            // A window is skipped and not counted when the guard reports its handle as suppressed.
            // Windows with no handle at all are still learned.
            if (sourceHwnd is { } source && _selfMoveGuard.IsSuppressed(source))
                continue;

            await LearnWindowAsync(window, profile.Id, origin, cancellationToken).ConfigureAwait(false);
            learned++;
        }

        // The profile is marked known only when at least one window was learned. If every window
        // was skipped, the status set by EnsureCurrentTopologyAsync stays, which is unknown for a
        // new profile.
        if (learned > 0)
            _session.Set(profile, true, $"Topologia conhecida: {profile.FriendlyName} ({profile.MonitorCount} monitores)");
    }

    public async Task LearnWindowAsync(
        WindowSnapshot window,
        Guid topologyProfileId,
        PlacementOrigin origin,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(window.LogicalWindowKey))
            return;

        // The origin check is repeated because this public method can also be called directly, not
        // only through LearnFromSnapshotAsync.
        if (origin is PlacementOrigin.AutoRestore or PlacementOrigin.RestoreDeferred)
            return;

        var now = DateTimeOffset.UtcNow;
        // An empty ProjectSpaceId or SessionSnapshotId is stored as null, and an unset LastSeenAt
        // falls back to the current UTC time. The variant below follows the same rules.
        await _routing.UpsertAsync(new WindowRoutingMemory
        {
            LogicalWindowKey = window.LogicalWindowKey,
            AdapterId = window.AdapterId,
            ProjectSpaceId = window.ProjectSpaceId == Guid.Empty ? null : window.ProjectSpaceId,
            VirtualDesktopId = window.WindowsDesktopGuid,
            Confidence = 1.0,
            LastSeenAt = window.LastSeenAt == default ? now : window.LastSeenAt,
            UpdatedAt = now,
            WindowSnapshotId = window.Id,
            Note = null
        }, cancellationToken).ConfigureAwait(false);

        // Normal bounds are preferred over current ones, and 0 is the last resort. For example,
        // with NormalLeft null and LeftPosition 150, left is 150 and NormalLeft is also stored as
        // 150, so the variant's Normal* values are never null.
        var left = window.NormalLeft ?? window.LeftPosition ?? 0;
        var top = window.NormalTop ?? window.TopPosition ?? 0;
        var width = window.NormalWidth ?? window.Width ?? 0;
        var height = window.NormalHeight ?? window.Height ?? 0;

        // ShowState is written as Maximized, Minimized or Normal, with Maximized winning if both
        // flags are set. A SafetyNetPassed origin gets confidence 0.85 instead of 1.0.
        await _variants.UpsertAsync(new PlacementVariant
        {
            LogicalWindowKey = window.LogicalWindowKey,
            TopologyProfileId = topologyProfileId,
            StableMonitorId = window.StableMonitorId,
            MonitorKey = window.MonitorKey,
            LeftPosition = left,
            TopPosition = top,
            Width = width,
            Height = height,
            RelativeLeft = window.RelativeLeft,
            RelativeTop = window.RelativeTop,
            RelativeWidth = window.RelativeWidth,
            RelativeHeight = window.RelativeHeight,
            NormalLeft = window.NormalLeft ?? left,
            NormalTop = window.NormalTop ?? top,
            NormalWidth = window.NormalWidth ?? width,
            NormalHeight = window.NormalHeight ?? height,
            ShowState = window.IsMaximized ? "Maximized" : window.IsMinimized ? "Minimized" : "Normal",
            Confidence = origin == PlacementOrigin.SafetyNetPassed ? 0.85 : 1.0,
            Origin = origin,
            ConfirmedSnapshotId = window.SessionSnapshotId == Guid.Empty ? null : window.SessionSnapshotId,
            LastSeenAt = window.LastSeenAt == default ? now : window.LastSeenAt,
            UpdatedAt = now,
            Note = null
        }, cancellationToken).ConfigureAwait(false);

        await _legacy.UpsertFromWindowAsync(window, cancellationToken).ConfigureAwait(false);
    }
}
