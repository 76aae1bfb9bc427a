/*
 * Turns a RestorePlan into editable preview rows, one per plan item in plan order, and keeps a
 * warning message and per-action counters in step with the user's choices. Toggling a row through
 * SetEnabled writes the flag to both the row and its plan item, so the Plan exposed here carries
 * the same selection the preview shows. After every change the warning and counters are rebuilt
 * from all rows. Callers that change rows directly must call RefreshDerivedState themselves.
 */
using ProjectDesk.Domain.Restore;

namespace ProjectDesk.Application.Restore;

public sealed class RestorePreviewSession
{
    private readonly List<RestorePreviewRow> _rows;

    public RestorePreviewSession(RestorePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        Plan = plan;
        // FromPlanItem starts rows that have an Ignore action as disabled, so the first refresh
        // already counts them as ignored.
        _rows = plan.Items.Select(RestorePreviewRow.FromPlanItem).ToList();
        RefreshDerivedState();
    }

    public RestorePlan Plan { get; }

    public IReadOnlyList<RestorePreviewRow> Rows => _rows;

    public string? ConsistencyWarning { get; private set; }

    public RestorePlanCounters Counters { get; private set; } = new();

    public bool SetEnabled(Guid windowSnapshotId, bool enabled)
    {
        // Only the first row with this snapshot id is changed. The method does not check
        // CanToggle, so callers decide whether a row may be switched.
        var row = _rows.FirstOrDefault(r => r.WindowSnapshotId == windowSnapshotId);
        if (row == null)
        {
            return false;
        }

        row.IsEnabled = enabled;
        // Copies the choice onto the shared plan item so that whatever later reads Plan sees the
        // same selection as the preview.
        row.PlanItem.Enabled = enabled;
        RefreshDerivedState();
        return true;
    }

    public void RefreshDerivedState()
    {
        ConsistencyWarning = BuildConsistencyWarning();
        Counters = CountEnabled(_rows);
    }

    private string? BuildConsistencyWarning()
    {
        // These are the project spaces that still have an enabled row needing a new virtual
        // desktop. An empty set means no desktop will be created.
        var createSpacesStillNeeded = _rows
            .Where(r => r.IsEnabled)
            .Where(r => r.PlanItem.Actions.Any(a => a.Kind == PlannedActionKind.CreateDesktop))
            .Select(r => r.PlanItem.Saved.ProjectSpaceId)
            .ToHashSet();

        // This warning needs at least one CreateDesktop row in the plan and none of them enabled.
        // For example, two such rows both unchecked give this message, and it takes precedence
        // over the "nothing selected" message below.
        if (_rows.Any(r => r.PlanItem.Actions.Any(a => a.Kind == PlannedActionKind.CreateDesktop))
            && createSpacesStillNeeded.Count == 0)
        {
            var anyCreateUnchecked = _rows.Any(r =>
                !r.IsEnabled && r.PlanItem.Actions.Any(a => a.Kind == PlannedActionKind.CreateDesktop));
            if (anyCreateUnchecked)
            {
                return "Todas as janelas que exigiriam criar uma área virtual foram desmarcadas — nenhuma área nova será criada na execução.";
            }
        }

        var enabled = _rows.Count(r => r.IsEnabled);
        // An empty plan gives no warning. Otherwise, unchecking every row leads here.
        if (enabled == 0 && _rows.Count > 0)
        {
            return "Nenhuma ação selecionada. Confirmar não moverá nem iniciará janelas.";
        }

        return null;
    }

    private static RestorePlanCounters CountEnabled(IReadOnlyList<RestorePreviewRow> rows)
    {
        // A row can count in several buckets at once. For example, an enabled row with Launch and
        // Move adds one to Launched and one to Moved. A row with both Launch and OpenPathOrUrl
        // still adds only one to Launched.
        return new RestorePlanCounters
        {
            Reused = rows.Count(r => HasEnabledAction(r, PlannedActionKind.ReuseExisting)),
            Launched = rows.Count(r => HasEnabledAction(r, PlannedActionKind.Launch) || HasEnabledAction(r, PlannedActionKind.OpenPathOrUrl)),
            Moved = rows.Count(r => HasEnabledAction(r, PlannedActionKind.Move)),
            Ambiguous = rows.Count(r => r.IsEnabled && r.PlanItem.MatchClassification == Domain.Matching.MatchClassification.Ambiguous),
            Ignored = rows.Count(r => !r.IsEnabled || r.PlanItem.Actions.Any(a => a.Kind == PlannedActionKind.Ignore)),
            RequireUser = rows.Count(r => HasEnabledAction(r, PlannedActionKind.RequireUserAction)),
            Errors = rows.Count(r =>
                r.IsEnabled && r.PlanItem.Alerts.Any(a =>
                    a.Kind is PlanAlertKind.MissingExecutable or PlanAlertKind.ElevatedOrInaccessible)),
            CreateDesktop = rows.Count(r => HasEnabledAction(r, PlannedActionKind.CreateDesktop)),
            WaitForWindow = rows.Count(r => HasEnabledAction(r, PlannedActionKind.WaitForWindow)),
        };
    }

    /// <summary>
    /// True only for enabled rows, so unchecked rows drop out of every action-based counter.
    /// </summary>
    internal static bool HasEnabledAction(RestorePreviewRow row, PlannedActionKind kind)
        => row.IsEnabled && row.PlanItem.Actions.Any(a => a.Kind == kind);
}

/// <summary>
/// Display state for one plan item. IsEnabled is the user's checkbox, and the label strings are
/// computed once when the row is built.
/// </summary>
public sealed class RestorePreviewRow
{
    public required RestorePlanItem PlanItem { get; init; }
    public bool IsEnabled { get; set; } = true;
    public bool CanToggle { get; init; } = true;

    public string Title { get; init; } = string.Empty;
    public string AdapterLabel { get; init; } = string.Empty;
    public string ActionLabel { get; init; } = string.Empty;
    public string AlertLabel { get; init; } = string.Empty;
    public string MatchLabel { get; init; } = string.Empty;
    public string DesktopLabel { get; init; } = string.Empty;

    public Guid WindowSnapshotId => PlanItem.WindowSnapshotId;

    public static RestorePreviewRow FromPlanItem(RestorePlanItem item)
    {
        // Items with an Ignore action cannot be toggled and always start disabled, whatever
        // item.Enabled says.
        var canToggle = !item.Actions.Any(a => a.Kind == PlannedActionKind.Ignore);
        return new RestorePreviewRow
        {
            PlanItem = item,
            IsEnabled = item.Enabled && canToggle,
            CanToggle = canToggle,
            Title = string.IsNullOrWhiteSpace(item.Saved.WindowTitle)
                ? item.Saved.LogicalWindowKey
                : item.Saved.WindowTitle!,
            AdapterLabel = FormatAdapter(item.AdapterId),
            ActionLabel = FormatActions(item.Actions),
            AlertLabel = item.Alerts.Count == 0
                ? string.Empty
                : string.Join(" · ", item.Alerts.Select(a => FormatAlert(a.Kind))),
            MatchLabel = $"{item.MatchClassification} ({item.MatchScore:0.00})",
            DesktopLabel = item.TargetDesktopName
                ?? (item.TargetDesktopId is { } id ? id.ToString("D")[..8] : "—"),
        };
    }

    /// <summary>
    /// Matching ignores case, and "chromium" and "edge" are both shown as "Chrome". Unknown ids are
    /// returned unchanged, with their original casing.
    /// </summary>
    private static string FormatAdapter(string id) => id.ToLowerInvariant() switch
    {
        "cursor" => "Cursor",
        "chrome" or "chromium" or "edge" => "Chrome",
        "explorer" or "fileexplorer" => "Explorer",
        "word" => "Word",
        "generic" => "Genérico",
        _ => id,
    };

    private static string FormatActions(IReadOnlyList<RestorePlanAction> actions)
    {
        if (actions.Count == 0)
        {
            return "—";
        }

        var labels = actions.Select(static a => a.Kind switch
        {
            PlannedActionKind.ReuseExisting => "Reutilizar",
            PlannedActionKind.Move => "Mover",
            PlannedActionKind.Resize => "Redimensionar",
            PlannedActionKind.SetWindowState => "Estado",
            PlannedActionKind.Launch => "Iniciar",
            PlannedActionKind.OpenPathOrUrl => "Abrir",
            PlannedActionKind.CreateDesktop => "Criar área",
            PlannedActionKind.WaitForWindow => "Aguardar",
            PlannedActionKind.RequireUserAction => "Ação do usuário",
            PlannedActionKind.Ignore => "Ignorar",
            _ => a.Kind.ToString(),
        });

        // Distinct keeps the first occurrence of each label. For example, Move, Resize, Move
        // becomes "Mover, Redimensionar".
        return string.Join(", ", labels.Distinct());
    }

    /// <summary>
    /// Kinds not listed here fall back to the enum member's name.
    /// </summary>
    private static string FormatAlert(PlanAlertKind kind) => kind switch
    {
        PlanAlertKind.AmbiguousMatch => "Match ambíguo",
        PlanAlertKind.MissingMonitor => "Monitor ausente",
        PlanAlertKind.MissingDesktop => "Desktop ausente",
        PlanAlertKind.MissingExecutable => "Executável inexistente",
        PlanAlertKind.NoLaunchRule => "Sem regra de lançamento",
        PlanAlertKind.PossibleDuplicate => "Possível duplicata",
        PlanAlertKind.ElevatedOrInaccessible => "Elevado/inacessível",
        _ => kind.ToString(),
    };
}
