/*
 * Keeps the main window's dashboard, pending and restore views up to date, and turns restore
 * results into grouped lines with Portuguese labels. Refreshes come from four sources: a 3-second
 * DispatcherTimer, the layout enforcer's Changed event, tab switches and global hotkeys. Hotkey
 * and layout callbacks are posted to the dispatcher before they touch any controls. Each window in
 * a restore result is given a UI category, gathered into a bucket for that category, and shown
 * under a title and description for the category. Closing the window only hides it, so the same
 * instance can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ProjectDesk.Application.Composition;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Results;
using ProjectDesk.App.Hotkeys;
using WpfApp=System.Windows.Application;

namespace ProjectDesk.App;
public partial class MainWindow:Window
{
    readonly AppServices _services;
    readonly ProjectDesk.App.Overlay.DesktopOverlayController _overlay;
    readonly DispatcherTimer _dashboardTimer;
    /// <summary>
    /// Null until AttachGlobalHotkeys is called; holding the instance lets a later attach detach
    /// the previous handler.
    /// </summary>
    GlobalHotkeyService? _globalHotkeys;
    bool _overlayUiLoading;
    /// <summary>
    /// Set for the whole of one timer tick so that ticks arriving while a refresh is still awaiting
    /// return at once instead of overlapping.
    /// </summary>
    bool _dashboardRefreshBusy;
    System.Threading.CancellationTokenSource? _restoreCts;

    public MainWindow(AppServices services,ProjectDesk.App.Overlay.DesktopOverlayController overlay)
    {
        _services=services;
        _overlay=overlay;
        InitializeComponent();
        // Unsubscribed again in the Closed handler below.
        _services.LayoutEnforcer.Changed+=OnLayoutChanged;
        _dashboardTimer=new DispatcherTimer { Interval=TimeSpan.FromSeconds(3) };
        _dashboardTimer.Tick+=DashboardTimer_Tick;
        // The first refresh skips the full reconcile. The timer is started outside the try, so it
        // runs even when that first refresh throws.
        Loaded+=async (_,_)=>
        {
            try
            {
                await RefreshAsync(fullReconcile:false);
            }
            catch(Exception ex)
            {
                StatusLine.Text="Falha ao atualizar: "+ex.Message;
            }
            _dashboardTimer.Start();
        };
        // Pauses periodic refresh while the window is hidden and resumes it when the window is
        // shown again.
        IsVisibleChanged+=(_,_)=>
        {
            if(IsVisible)
            {
                _dashboardTimer.Start();
            }
            else
            {
                _dashboardTimer.Stop();
            }
        };
        // Cancelling the close and hiding instead keeps the window, its timer and its
        // subscriptions alive for a later Show.
        Closing+=(_,e)=>
        {
            e.Cancel=true;
            Hide();
        };
        Closed+=(_,_)=>
        {
            _dashboardTimer.Stop();
            _services.LayoutEnforcer.Changed-=OnLayoutChanged;
        };
    }

    public void SelectRestoreTab()
    {
        Tabs.SelectedItem=TabRestore;
    }

    public void SelectSettingsTab()
    {
        Tabs.SelectedItem=TabSettings;
    }

    public void SelectPendingTab()
    {
        Tabs.SelectedItem=TabPending;
    }

    /// <summary>
    /// Detaches the previous service's handler first, so re-attaching never delivers the same
    /// hotkey twice.
    /// </summary>
    public void AttachGlobalHotkeys(GlobalHotkeyService hotkeys)
    {
        if(_globalHotkeys!=null)
        {
            _globalHotkeys.HotkeyPressed-=OnGlobalHotkeyPressed;
        }
        _globalHotkeys=hotkeys;
        _globalHotkeys.HotkeyPressed+=OnGlobalHotkeyPressed;
    }

    /// <summary>
    /// Hides only when the window is both visible and focused; a window that is visible but behind
    /// others is restored from minimized and brought forward instead.
    /// </summary>
    public void ToggleMainWindowVisibility()
    {
        if(IsVisible && IsActive)
        {
            Hide();
            return;
        }

        Show();
        if(WindowState==WindowState.Minimized)
        {
            WindowState=WindowState.Normal;
        }
        Activate();
    }

    public Task CaptureFromHotkeyAsync()
    {
        return CaptureCoreAsync();
    }

    void OnGlobalHotkeyPressed(GlobalHotkeyAction action)
    {
        // The hotkey event can arrive off the UI thread, so the work is posted to the dispatcher.
        // The returned task is discarded, which is why errors are caught here and shown in the
        // status line.
        _=Dispatcher.InvokeAsync(async()=>
        {
            try
            {
                switch(action)
                {
                    case GlobalHotkeyAction.Capture:
                        await CaptureCoreAsync().ConfigureAwait(true);
                        break;
                    case GlobalHotkeyAction.Preview:
                        // Preview and Restore both run with preview:true; Restore differs only in
                        // showing and activating the window first.
                        await RunRestoreWithPreviewAsync(preview:true).ConfigureAwait(true);
                        break;
                    case GlobalHotkeyAction.Restore:
                        Show();
                        Activate();
                        await RunRestoreWithPreviewAsync(preview:true).ConfigureAwait(true);
                        break;
                    case GlobalHotkeyAction.ToggleMain:
                        ToggleMainWindowVisibility();
                        break;
                }
            }
            catch(Exception ex)
            {
                StatusLine.Text=ex.Message;
            }
        });
    }

    async void Tabs_SelectionChanged(object sender,SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from selectors nested inside the tabs, and it can fire
        // before load; comparing e.Source with Tabs ignores both cases.
        if(!IsLoaded || e.Source!=Tabs) return;
        try
        {
            // Only the Diagnostic and Programs tabs ask for a full reconcile; the dashboard and
            // pending tabs use their lighter refreshes.
            if(Tabs.SelectedItem==TabDiagnostic || Tabs.SelectedItem==TabPrograms) await RefreshAsync(fullReconcile:true);
            else if(Tabs.SelectedItem==TabDashboard) await RefreshDashboardCardsAsync();
            else if(Tabs.SelectedItem==TabPending) await RefreshPendingInternalAsync();
        }
        catch(Exception ex)
        {
            StatusLine.Text="Falha ao atualizar: "+ex.Message;
        }
    }

    public void ShowRestoreResult(RestoreResult result)
    {
        var groups=BuildRestoreGroups(result.Windows);
        RestoreGroups.ItemsSource=groups;
        // The result's message is appended after a dash only when it is not blank.
        RestoreSummary.Text=
            $"Restauradas: {result.RestoredWindows} | Parciais: {result.PartialWindows} | Falhas: {result.FailedWindows} | Ignoradas: {result.SkippedWindows}"+
            (string.IsNullOrWhiteSpace(result.Message)?string.Empty:" — "+result.Message);
        // The empty hint appears when the result has no windows, because groups are only built
        // from windows that are present.
        RestoreEmptyHint.Visibility=groups.Count==0?Visibility.Visible:Visibility.Collapsed;
    }

    /// <summary>
    /// Groups appear in the declaration order of RestoreUiCategory, not in input order. Within a
    /// group, lines keep their input order, and categories with no windows are left out.
    /// </summary>
    static IReadOnlyList<RestoreStatusGroup> BuildRestoreGroups(IReadOnlyList<WindowRestoreResult> windows)
    {
        var buckets=new Dictionary<RestoreUiCategory,List<RestoreWindowLine>>();
        foreach(var w in windows)
        {
            var category=ClassifyRestoreResult(w);
            if(!buckets.TryGetValue(category,out var list))
            {
                list=new List<RestoreWindowLine>();
                buckets[category]=list;
            }

            list.Add(new RestoreWindowLine(
                Key:$"{w.ProjectName} — {w.ProgramName}",
                Status:FormatRestoreStatus(w,category),
                Adapter:FormatRestoreAdapter(w.AdapterId),
                Score:w.MatchScore?.ToString("0.00")??string.Empty,
                Message:FormatRestoreMessage(w,category)));
        }

        return Enum.GetValues<RestoreUiCategory>()
            .Where(buckets.ContainsKey)
            .Select(category =>
            {
                var (title,description)=RestoreCategoryMeta(category);
                return new RestoreStatusGroup(title,buckets[category],description,true);
            })
            .ToList();
    }

    /// <summary>
    /// Final states are checked first, so the self-managed, ambiguous and waiting tests only ever
    /// see states still in progress. For example, WaitingForWindow with a generic adapter and no
    /// message falls through to the in-progress branch and becomes Waiting. RestoringPlacement with
    /// no message becomes NeedsAction.
    /// </summary>
    static RestoreUiCategory ClassifyRestoreResult(WindowRestoreResult w)
    {
        if(w.Status==RestoreWindowState.Succeeded || w.Status==RestoreWindowState.MatchedExisting)
        {
            return RestoreUiCategory.Success;
        }

        if(w.Status==RestoreWindowState.Partial)
        {
            return RestoreUiCategory.Partial;
        }

        if(w.Status==RestoreWindowState.Failed)
        {
            return RestoreUiCategory.Failed;
        }

        if(w.Status==RestoreWindowState.Skipped || w.Status==RestoreWindowState.Cancelled)
        {
            return RestoreUiCategory.Skipped;
        }

        // The self-managed test comes before the ambiguous test, so an ambiguous message from a
        // self-launching adapter stays in SelfManaged; the formatters below check for ambiguity
        // again inside that category.
        if(IsSelfManagedResult(w))
        {
            return RestoreUiCategory.SelfManaged;
        }

        if(IsAmbiguousResult(w))
        {
            return RestoreUiCategory.Ambiguous;
        }

        if(IsWaitingResult(w))
        {
            return RestoreUiCategory.Waiting;
        }

        if(w.Status==RestoreWindowState.Pending
            || w.Status==RestoreWindowState.Launching
            || w.Status==RestoreWindowState.WaitingForWindow
            || w.Status==RestoreWindowState.MovingToDesktop
            || w.Status==RestoreWindowState.RestoringPlacement
            || w.Status==RestoreWindowState.RestoringInternalState
            || w.Status==RestoreWindowState.RequiresUserAction)
        {
            // A message saying the user must start the program takes precedence over the stage,
            // even for early states like Launching.
            if(IsManualLaunchRequired(w))
            {
                return RestoreUiCategory.NeedsAction;
            }

            if(w.Status==RestoreWindowState.Pending
                || w.Status==RestoreWindowState.Launching
                || w.Status==RestoreWindowState.WaitingForWindow)
            {
                return RestoreUiCategory.Waiting;
            }

            return RestoreUiCategory.NeedsAction;
        }

        // Any status not named above is also treated as needing action.
        return RestoreUiCategory.NeedsAction;
    }

    static bool IsAmbiguousResult(WindowRestoreResult w)
    {
        // Matching is a case-insensitive substring search on the Portuguese message text; a null
        // message yields false through the ==true comparison.
        return w.Message?.Contains("mais de uma janela compatível",StringComparison.OrdinalIgnoreCase)==true;
    }

    static bool IsWaitingResult(WindowRestoreResult w)
    {
        return w.Message?.Contains("ainda não apareceu",StringComparison.OrdinalIgnoreCase)==true
            || w.Message?.Contains("própria sessão",StringComparison.OrdinalIgnoreCase)==true
            || w.Message?.Contains("própria janela",StringComparison.OrdinalIgnoreCase)==true;
    }

    static bool IsManualLaunchRequired(WindowRestoreResult w)
    {
        return w.Message?.Contains("iniciado pelo usuário",StringComparison.OrdinalIgnoreCase)==true
            || w.Message?.Contains("precisa ser iniciado",StringComparison.OrdinalIgnoreCase)==true
            || w.Message?.Contains("RequiresUserLaunch",StringComparison.OrdinalIgnoreCase)==true;
    }

    static bool IsSelfManagedResult(WindowRestoreResult w)
    {
        // Chromium/Cursor still get WorkspaceRestore placement; never hide their cases on the dashboard.
        if(!ProjectDesk.Adapters.Abstractions.ProjectDeskWindow.IsSelfLaunchingAdapter(w.AdapterId))
        {
            return false;
        }

        // These are the same statuses that ClassifyRestoreResult has already returned for, so in
        // practice any result reaching this line counts as self-managed once its adapter passes
        // the check above.
        var managedOutcome=w.Status==RestoreWindowState.Succeeded
            || w.Status==RestoreWindowState.MatchedExisting
            || w.Status==RestoreWindowState.Failed
            || w.Status==RestoreWindowState.Skipped;

        return !managedOutcome;
    }

    /// <summary>
    /// Supplies each group's header text. The discard arm returns "Outros" with an empty
    /// description for any category without its own entry.
    /// </summary>
    static (string title,string description) RestoreCategoryMeta(RestoreUiCategory category)
    {
        return category switch
        {
            RestoreUiCategory.Success=>(
                "Sucesso",
                "Janelas encontradas e posicionadas (área virtual + tamanho/posição)."),
            RestoreUiCategory.SelfManaged=>(
                "Próprio programa abre",
                "Chrome e Cursor reabrem a própria sessão, então o WorkspaceRestore não os inicia. As janelas continuam sendo conferidas e enviadas para a área correta como as dos demais programas."),
            RestoreUiCategory.Waiting=>(
                "Aguardando o app",
                "A janela ainda não estava aberta. Nada a fazer agora: quando o app abrir, o WorkspaceRestore tenta posicionar (guia Pendências). Se quiser adiantar, abra o programa."),
            RestoreUiCategory.Ambiguous=>(
                "Conflito (várias janelas)",
                "Havia mais de uma janela parecida; nenhuma foi movida para não colocar a errada na área errada. Feche duplicatas ou posicione manualmente e capture de novo."),
            RestoreUiCategory.Partial=>(
                "Parcial",
                "Algo foi feito, mas a restauração não completou (ex.: app aberto sem achar a janela, ou erro ao mover/posicionar)."),
            RestoreUiCategory.NeedsAction=>(
                "Abra o app manualmente",
                "O WorkspaceRestore não consegue iniciar este programa sozinho. Abra-o você; depois ele entra em Pendências para ser posicionado."),
            RestoreUiCategory.Failed=>(
                "Falha",
                "Não foi possível restaurar estas janelas."),
            RestoreUiCategory.Skipped=>(
                "Ignoradas",
                "Ignoradas de propósito (ex.: a própria janela do WorkspaceRestore)."),
            _=>("Outros",string.Empty)
        };
    }

    /// <summary>
    /// Categories based on messages or adapters get their own labels. Success, Partial, Failed and
    /// Skipped fall back to the plain state label, so MatchedExisting in Success reads "Já estava
    /// aberta".
    /// </summary>
    static string FormatRestoreStatus(WindowRestoreResult w,RestoreUiCategory category)
    {
        if(category==RestoreUiCategory.SelfManaged)
        {
            if(IsAmbiguousResult(w))
            {
                return "Deixado com o programa";
            }

            if(w.Status==RestoreWindowState.Partial)
            {
                return "Parcial";
            }

            return "Aguardando o programa";
        }

        if(category==RestoreUiCategory.Waiting)
        {
            return "Aguardando o app";
        }

        if(category==RestoreUiCategory.Ambiguous)
        {
            return "Conflito";
        }

        if(category==RestoreUiCategory.NeedsAction)
        {
            return"Abra o app";
        }

        return FormatRestoreStatusDefault(w.Status);
    }

    /// <summary>
    /// Any enum value not listed is shown by its name.
    /// </summary>
    static string FormatRestoreStatusDefault(RestoreWindowState status)
    {
        return status switch
        {
            RestoreWindowState.Pending=>"Pendente",
            RestoreWindowState.Launching=>"Abrindo app",
            RestoreWindowState.WaitingForWindow=>"Aguardando janela",
            RestoreWindowState.MovingToDesktop=>"Movendo para área",
            RestoreWindowState.RestoringPlacement=>"Ajustando posição",
            RestoreWindowState.RestoringInternalState=>"Restaurando estado",
            RestoreWindowState.Succeeded=>"Restaurada",
            RestoreWindowState.MatchedExisting=>"Já estava aberta",
            RestoreWindowState.Partial=>"Parcial",
            RestoreWindowState.Failed=>"Falha",
            RestoreWindowState.Skipped=>"Ignorada",
            RestoreWindowState.RequiresUserAction=>"Requer ação",
            RestoreWindowState.Cancelled=>"Cancelada",
            _=>status.ToString()
        };
    }

    static string FormatRestoreMessage(WindowRestoreResult w,RestoreUiCategory category)
    {
        // Trimmed once here. The Waiting, SelfManaged and Ambiguous branches below never use it
        // and show fixed text instead.
        var message=w.Message?.Trim();
        if(category==RestoreUiCategory.Waiting)
        {
            return"Janela ainda não aberta — ficará em Pendências até aparecer.";
        }

        if(category==RestoreUiCategory.SelfManaged)
        {
            if(IsAmbiguousResult(w))
            {
                return"Várias janelas parecidas do Chrome/Cursor — nenhuma foi movida.";
            }

            return"Aguardando o próprio app reabrir a janela.";
        }

        if(category==RestoreUiCategory.Ambiguous)
        {
            return"Várias janelas compatíveis; nenhuma foi movida.";
        }

        if(category==RestoreUiCategory.NeedsAction)
        {
            // Only NeedsAction has its own fallback when there is no message; other categories
            // reach the status-specific texts below.
            return string.IsNullOrWhiteSpace(message)?"Abra o aplicativo manualmente.":Truncate(message,120);
        }

        if(!string.IsNullOrWhiteSpace(message))
        {
            // A non-blank message always wins over the status defaults, and it is cut with
            // Truncate at a limit of 120.
            return Truncate(message,120);
        }

        if(w.Status==RestoreWindowState.MatchedExisting)
        {
            return"Janela já aberta; área, posição, tamanho e estado conferidos conforme o layout desejado.";
        }

        if(w.Status==RestoreWindowState.Succeeded)
        {
            return"Janela localizada e restaurada conforme o layout desejado.";
        }

        if(w.Status==RestoreWindowState.Skipped)
        {
            return"Item ignorado de propósito.";
        }

        return"Sem detalhes adicionais.";
    }

    static string FormatRestoreAdapter(string adapterId)
    {
        // Compared in lower case, so "Chrome", "EDGE" and "chromium" all display as "Chrome". An
        // unknown id shows "?" when blank and is otherwise cut with Truncate at a limit of 16.
        return adapterId.ToLowerInvariant() switch
        {
            "chromium" or "chrome" or "edge"=>"Chrome",
            "cursor"=>"Cursor",
            "explorer" or "fileexplorer"=>"Explorer",
            "word"=>"Word",
            "generic"=>"Genérico",
            _=>string.IsNullOrWhiteSpace(adapterId)?"?":Truncate(adapterId,16)
        };
    }

    public void RefreshPending()
    {
        // Fire-and-forget: the caller does not wait for the pending list to finish reloading.
        _=RefreshPendingInternalAsync();
    }

    public Task RefreshFromAppAsync()
    {
        return RefreshAsync(fullReconcile:true);
    }

    /// <summary>
    /// The enforcer's event is marshalled to the dispatcher. The pending list is always reloaded,
    /// while the dashboard cards are reloaded only when the window is visible.
    /// </summary>
    void OnLayoutChanged()
    {
        _=Dispatcher.InvokeAsync(async()=>
        {
            try
            {
                await RefreshPendingInternalAsync();
                if(IsVisible)
                {
                    await RefreshDashboardCardsAsync();
                }
            }
            catch(Exception ex)
            {
                StatusLine.Text=ex.Message;
            }
        });
    }

    async void DashboardTimer_Tick(object? sender,EventArgs e)
    {
        // A tick does nothing while the window is hidden or while the previous tick's refresh is
        // still running.
        if(!IsVisible || _dashboardRefreshBusy)
        {
            return;
        }

        // No automatic refresh runs while the Settings tab is selected.
        if(Tabs.SelectedItem==TabSettings)
        {
            return;
        }

        try
        {
            // The flag is raised before the first await, so re-entrant ticks see it. The finally
            // block clears it even when a refresh throws.
            _dashboardRefreshBusy=true;
            await RefreshDashboardCardsAsync();
            if(Tabs.SelectedItem==TabPending)
            {
                // The pending list is refreshed on a tick only while its tab is selected; the
                // dashboard cards are refreshed on every qualifying tick.
                await RefreshPendingInternalAsync();
            }
        }
        catch
        {
        }
        finally
        {
            _dashboardRefreshBusy=false;
        }
    }

    async Task RefreshTopologyDashAsync()
    {
        try
        {
            // A failure to establish the current topology is ignored, and the status is read
            // anyway. ConfigureAwait(true) keeps the continuation on the UI thread so DashTopology
            // can be set afterwards.
            await _services.PlacementLearning.EnsureCurrentTopologyAsync(System.Threading.CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
        }

        var topo=_services.Topology.GetStatus();
        var state=topo.IsKnown?"conhecida":"inédita";
        // A missing friendly name means the topology has not been detected yet. Otherwise the text
        // lists the name, the monitor count, whether the layout is known or new, and any
        // diagnostic after a dash, for example "Topologia: Desk (2 monitores, conhecida)".
        DashTopology.Text=topo.FriendlyName==null
            ?"Topologia: ainda não detectada"
            :$"Topologia: {topo.FriendlyName} ({topo.MonitorCount} monitores, {state})"+(string.IsNullOrWhiteSpace(topo.Diagnostic)?"":" — "+topo.Diagnostic);
    }
}
