/*
 * Lists workspaces with a computed health summary, and handles renaming, editing details,
 * soft-deleting, recovering and purging them. The two list methods filter and sort the
 * repository's spaces, then BuildSummariesAsync joins each space with its desktop binding, the
 * live Windows virtual desktops and one snapshot, and Classify turns that data into a health state
 * with a label. Rename and detail edits load the space by id, refuse missing or deleted spaces,
 * trim the input, stamp UpdatedAt and upsert the whole entity.
 */
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Workspaces;
using ProjectDesk.Infrastructure.Sqlite;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;

namespace ProjectDesk.Application.Workspaces;

/// <summary>
/// Read/write operations behind workspace management (rename, recolour,
/// archive, recover, destroy). Aggregates over the existing repositories.
/// Global Space is always excluded.
/// </summary>
public sealed class WorkspaceCatalog
{
    private readonly ProjectSpaceRepository _spaces;
    private readonly ISnapshotRepository _snapshots;
    private readonly IVirtualDesktopService _desktops;

    public WorkspaceCatalog(
        ProjectSpaceRepository spaces,
        ISnapshotRepository snapshots,
        IVirtualDesktopService desktops)
    {
        _spaces = spaces;
        _snapshots = snapshots;
        _desktops = desktops;
    }

    public async Task<IReadOnlyList<WorkspaceSummary>> ListActiveAsync(CancellationToken cancellationToken = default)
    {
        // Drops the Global space and disabled spaces, then sorts by SortOrder with a
        // case-insensitive name as the tie-breaker.
        var spaces = (await _spaces.ListAsync(includeDeleted: false, cancellationToken).ConfigureAwait(false))
            .Where(s => !s.IsGlobalSpace && s.IsEnabled)
            .OrderBy(s => s.SortOrder)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return await BuildSummariesAsync(spaces, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<WorkspaceSummary>> ListDeletedAsync(CancellationToken cancellationToken = default)
    {
        // includeDeleted: true returns live rows as well, so the IsDeleted filter keeps only
        // deleted ones, with the most recently deleted first.
        var spaces = (await _spaces.ListAsync(includeDeleted: true, cancellationToken).ConfigureAwait(false))
            .Where(s => s.IsDeleted && !s.IsGlobalSpace)
            .OrderByDescending(s => s.DeletedAt)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return await BuildSummariesAsync(spaces, cancellationToken).ConfigureAwait(false);
    }

    public async Task RenameAsync(Guid spaceId, string newName, CancellationToken cancellationToken = default)
    {
        // Rejects null, empty or whitespace names before any lookup; the stored name is trimmed,
        // so "  Alpha " becomes "Alpha".
        ArgumentException.ThrowIfNullOrWhiteSpace(newName);

        var space = await _spaces.GetByIdAsync(spaceId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Workspace não encontrado.");

        // A deleted space must go through UndeleteAsync before it can be renamed.
        if (space.IsDeleted)
        {
            throw new InvalidOperationException("Recupere o workspace antes de renomear.");
        }

        space.Name = newName.Trim();
        space.UpdatedAt = DateTimeOffset.UtcNow;
        await _spaces.UpsertAsync(space, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateDetailsAsync(
        Guid spaceId,
        string? description,
        string? accentColor,
        string? iconKey,
        CancellationToken cancellationToken = default)
    {
        var space = await _spaces.GetByIdAsync(spaceId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Workspace não encontrado.");

        if (space.IsDeleted)
        {
            throw new InvalidOperationException("Recupere o workspace antes de editar.");
        }

        // All three fields are overwritten on every call, so passing null or whitespace clears a
        // stored value instead of keeping it.
        space.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        space.AccentColor = NormalizeAccent(accentColor);
        space.IconKey = string.IsNullOrWhiteSpace(iconKey) ? null : iconKey.Trim();
        space.UpdatedAt = DateTimeOffset.UtcNow;
        await _spaces.UpsertAsync(space, cancellationToken).ConfigureAwait(false);
    }

    public async Task SoftDeleteAsync(Guid spaceId, CancellationToken cancellationToken = default)
    {
        var space = await _spaces.GetByIdAsync(spaceId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Workspace não encontrado.");

        // The repository call takes only the id, so the Global check has to happen here, after
        // loading the entity.
        if (space.IsGlobalSpace)
        {
            throw new InvalidOperationException("O espaço Global não pode ser excluído.");
        }

        await _spaces.SoftDeleteAsync(spaceId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Goes straight to the repository with no existence or Global check.
    /// </summary>
    public Task UndeleteAsync(Guid spaceId, CancellationToken cancellationToken = default)
        => _spaces.UndeleteAsync(spaceId, cancellationToken);

    /// <summary>
    /// Permanent removal through the repository's DeleteAsync; it does not check first whether the
    /// space was soft-deleted.
    /// </summary>
    public Task PurgeAsync(Guid spaceId, CancellationToken cancellationToken = default)
        => _spaces.DeleteAsync(spaceId, cancellationToken);

    private async Task<IReadOnlyList<WorkspaceSummary>> BuildSummariesAsync(
        IReadOnlyList<ProjectSpace> spaces,
        CancellationToken cancellationToken)
    {
        // Returning early skips the binding, desktop and snapshot queries when there is nothing to
        // summarise.
        if (spaces.Count == 0)
        {
            return [];
        }

        // Bindings, live desktops and the snapshot are each loaded once and shared across every
        // space in the loop.
        var bindings = await _spaces.ListBindingsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        var liveDesktops = (await _desktops.GetDesktopsAsync(cancellationToken).ConfigureAwait(false)).ToArray();
        // Prefers the latest healthy snapshot and falls back to the latest of any state; if both
        // are null, every space gets zero windows.
        var lastHealthy = await _snapshots.GetLatestHealthyAsync(cancellationToken).ConfigureAwait(false)
            ?? await _snapshots.GetLatestAsync(cancellationToken).ConfigureAwait(false);

        var list = new List<WorkspaceSummary>(spaces.Count);
        foreach (var space in spaces)
        {
            // If a space has several bindings, only the first one returned is used.
            var binding = bindings.FirstOrDefault(b => b.ProjectSpaceId == space.Id);
            var windows = lastHealthy is null
                ? []
                : lastHealthy.WindowSnapshots.Where(w => w.ProjectSpaceId == space.Id).ToArray();

            // Counts distinct, non-blank monitor keys case-insensitively; for example "DISPLAY1",
            // "display1" and "DISPLAY2" give 2.
            var monitors = windows
                .Select(w => w.MonitorKey)
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            // When none of the windows carry a monitor key, the snapshot's total monitor count is
            // reported instead, even for a space with no windows.
            if (monitors == 0 && lastHealthy is not null)
            {
                monitors = lastHealthy.MonitorSnapshots.Count;
            }

            var (health, label, detail, boundDesktop) = Classify(space, binding, liveDesktops, windows.Length);

            // VirtualDesktopCount is fixed at 1, and LastCapturedAt is set only when the space has
            // windows in the snapshot.
            list.Add(new WorkspaceSummary
            {
                Id = space.Id,
                Name = space.Name,
                Description = space.Description,
                AccentColor = space.AccentColor,
                IconKey = space.IconKey,
                VirtualDesktopCount = 1,
                WindowCount = windows.Length,
                MonitorCount = monitors,
                LastCapturedAt = windows.Length > 0 ? lastHealthy?.UpdatedAt : null,
                Health = health,
                HealthLabel = label,
                HealthDetail = detail,
                IsEnabled = space.IsEnabled,
                IsDeleted = space.IsDeleted,
                BoundDesktopName = boundDesktop
            });
        }

        return list;
    }

    private static (WorkspaceHealth Health, string Label, string? Detail, string? DesktopName) Classify(
        ProjectSpace space,
        DesktopBinding? binding,
        IReadOnlyList<VirtualDesktopInfo> liveDesktops,
        int windowCount)
    {
        // Deleted workspaces are reported as Incompatible before any desktop lookup, so they never
        // reach the live-desktop checks.
        if (space.IsDeleted)
        {
            // The reported desktop name is null when the deleted space has no binding.
            return (WorkspaceHealth.Incompatible, "Excluído", "Recuperável até a exclusão definitiva.", binding?.WindowsDesktopName);
        }

        // Lookup order is binding GUID, then binding name, then workspace name; each step runs
        // only if the earlier ones found nothing.
        VirtualDesktopInfo? match = null;

        if (binding?.WindowsDesktopGuid is { } guid)
        {
            match = liveDesktops.FirstOrDefault(d => d.Id == guid);
        }

        match ??= binding is not null && !string.IsNullOrWhiteSpace(binding.WindowsDesktopName)
            ? liveDesktops.FirstOrDefault(d => string.Equals(d.Name, binding.WindowsDesktopName, StringComparison.OrdinalIgnoreCase))
            : null;

        match ??= liveDesktops.FirstOrDefault(d => string.Equals(d.Name, space.Name, StringComparison.OrdinalIgnoreCase));

        // When none of the three lookups succeeds, the result falls back to the binding's desktop
        // name or else the workspace name.
        if (match is null)
        {
            return (
                WorkspaceHealth.Incompatible,
                "Incompatível",
                "Área virtual não encontrada no Windows. A restauração pode criar uma nova.",
                binding?.WindowsDesktopName ?? space.Name);
        }

        // True only when the binding has a GUID and the matched desktop has a different id, which
        // means the GUID lookup failed and a name lookup succeeded.
        var guidChanged = binding?.WindowsDesktopGuid is { } g && g != match.Id;
        // True when the saved binding name differs from the matched
        // desktop's name, for example after a match by GUID or by workspace name.
        var nameDiverged = !string.IsNullOrWhiteSpace(binding?.WindowsDesktopName)
            && !string.Equals(binding!.WindowsDesktopName, match.Name, StringComparison.OrdinalIgnoreCase);

        // Any drift, or a workspace with no windows in the snapshot, downgrades to Partial; the
        // no-windows text takes priority over the GUID text, which takes priority over the name
        // text.
        if (guidChanged || nameDiverged || windowCount == 0)
        {
            // Example: the GUID matches, the binding name is "Dev" while the desktop is now
            // "Work", and there are 3 windows, so the name-divergence text is used.
            var detail = windowCount == 0
                ? "Nenhuma janela deste workspace no último snapshot."
                : guidChanged
                    ? "GUID da área mudou; o nome ainda casa."
                    : "Nome da área divergiu do binding salvo.";

            return (WorkspaceHealth.Partial, "Parcial", detail, match.Name);
        }

        // Healthy requires a live desktop match, no GUID or name drift, and at least one window in
        // the snapshot.
        return (WorkspaceHealth.Healthy, "Saudável", null, match.Name);
    }

    private static string? NormalizeAccent(string? accent)
    {
        if (string.IsNullOrWhiteSpace(accent))
        {
            return null;
        }

        // Adds a missing '#' only to 6- or 8-character values, so "ff8800" becomes "#ff8800".
        var trimmed = accent.Trim();
        if (!trimmed.StartsWith('#') && (trimmed.Length == 6 || trimmed.Length == 8))
        {
            trimmed = "#" + trimmed;
        }

        // Only the length is checked: 7 or 9 characters pass, while "#fff" or "ff88" become null
        // and clear the stored colour.
        return trimmed.Length is 7 or 9 ? trimmed : null;
    }
}
