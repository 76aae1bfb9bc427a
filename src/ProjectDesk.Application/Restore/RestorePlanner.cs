/*
 * Builds a dry-run restore plan from a saved session snapshot by deciding, for each saved window,
 * whether to ignore it, reuse a live window, wait for one, launch something, or ask the user, and
 * by recording its target desktop, target monitor and any alerts. BuildAsync first previews
 * desktop reconciliation and gives each project space that would get a new desktop a fresh pending
 * GUID. It then captures monitors and live windows once and plans the saved windows one at a time
 * in priority order. A shared set of claimed HWNDs runs through PlanWindowAsync, so a live window
 * taken by an earlier saved window cannot be matched again by a later one. The counters are worked
 * out last, from the items' action kinds, alerts and Enabled flags.
 */
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Application.Services;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Matching;
using ProjectDesk.Domain.Restore;
using ProjectDesk.Infrastructure.Display;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;

namespace ProjectDesk.Application.Restore;

/// <summary>
/// Dry-run planner: converts a snapshot into a list of read-only
/// <see cref="RestorePlanItem"/>s. No window is moved here; the executor
/// consumes the same structures. Every decision that cannot be made
/// safely lands as an alert instead of a guess.
/// </summary>
public sealed class RestorePlanner
{
    private readonly IWindowService _windows;
    private readonly IVirtualDesktopService _desktops;
    private readonly IDesktopReconciler _reconciler;
    private readonly WindowMatcher _matcher;
    private readonly MonitorMapper _monitorMapper;
    private readonly IReadOnlyList<IApplicationAdapter> _adapters;

    public RestorePlanner(
        IWindowService windows,
        IVirtualDesktopService desktops,
        IDesktopReconciler reconciler,
        WindowMatcher matcher,
        MonitorMapper monitorMapper,
        IEnumerable<IApplicationAdapter> adapters)
    {
        _windows = windows;
        _desktops = desktops;
        _reconciler = reconciler;
        _matcher = matcher;
        _monitorMapper = monitorMapper;
        // Adapters are sorted by ascending Priority once here, so the later FirstOrDefault lookup
        // by AdapterId picks the lowest Priority value when several adapters share an id.
        _adapters = adapters.OrderBy(a => a.Priority).ToArray();
    }

    /// <summary>
    /// Throws on a null snapshot and always returns exactly one item per saved window. Cancellation
    /// is checked before each window and inside the awaited calls.
    /// </summary>
    public async Task<RestorePlan> BuildAsync(
        SessionSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Cleared before any matching, so this build starts without desktop data the matcher
        // cached during an earlier call.
        _matcher.ClearDesktopCache();
        // Only windows that are not global and carry a non-empty desktop GUID contribute a project
        // space. The hash set collapses duplicates before the ids go to the reconciler preview.
        var projectSpaceIds = snapshot.WindowSnapshots
            .Where(w => !w.IsGlobal && !IsUnassignedDesktop(w))
            .Select(w => w.ProjectSpaceId)
            .ToHashSet();

        var desktopPreview = await _reconciler.PreviewAsync(cancellationToken, projectSpaceIds)
            .ConfigureAwait(true);
        // Candidates may already live in their saved desktop, so its current
        // Name can be stale. Keep a live index by stable GUID for alerts.
        var liveDesktops = (await _desktops.GetDesktopsAsync(cancellationToken)
            .ConfigureAwait(true)).ToDictionary(d => d.Id);

        // Preview resolution plus one pending id per missing project space.
        // No COM object survives this method: only GUIDs and strings do.
        var projectToDesktop = new Dictionary<Guid, Guid>(
            desktopPreview.ExistingProjectToDesktop);
        // Pending GUIDs are new, so they are never keys in liveDesktops, and PlanWindowAsync uses
        // that to add a per-window CreateDesktop action. For example, if space P would be created
        // and gets G, a window of P whose saved GUID is neither live nor mapped resolves to G. G
        // is not live, so that window is told its desktop will be created. A pending id overwrites
        // any existing entry for the same space.
        foreach (var space in desktopPreview.Spaces.Where(s => s.WouldCreate))
        {
            var pendingId = Guid.NewGuid();
            projectToDesktop[space.ProjectSpaceId] = pendingId;
        }

        // Monitors and live windows are captured once and shared by every window, so all items are
        // planned against the same view of the screen.
        var currentMonitors = _monitorMapper.CaptureMonitors(Guid.Empty);
        var liveWindows = _windows.EnumerateManageableWindows();
        // HWNDs already assigned to a saved window. The set starts empty for each build and only
        // grows.
        var claimed = new HashSet<nint>();

        var items = new List<RestorePlanItem>();
        var globalAlerts = new List<RestorePlanAlert>();
        var desktopActions = new List<RestorePlanAction>();

        // Plan-level CreateDesktop actions, one per space that would be created. They are kept
        // apart from the items, and Count tallies them into the CreateDesktop counter.
        foreach (var space in desktopPreview.Spaces.Where(s => s.WouldCreate))
            desktopActions.Add(new RestorePlanAction(
                PlannedActionKind.CreateDesktop,
                $"Criar área virtual '{space.Name}'."));

        // A desktop that still does not exist and is not going to be created
        // (readonly reconcile, or it was renamed) is surfaced once, not per
        // window.
        foreach (var space in desktopPreview.Spaces.Where(
                     s => s.MissingDesktop && !s.WouldCreate))
        {
            // A missing desktop with a blank name gets no global alert. Its windows still get
            // their own MissingDesktop alert if they resolve to no target.
            if (!string.IsNullOrWhiteSpace(space.Name))
                globalAlerts.Add(new RestorePlanAlert(
                    PlanAlertKind.MissingDesktop,
                    $"Área de trabalho '{space.Name}' não encontrada (não será recriada automaticamente)."));
        }

        // Order matters because claiming is first-come: lower RestorePriority goes first, and ties
        // are broken by ZOrderIndex, so the earlier window gets the contested live HWND.
        foreach (var saved in snapshot.WindowSnapshots
                     .OrderBy(w => w.RestorePriority)
                     .ThenBy(w => w.ZOrderIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            items.Add(await PlanWindowAsync(
                saved, snapshot, projectToDesktop, liveDesktops, currentMonitors,
                    liveWindows, claimed, cancellationToken).ConfigureAwait(true));
        }

        // ProjectToDesktop holds pending GUIDs, not real desktop ids, for the spaces that are
        // still to be created.
        return new RestorePlan
        {
            SnapshotId = snapshot.Id,
            CreatedAt = DateTimeOffset.UtcNow,
            Items = items,
            GlobalAlerts = globalAlerts,
            DesktopActions = desktopActions,
            Counters = Count(items, desktopActions),
            ProjectToDesktop = projectToDesktop,
        };
    }

    /// <summary>
    /// Checks cases in a fixed order and returns at the first that applies: helper or overlay
    /// noise, this app's own main window, an ambiguous match, a reusable match, no adapter, a
    /// failing launch plan, a session-restoring app, a manual launch, a missing executable, and
    /// finally a launch or open.
    /// </summary>
    private async Task<RestorePlanItem> PlanWindowAsync(
        WindowSnapshot saved,
        SessionSnapshot session,
        IReadOnlyDictionary<Guid, Guid> projectToDesktop,
        IReadOnlyDictionary<Guid, VirtualDesktopInfo> liveDesktops,
        IReadOnlyList<MonitorSnapshot> currentMonitors,
        IReadOnlyList<AdapterWindowInfo> liveWindows,
        ISet<nint> claimed,
        CancellationToken cancellationToken)
    {
        var actions = new List<RestorePlanAction>();
        var alerts = new List<RestorePlanAlert>();
        // Starts as the saved adapter id and is replaced once matching reports an adapter.
        var adapterId = saved.AdapterId;

        var targetDesktop = ResolveTargetDesktop(saved, projectToDesktop, liveDesktops);
        // A name is only available for a desktop that is live now. A pending GUID gives a null
        // name.
        var targetDesktopName = targetDesktop is { } id
            && liveDesktops.TryGetValue(id, out var liveDesktop) ? liveDesktop.Name : null;
        var globalWindow = saved.IsGlobal || IsUnassignedDesktop(saved);

        // Windows with no target only get an alert when they are not global. A target that is not
        // live (a pending id, or a saved GUID found only among the mapped values) gets a
        // per-window CreateDesktop action.
        if (targetDesktop is null && !globalWindow)
            alerts.Add(new RestorePlanAlert(PlanAlertKind.MissingDesktop,
                "Área virtual de destino ausente ou ainda não criada."));
        else if (targetDesktop is { } desiredDesktop && !liveDesktops.ContainsKey(desiredDesktop))
            actions.Add(new RestorePlanAction(PlannedActionKind.CreateDesktop,
                "Área virtual será criada na execução."));

        // Resolved before the ignore checks, so even ignored items carry a monitor key and any
        // MissingMonitor alert.
        var monitorKey = ResolveMonitorKey(saved, session, currentMonitors, alerts, _monitorMapper);

        // Safety: never plan restoring WorkspaceRestore's own windows.
        if (ProjectDeskWindow.IsLayoutNoise(
                saved.ProcessName, saved.ExecutablePath, saved.WindowTitle, saved.WindowClass)
            || ProjectDeskWindow.IsSelfOverlay(saved.WindowTitle))
        {
            // Ignored items stay Enabled. Count puts them in Ignored through this Ignore action.
            actions.Add(new RestorePlanAction(PlannedActionKind.Ignore, "Janela auxiliar/overlay ignorada."));
            return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, null, 0,
                MatchClassification.None, actions, alerts, "Ignorada.");
        }

        if (ProjectDeskWindow.IsSelfMainWindow(saved.ProcessName, saved.ExecutablePath, saved.WindowTitle))
        {
            // Takes the first unclaimed live window that belongs to the current process and passes
            // the same main-window test as the saved one.
            var live = liveWindows.FirstOrDefault(w => !claimed.Contains(w.Hwnd)
                && w.ProcessId == Environment.ProcessId
                && ProjectDeskWindow.IsSelfMainWindow(w.ProcessName, w.ExecutablePath, w.Title));
            if (live is null)
            {
                // With no live window yet, the item keeps no HWND and a score of 0 and asks for a
                // wait plus a user action.
                actions.Add(new RestorePlanAction(PlannedActionKind.WaitForWindow));
                actions.Add(new RestorePlanAction(PlannedActionKind.RequireUserAction, "Janela do WorkspaceRestore ainda não disponível."));
                return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, null, 0,
                    MatchClassification.None, actions, alerts, "Aguardar janela própria.");
            }

            // Claimed here so no later saved window can match this HWND. Inserting at index 0 puts
            // ReuseExisting ahead of the placement actions, the same order the auto-move branch
            // produces.
            claimed.Add(live.Hwnd);
            AddPlacementActions(actions, saved, targetDesktop);
            actions.Insert(0, new RestorePlanAction(PlannedActionKind.ReuseExisting, $"HWND 0x{live.Hwnd:X}"));
            return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, live.Hwnd, 1,
                MatchClassification.Secure, actions, alerts, "Reutilizar janela do WorkspaceRestore.");
        }

        // The matcher receives the claimed set and the resolved target desktop, so already
        // assigned HWNDs are left out of consideration.
        var match = await _matcher.MatchAsync(saved, liveWindows, cancellationToken, claimed, targetDesktop)
            .ConfigureAwait(true);
        // The matched adapter's id wins, and the saved id is kept when no adapter matched.
        adapterId = match.Adapter?.AdapterId ?? saved.AdapterId;

        // The candidate is not claimed and the item is disabled. Count therefore places it in both
        // Ambiguous and Ignored, but not in RequireUser, which only counts enabled items.
        if (match.Candidate is not null && !match.UniquelyIdentified)
        {
            alerts.Add(new RestorePlanAlert(PlanAlertKind.AmbiguousMatch,
                "Há mais de uma janela compatível; ignorada por segurança."));
            actions.Add(new RestorePlanAction(PlannedActionKind.RequireUserAction, "Match ambíguo."));
            return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, match.Candidate.Hwnd,
                match.Score, MatchClassification.Ambiguous, actions, alerts,
                "Match ambíguo — desmarcada por segurança.", enabled: false);
        }

        if (match.CanAutoMove && match.Candidate is not null)
        {
            claimed.Add(match.Candidate.Hwnd);
            actions.Add(new RestorePlanAction(PlannedActionKind.ReuseExisting, $"HWND 0x{match.Candidate.Hwnd:X}"));
            AddPlacementActions(actions, saved, targetDesktop);
            // A weak match has a score from AmbiguousThreshold up to, but not including,
            // ProbableThreshold. It is still claimed and still gets placement actions, but the
            // item starts disabled.
            var weak = match.Score is >= MatchScore.AmbiguousThreshold and < MatchScore.ProbableThreshold;
            if (weak)
                alerts.Add(new RestorePlanAlert(PlanAlertKind.WeakMatch,
                    "Correspondência pouco confiável."));
            return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, match.Candidate.Hwnd,
                match.Score, match.Classification, actions, alerts,
                weak ? "Reutilizar (pouca confiança) — desmarcada por segurança." : "Reutilizar janela existente.",
                enabled: !weak);
        }

        // Falls back to the registered adapter whose id matches the saved one, taken in Priority
        // order.
        var adapter = match.Adapter
            ?? _adapters.FirstOrDefault(a => a.AdapterId == saved.AdapterId);

        if (adapter is null)
        {
            alerts.Add(new RestorePlanAlert(PlanAlertKind.AdapterUnavailable, "Adaptador não disponível."));
            actions.Add(new RestorePlanAction(PlannedActionKind.RequireUserAction));
            return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, null, match.Score,
                match.Classification, actions, alerts, "Adaptador ausente.");
        }

        LaunchPlan launch;
        try
        {
            // Any exception from the adapter becomes a LaunchFailed alert for this one window, so
            // it never aborts the whole plan; cancellation still cancels the build.
            launch = await adapter.CreateLaunchPlanAsync(saved, null, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception message becomes the text of both the alert and the action.
            alerts.Add(new RestorePlanAlert(PlanAlertKind.LaunchFailed, ex.Message));
            actions.Add(new RestorePlanAction(PlannedActionKind.RequireUserAction, ex.Message));
            return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, null, match.Score,
                match.Classification, actions, alerts, "Falha ao montar plano de lançamento.");
        }

        // Session-bound apps (Claude, browsers, Sheets...) restore their own
        // windows. Re-launching the executable opens a brand-new instance
        // with no memory of that chat while the app-restored window appears
        // in its place. Wait for the app's own window and only fall back to
        // a fresh launch if it never appears.
        if (launch.PreferExistingWindows)
        {
            // No launch action is planned here, even when the launch plan names an executable.
            actions.Add(new RestorePlanAction(PlannedActionKind.WaitForWindow,
                "Aguardar o aplicativo restaurar a própria sessão."));
            actions.Add(new RestorePlanAction(PlannedActionKind.RequireUserAction,
                "Janela ainda não apareceu; nenhuma nova instância será iniciada."));
            return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, null, match.Score,
                match.Classification, actions, alerts, "Aguardar janela do aplicativo.");
        }

        // This covers a plan flagged for manual launch or one with a blank executable.
        if (launch.RequiresUserLaunch || string.IsNullOrWhiteSpace(launch.Executable))
        {
            // Distinguish "this app cannot be relaunched at all" (e.g. the
            // rename-copy EXE) from an ordinary program that simply never
            // exposed a command line.
            if (!string.IsNullOrWhiteSpace(saved.ExecutablePath)
                && !File.Exists(saved.ExecutablePath))
                alerts.Add(new RestorePlanAlert(PlanAlertKind.MissingExecutable,
                    $"Executável inexistente: {saved.ExecutablePath}"));
            else
                alerts.Add(new RestorePlanAlert(PlanAlertKind.AdapterUnavailable,
                    "Comando de lançamento não configurado ou requer ação do usuário."));
            actions.Add(new RestorePlanAction(PlannedActionKind.RequireUserAction));
            return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, null, match.Score,
                match.Classification, actions, alerts, "Requer lançamento manual.");
        }

        // The executable must exist, except for shell-launched things like
        // "shell:AppsFolder\..." ids and paths handled by explorer.
        if (!File.Exists(launch.Executable)
            && !launch.Executable.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(launch.Executable, "explorer.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Reached only for an executable that File.Exists cannot find and that is neither a
            // shell: id nor explorer.exe.
            alerts.Add(new RestorePlanAlert(PlanAlertKind.MissingExecutable,
                $"Executável inexistente: {launch.Executable}"));
            actions.Add(new RestorePlanAction(PlannedActionKind.RequireUserAction));
            return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, null, match.Score,
                match.Classification, actions, alerts, "Executável ausente.");
        }

        // Any slash, backslash or "://" in the arguments makes this OpenPathOrUrl. For example,
        // "code.exe C:\repo" is classified as OpenPathOrUrl and not Launch, which changes the
        // Launched count only in label.
        var openPath = LooksLikeOpenPathOrUrl(launch);
        // A null Arguments interpolates as empty and the trailing space is trimmed, so an
        // executable "app.exe" with no arguments yields the text "app.exe".
        actions.Add(new RestorePlanAction(
            openPath ? PlannedActionKind.OpenPathOrUrl : PlannedActionKind.Launch,
            $"{launch.Executable} {launch.Arguments}".Trim()));
        // The wait comes between the launch and the placement, so the placement applies to the
        // window that appears.
        actions.Add(new RestorePlanAction(PlannedActionKind.WaitForWindow));
        AddPlacementActions(actions, saved, targetDesktop);

        return Item(saved, adapterId, targetDesktop, targetDesktopName, monitorKey, null, match.Score,
            match.Classification, actions, alerts,
            openPath ? "Abrir caminho/URL." : "Iniciar aplicativo.");
    }

    /// <summary>
    /// Appends actions in the order Move, Resize, SetWindowState. Move carries the desktop GUID in
    /// hyphenated "D" format. IsMaximized takes precedence over IsMinimized when both are set.
    /// </summary>
    private static void AddPlacementActions(
        List<RestorePlanAction> actions,
        WindowSnapshot saved,
        Guid? targetDesktop)
    {
        // A global window never gets Move, even with a target. It still gets monitor and
        // state actions.
        if (targetDesktop is not null && !saved.IsGlobal)
            actions.Add(new RestorePlanAction(PlannedActionKind.Move,
                targetDesktop.Value.ToString("D")));
        actions.Add(new RestorePlanAction(PlannedActionKind.Resize));
        actions.Add(new RestorePlanAction(PlannedActionKind.SetWindowState,
            saved.IsMaximized ? "Maximized" : saved.IsMinimized ? "Minimized" : "Normal"));
    }

    /// <summary>
    /// Returns the key of the matched current monitor. When nothing matches, it falls back to the
    /// saved key and adds a MissingMonitor alert to the caller's list.
    /// </summary>
    private static string? ResolveMonitorKey(
        WindowSnapshot saved,
        SessionSnapshot session,
        IReadOnlyList<MonitorSnapshot> currentMonitors,
        List<RestorePlanAlert> alerts,
        MonitorMapper monitorMapper)
    {
        // A blank saved key produces a null target monitor and no MissingMonitor alert.
        if (string.IsNullOrWhiteSpace(saved.MonitorKey))
            return null;

        // Use the session's saved topology when we have it; otherwise match
        // the key directly against what is plugged in now.
        var savedMonitor = session.MonitorSnapshots.FirstOrDefault(m => m.MonitorKey == saved.MonitorKey);
        var target = savedMonitor is null
            ? monitorMapper.MatchByKey(saved.MonitorKey, currentMonitors)
            : monitorMapper.Match(savedMonitor, currentMonitors);

        if (target is null)
        {
            alerts.Add(new RestorePlanAlert(PlanAlertKind.MissingMonitor,
                $"Monitor '{saved.MonitorKey}' ausente; será usado fallback."));
            // The saved key is returned instead of null, so the item still names the monitor it
            // was saved on.
            return saved.MonitorKey;
        }

        return target.MonitorKey;
    }

    /// <summary>
    /// Resolution order: unassigned or global gives null; otherwise the saved GUID is used when it
    /// is live or is one of the mapped values; otherwise the project space's mapping is used;
    /// otherwise null. For example, a saved GUID D that is neither live nor mapped, with space P
    /// mapped to G, resolves to G.
    /// </summary>
    private static Guid? ResolveTargetDesktop(
        WindowSnapshot saved,
        IReadOnlyDictionary<Guid, Guid> projectToDesktop,
        IReadOnlyDictionary<Guid, VirtualDesktopInfo> liveDesktops)
    {
        if (IsUnassignedDesktop(saved) || saved.IsGlobal)
            return null;

        if (saved.WindowsDesktopGuid is { } desktop && desktop != Guid.Empty
            && (liveDesktops.ContainsKey(desktop)
                || projectToDesktop.Values.Contains(desktop)))
            return desktop;

        if (projectToDesktop.TryGetValue(saved.ProjectSpaceId, out var mapped))
            return mapped;

        return null;
    }

    /// <summary>
    /// A null GUID and Guid.Empty both count as unassigned. Such windows are treated as global and
    /// never get a target desktop.
    /// </summary>
    private static bool IsUnassignedDesktop(WindowSnapshot saved)
        => saved.WindowsDesktopGuid is null || saved.WindowsDesktopGuid == Guid.Empty;

    private static bool LooksLikeOpenPathOrUrl(LaunchPlan plan)
    {
        if (string.Equals(plan.Executable, "explorer.exe", StringComparison.OrdinalIgnoreCase))
            return true;
        if (plan.Executable?.StartsWith("shell:", StringComparison.OrdinalIgnoreCase) ?? false)
            return true;
        var args = plan.Arguments ?? string.Empty;
        return args.Contains("://", StringComparison.Ordinal)
            || args.Contains('\\')
            || args.Contains('/');
    }

    /// <summary>
    /// Builds the item from the lists the caller passes in. Only the ambiguous and weak-match
    /// branches pass enabled as false.
    /// </summary>
    private static RestorePlanItem Item(
        WindowSnapshot saved,
        string? adapterId,
        Guid? targetDesktop,
        string? targetDesktopName,
        string? monitorKey,
        long? hwnd,
        double score,
        MatchClassification classification,
        List<RestorePlanAction> actions,
        List<RestorePlanAlert> alerts,
        string summary,
        bool enabled = true)
        => new()
        {
            WindowSnapshotId = saved.Id,
            Saved = saved,
            AdapterId = adapterId,
            TargetDesktopId = targetDesktop,
            TargetDesktopName = targetDesktopName,
            TargetMonitorKey = monitorKey,
            ExistingHwnd = hwnd,
            MatchScore = score,
            MatchClassification = classification,
            Actions = actions,
            Alerts = alerts,
            Enabled = enabled,
            Summary = summary,
        };

    /// <summary>
    /// Most counters include only enabled items. Ambiguous and Errors ignore Enabled, and Ignored
    /// counts any disabled item, so one ambiguous item adds 1 to Ambiguous and 1 to Ignored. A
    /// still-missing self window is enabled, so it adds 1 to both WaitForWindow and RequireUser.
    /// </summary>
    private static RestorePlanCounters Count(
        IReadOnlyList<RestorePlanItem> items,
        IReadOnlyList<RestorePlanAction> desktopActions)
        => new()
        {
            Reused = items.Count(i => i.Enabled && Has(i, PlannedActionKind.ReuseExisting)),
            Launched = items.Count(i => i.Enabled
                && (Has(i, PlannedActionKind.Launch) || Has(i, PlannedActionKind.OpenPathOrUrl))),
            Moved = items.Count(i => i.Enabled && Has(i, PlannedActionKind.Move)),
            Ambiguous = items.Count(i => i.MatchClassification == MatchClassification.Ambiguous),
            Ignored = items.Count(i => Has(i, PlannedActionKind.Ignore) || !i.Enabled),
            RequireUser = items.Count(i => i.Enabled && Has(i, PlannedActionKind.RequireUserAction)),
            Errors = items.Count(i => i.Alerts.Any(a =>
                a.Kind is PlanAlertKind.MissingExecutable or PlanAlertKind.LaunchFailed)),
            CreateDesktop = desktopActions.Count(a => a.Kind == PlannedActionKind.CreateDesktop),
            WaitForWindow = items.Count(i => i.Enabled && Has(i, PlannedActionKind.WaitForWindow)),
        };

    /// <summary>
    /// True when the item has at least one action of kind k, wherever it sits in the list.
    /// </summary>
    internal static bool Has(RestorePlanItem i, PlannedActionKind k)
        => i.Actions.Any(a => a.Kind == k);
}
