/*
 * Resolves which live virtual desktop each requested, non-global project space should use during a
 * restore. PreviewAsync and ReconcileAsync both load spaces, bindings and desktops, and then run
 * each space through ResolveLiveDesktop, which tries the saved desktop GUID first, then the
 * binding's stored desktop name, then the space name. The preview only reports what it found.
 * ReconcileAsync can also create a desktop, re-enable the space and upsert its binding. Names of
 * the form "Desktop N" count as placeholders and never lead to a desktop being created.
 */
using System.Text.RegularExpressions;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Infrastructure.Logging;
using ProjectDesk.Infrastructure.Sqlite;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;

namespace ProjectDesk.Application.Restore;

/// <summary>Maps a space to a live desktop for window placement (no sync mutation).</summary>
public sealed class DesktopReconcilePreview
{
    /// <summary>
    /// Holds one entry per required space id that BuildPreview processed, in the order the id set
    /// enumerated them.
    /// </summary>
    public required IReadOnlyList<DesktopSpacePreview> Spaces { get; init; }

    /// <summary>
    /// Only entries with MissingDesktop false are included, and BuildPreview sets TargetDesktopId
    /// on exactly those, so the null-forgiving Value holds; keys are unique because they come from
    /// a set.
    /// </summary>
    public IReadOnlyDictionary<Guid, Guid> ExistingProjectToDesktop =>
        Spaces.Where(s => !s.MissingDesktop)
              .ToDictionary(s => s.ProjectSpaceId, s => s.TargetDesktopId!.Value);
}

public sealed class DesktopSpacePreview
{
    public Guid ProjectSpaceId { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Null whenever MissingDesktop is true.
    /// </summary>
    public Guid? TargetDesktopId { get; init; }
    public string? TargetDesktopName { get; init; }
    /// <summary>
    /// True only when no live desktop matched and the name is not a placeholder, i.e. the case
    /// where ReconcileAsync would create one if allowCreate is set.
    /// </summary>
    public bool WouldCreate { get; init; }
    public bool MissingDesktop { get; init; }
}

public sealed partial class DesktopReconciler : IDesktopReconciler
{
    private readonly IVirtualDesktopService _desktops;
    private readonly ProjectSpaceRepository _spaces;

    public DesktopReconciler(IVirtualDesktopService desktops, ProjectSpaceRepository spaces)
    {
        _desktops    = desktops;
        _spaces      = spaces;
    }

    /// <summary>Resolve snapshot-effective spaces to live desktops (read-only).</summary>
    public async Task<DesktopReconcilePreview> PreviewAsync(
        CancellationToken cancellationToken = default,
        IReadOnlySet<Guid>? requiredSpaceIds = null)
    {
        // A null or empty set short-circuits before any repository or desktop query.
        if (requiredSpaceIds is null or { Count: 0 })
            return new DesktopReconcilePreview { Spaces = [] };

        var allSpaces = await _spaces.ListAsync(cancellationToken).ConfigureAwait(false);
        var globalIds = allSpaces.Where(s => s.IsGlobalSpace).Select(s => s.Id).ToHashSet();
        // Global spaces never get a desktop mapping, so a request made up only of global ids
        // returns an empty preview.
        var effectiveIds = requiredSpaceIds.Where(id => !globalIds.Contains(id)).ToHashSet();
        if (effectiveIds.Count == 0)
            return new DesktopReconcilePreview { Spaces = [] };

        // Global spaces are excluded here too, so BuildPreview reports any id absent from this map
        // as missing.
        var spacesById = allSpaces.Where(s => !s.IsGlobalSpace).ToDictionary(s => s.Id);
        var bindings = await _spaces.ListBindingsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        var desktops = (await _desktops.GetDesktopsAsync(cancellationToken).ConfigureAwait(false)).ToList();

        return BuildPreview(spacesById, bindings, desktops, effectiveIds);
    }

    /// <summary>Pure mapping — no Infrastructure IO.</summary>
    public static DesktopReconcilePreview BuildPreview(
        IReadOnlyDictionary<Guid, ProjectSpace> spacesById,
        IReadOnlyList<DesktopBinding> bindings,
        IReadOnlyList<VirtualDesktopInfo> desktops,
        IReadOnlySet<Guid> requiredSpaceIds)
    {
        var previews = new List<DesktopSpacePreview>();

        foreach (var projectSpaceId in requiredSpaceIds)
        {
            // An id with no stored space (for example a deleted one) is reported as missing, with
            // an empty Name and no target.
            if (!spacesById.TryGetValue(projectSpaceId, out var space))
            {
                previews.Add(new DesktopSpacePreview
                {
                    ProjectSpaceId = projectSpaceId, MissingDesktop = true,
                });
                continue;
            }

            var desktop = ResolveLiveDesktop(space, bindings, desktops);
            if (desktop is not null)
            {
                previews.Add(new DesktopSpacePreview
                {
                    ProjectSpaceId   = space.Id,
                    Name             = space.Name,
                    TargetDesktopId  = desktop.Id,
                    TargetDesktopName = desktop.Name,
                });
            }
            else if (IsPlaceholderDesktopName(space.Name))
            {
                previews.Add(new DesktopSpacePreview
                {
                    ProjectSpaceId = space.Id, Name = space.Name, MissingDesktop = true,
                });
            }
            else
            {
                previews.Add(new DesktopSpacePreview
                {
                    ProjectSpaceId = space.Id, Name = space.Name, WouldCreate = true, MissingDesktop = true,
                });
            }
        }

        return new DesktopReconcilePreview { Spaces = previews };
    }

    /// <summary>
    /// Maps each restored space to an existing live desktop (GUID → DB name → snapshot name).
    /// Creates only when safe (not for generic "Desktop N" placeholders). Never removes desktops.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, Guid>> ReconcileAsync(
        CancellationToken cancellationToken = default,
        IReadOnlySet<Guid>? requiredSpaceIds = null,
        bool allowCreate = true)
    {
        if (requiredSpaceIds is null or { Count: 0 })
            return new Dictionary<Guid, Guid>();

        var allSpaces = await _spaces.ListAsync(cancellationToken).ConfigureAwait(false);
        var globalIds = allSpaces.Where(s => s.IsGlobalSpace).Select(s => s.Id).ToHashSet();
        var spacesById = allSpaces.Where(s => !s.IsGlobalSpace).ToDictionary(s => s.Id);

        var bindings = await _spaces.ListBindingsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        var desktops = (await _desktops.GetDesktopsAsync(cancellationToken).ConfigureAwait(false)).ToList();

        var result = new Dictionary<Guid, Guid>();

        // Unlike the preview, global and unknown ids are skipped silently and are absent from the
        // returned map.
        foreach (var projectSpaceId in requiredSpaceIds)
        {
            // Checked once per space; spaces handled before cancellation keep their persisted
            // changes.
            cancellationToken.ThrowIfCancellationRequested();
            if (globalIds.Contains(projectSpaceId))
                continue;
            if (!spacesById.TryGetValue(projectSpaceId, out var space))
                continue;

            var desktop = ResolveLiveDesktop(space, bindings, desktops);
            if (desktop is null)
            {
                // The same skip covers placeholders and safe mode (allowCreate false); the logged
                // message says which reason applied.
                if (IsPlaceholderDesktopName(space.Name) || !allowCreate)
                {
                    LogBootstrap.Restore.Information(
                        allowCreate
                            ? "Snapshot referenced placeholder desktop {Name}; no matching live desktop — skipping create."
                            : "Safe mode: not creating desktop {Name} (no live match).",
                        space.Name);
                    continue;
                }

                var desktopGuid = await _desktops.CreateDesktopAsync(space.Name, cancellationToken)
                                                   .ConfigureAwait(false);
                // The new desktop is appended with Order equal to the previous count (3 existing
                // desktops gives order 3), so a later space with the same name resolves to it by
                // name instead of creating a second one.
                desktop = new VirtualDesktopInfo(desktopGuid, space.Name, desktops.Count, null);
                desktops.Add(desktop);
            }

            // Any space that gets a desktop is re-enabled and saved with a fresh UpdatedAt.
            if (!space.IsEnabled)
            {
                space.IsEnabled = true;
                space.UpdatedAt = DateTimeOffset.UtcNow;
                await _spaces.UpsertAsync(space, cancellationToken).ConfigureAwait(false);
            }

            // The existing binding's Id is reused so the upsert targets the same binding; the
            // bindings list itself is the snapshot loaded above and is not refreshed.
            var existing = bindings.FirstOrDefault(b => b.ProjectSpaceId == space.Id);
            var binding = new DesktopBinding
            {
                Id = existing?.Id ?? Guid.NewGuid(),
                ProjectSpaceId = space.Id,
                WindowsDesktopGuid = desktop.Id,
                WindowsDesktopName = desktop.Name,
                WindowsDesktopOrder = desktop.Order,
                WindowsBuild = Environment.OSVersion.VersionString,
                LastSeenAt = DateTimeOffset.UtcNow,
            };
            await _spaces.UpsertBindingAsync(binding, cancellationToken).ConfigureAwait(false);

            result[space.Id] = desktop.Id;
        }

        return result;
    }

    /// <summary>Resolve an existing live desktop for a space (GUID → name). Never creates.</summary>
    private static VirtualDesktopInfo? ResolveLiveDesktop(
        ProjectSpace space,
        IReadOnlyList<DesktopBinding> bindings,
        IReadOnlyList<VirtualDesktopInfo> desktops)
    {
        // Only the first binding for the space is considered.
        var binding = bindings.FirstOrDefault(b => b.ProjectSpaceId == space.Id);

        // A GUID match is tried first because it still finds a desktop after it has been renamed.
        if (binding?.WindowsDesktopGuid is { } savedId)
        {
            var byId = desktops.FirstOrDefault(d => d.Id == savedId);
            if (byId is not null)
                return byId;
        }

        // Names compare case-insensitively, so a binding name "Work" matches a live desktop
        // "WORK".
        if (!string.IsNullOrWhiteSpace(binding?.WindowsDesktopName))
        {
            var byName = desktops.FirstOrDefault(d =>
                string.Equals(d.Name, binding.WindowsDesktopName, StringComparison.OrdinalIgnoreCase));
            if (byName is not null)
                return byName;
        }

        // The final fallback uses the space's own name; if this also fails, the caller decides
        // between missing and create.
        if (!string.IsNullOrWhiteSpace(space.Name))
        {
            var bySpaceName = desktops.FirstOrDefault(d =>
                string.Equals(d.Name, space.Name, StringComparison.OrdinalIgnoreCase));
            if (bySpaceName is not null)
                return bySpaceName;
        }

        return null;
    }

    /// <summary>
    /// Whole-string, case-insensitive match: "desktop  12" is a placeholder, "Desktop 2 (old)" and
    /// "Desktop" are not.
    /// </summary>
    private static bool IsPlaceholderDesktopName(string name) =>
        !string.IsNullOrWhiteSpace(name) && PlaceholderDesktopName().IsMatch(name);

    [GeneratedRegex(@"^Desktop\s+\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PlaceholderDesktopName();
}
