/*
 * Produces the window geometry to restore for a saved snapshot by looking up a learned placement
 * variant for its logical window key under the session's current topology profile. If that lookup
 * finds nothing, it tries the legacy unscoped profile. When a variant is found, ApplyVariant
 * overlays its monitor, bounds and show state onto a fresh copy of the snapshot. Otherwise the
 * saved snapshot itself is returned. No lookup happens without a current profile or a logical key.
 */
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Topology;
using ProjectDesk.Infrastructure.Sqlite;
using ProjectDesk.Win32;

namespace ProjectDesk.Application.Topology;

/// <summary>
/// Resolve a geometria segura de um snapshot salvo.
/// </summary>
public sealed class PlacementGeometryResolver
{
    private readonly PlacementVariantRepository _variants;
    private readonly TopologySession _session;

    public PlacementGeometryResolver(PlacementVariantRepository variants, TopologySession session)
    {
        _variants = variants;
        _session = session;
    }

    public async Task<WindowSnapshot> ResolveAsync(WindowSnapshot saved, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(saved);

        // CurrentProfileId stays null until TopologySession.Set has run, so before the first
        // topology capture the saved geometry is returned unchanged.
        var profileId = _session.CurrentProfileId;
        if (profileId is null || string.IsNullOrWhiteSpace(saved.LogicalWindowKey))
            return saved;

        var variant = await _variants.GetAsync(saved.LogicalWindowKey, profileId.Value, cancellationToken).ConfigureAwait(false);
        // The second lookup is skipped when the current profile already is the legacy one, which
        // avoids querying the same key twice.
        if (variant is null && profileId != TopologyIdentity.LegacyUnscopedProfileId)
            variant = await _variants.GetAsync(saved.LogicalWindowKey, TopologyIdentity.LegacyUnscopedProfileId, cancellationToken).ConfigureAwait(false);

        return variant is null ? saved : ApplyVariant(saved, variant);
    }

    /// <summary>
    /// Never mutates saved, because all changes go to a clone. Monitor identifiers and Normal*
    /// bounds keep the saved values when the variant's are null. Absolute and relative bounds are
    /// always overwritten from the variant.
    /// </summary>
    public static WindowSnapshot ApplyVariant(WindowSnapshot saved, PlacementVariant variant)
    {
        var resolved = Clone(saved);
        resolved.MonitorKey = variant.MonitorKey ?? resolved.MonitorKey;
        resolved.StableMonitorId = variant.StableMonitorId ?? resolved.StableMonitorId;

        // Math.Round uses banker's rounding by default, so 10.5 becomes 10 and 11.5 becomes 12
        // before the cast.
        resolved.LeftPosition = (int)Math.Round(variant.LeftPosition);
        resolved.TopPosition = (int)Math.Round(variant.TopPosition);
        // Max runs before rounding, so a stored width of 0, -20 or 0.4 all yield 1, and a resolved
        // size is never below 1.
        resolved.Width = (int)Math.Round(Math.Max(1d, variant.Width));
        resolved.Height = (int)Math.Round(Math.Max(1d, variant.Height));

        resolved.RelativeLeft = variant.RelativeLeft;
        resolved.RelativeTop = variant.RelativeTop;
        resolved.RelativeWidth = variant.RelativeWidth;
        resolved.RelativeHeight = variant.RelativeHeight;

        resolved.NormalLeft = variant.NormalLeft is null ? resolved.NormalLeft : (int)Math.Round(variant.NormalLeft.Value);
        resolved.NormalTop = variant.NormalTop is null ? resolved.NormalTop : (int)Math.Round(variant.NormalTop.Value);
        resolved.NormalWidth = variant.NormalWidth is null ? resolved.NormalWidth : (int)Math.Round(variant.NormalWidth.Value);
        resolved.NormalHeight = variant.NormalHeight is null ? resolved.NormalHeight : (int)Math.Round(variant.NormalHeight.Value);

        // ShowState is matched case-insensitively. Any other non-blank value clears both flags and
        // sets ShowCommand to 1. A null or blank ShowState leaves the saved flags and ShowCommand
        // as they were.
        if (string.Equals(variant.ShowState, "Maximized", StringComparison.OrdinalIgnoreCase))
        {
            resolved.IsMaximized = true;
            resolved.IsMinimized = false;
            resolved.ShowCommand = NativeMethods.SW_SHOWMAXIMIZED;
        }
        else if (string.Equals(variant.ShowState, "Minimized", StringComparison.OrdinalIgnoreCase))
        {
            resolved.IsMinimized = true;
            resolved.IsMaximized = false;
            resolved.ShowCommand = NativeMethods.SW_SHOWMINIMIZED;
        }
        else if (!string.IsNullOrWhiteSpace(variant.ShowState))
        {
            resolved.IsMaximized = false;
            resolved.IsMinimized = false;
            resolved.ShowCommand = 1;
        }

        return resolved;
    }

    /// <summary>
    /// Builds a new instance with each listed property assigned from s, so ApplyVariant's edits do
    /// not reach the caller's snapshot object.
    /// </summary>
    private static WindowSnapshot Clone(WindowSnapshot s) => new()
    {
        Id = s.Id,
        SessionSnapshotId = s.SessionSnapshotId,
        ProjectSpaceId = s.ProjectSpaceId,
        AdapterId = s.AdapterId,
        LogicalWindowKey = s.LogicalWindowKey,
        ExecutablePath = s.ExecutablePath,
        ProcessName = s.ProcessName,
        WindowClass = s.WindowClass,
        WindowTitle = s.WindowTitle,
        ContentType = s.ContentType,
        ContentKey = s.ContentKey,
        ContentPayloadJson = s.ContentPayloadJson,
        WindowsDesktopGuid = s.WindowsDesktopGuid,
        MonitorKey = s.MonitorKey,
        StableMonitorId = s.StableMonitorId,
        LeftPosition = s.LeftPosition,
        TopPosition = s.TopPosition,
        Width = s.Width,
        Height = s.Height,
        RelativeLeft = s.RelativeLeft,
        RelativeTop = s.RelativeTop,
        RelativeWidth = s.RelativeWidth,
        RelativeHeight = s.RelativeHeight,
        NormalLeft = s.NormalLeft,
        NormalTop = s.NormalTop,
        NormalWidth = s.NormalWidth,
        NormalHeight = s.NormalHeight,
        ShowCommand = s.ShowCommand,
        IsMaximized = s.IsMaximized,
        IsMinimized = s.IsMinimized,
        IsGlobal = s.IsGlobal,
        ZOrderIndex = s.ZOrderIndex,
        RestorePriority = s.RestorePriority,
        LastSeenAt = s.LastSeenAt
    };
}
