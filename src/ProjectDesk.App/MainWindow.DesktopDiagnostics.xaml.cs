/*
 * Sorts the given windows into diagnostic groups by virtual desktop or project space name, then
 * regroups the same lines by program. OS desktops and enabled project spaces first seed ordered,
 * possibly empty buckets. Pass one sends pinned windows to Global and places each window whose
 * desktop id names a known desktop, while filling a PID cache and a process-name cache. Pass two
 * resolves the deferred windows from those caches or from current-desktop membership, so it has to
 * run after pass one. The method yields to the dispatcher at Background priority along the way and
 * finally binds two item sources and their summary texts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ProjectDesk.Application.Services;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Adapters.Abstractions;
using System.Windows.Threading;
using ProjectDesk.Win32;

namespace ProjectDesk.App;

#pragma warning disable CA1416

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs on the UI thread, since it assigns control properties at the end; every service failure
    /// is absorbed, so the view is always rebuilt.
    /// </summary>
    private async Task PopulateVirtualDesktopBindingsAsync(
        IReadOnlyList<AdapterWindowInfo> windows)
    {

        // Lets pending input and rendering run before the enumeration work starts.
        await Dispatcher.Yield(DispatcherPriority.Background);

        IReadOnlyList<ProjectDesk.Infrastructure.VirtualDesktop.Abstractions.VirtualDesktopInfo> desktops;
        try
        {
            desktops = await _services.VirtualDesktops
                .GetDesktopsAsync(CancellationToken.None);
        }
        catch
        {
            // With no desktops, no window can match a desktop id and the caches stay empty, so
            // every unpinned window ends up in Não classificadas.
            desktops = Array.Empty<ProjectDesk.Infrastructure.VirtualDesktop.Abstractions.VirtualDesktopInfo>();
        }

        // Both lookups come from the same list, so an id found in one is also found in the other;
        // ToDictionary throws on a repeated Id.
        var desktopIndexById = desktops.ToDictionary(d => d.Id, d => d.Order);
        var desktopNamesById = desktops.ToDictionary(d => d.Id, d => d.Name);
        // Names may repeat across desktops; the first desktop in each case-insensitive name group
        // supplies the id, so "Work" and "work" both map to the earlier desktop.
        var desktopIdByName = desktops
            .GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // Bucket per space name; buckets are ordered by their desktop or space order.
        var buckets = new Dictionary<string, List<DiagnosticWindowLine>>(StringComparer.OrdinalIgnoreCase);
        // Holds the sort key for each bucket; the first writer wins, because later code only sets
        // it when a bucket is created.
        var bucketOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        var globalLines = new List<DiagnosticWindowLine>();
        // Windows that pass one could not place, kept with their prebuilt line for pass two.
        var pendingWindows = new List<(AdapterWindowInfo Window, DiagnosticWindowLine Line)>();

        // Cache: PID → space name learned from the OS desktop placement.
        // Other windows of that process without a desktop id can inherit the
        // same space name.
        var pidToSpaceName = new Dictionary<uint, string>();
        // Collects every space seen for a process name; pass two only trusts it when the set holds
        // exactly one name.
        var processNameToSpaces = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var d in desktops)
        {
            // Desktops seed buckets before spaces, so a space that shares a desktop's name keeps
            // the desktop's Order.
            if (!string.IsNullOrWhiteSpace(d.Name) && !buckets.ContainsKey(d.Name))
            {
                buckets[d.Name] = new List<DiagnosticWindowLine>();
                bucketOrder[d.Name] = d.Order;
            }
        }

        try
        {
            // If listing spaces fails, the buckets come only from desktops; buckets without
            // windows still appear later as empty groups.
            var spaces = await _services.ProjectSpaces.ListAsync(CancellationToken.None);
            foreach (var s in spaces.Where(s => s.IsEnabled && !s.IsGlobalSpace))
            {
                if (!string.IsNullOrWhiteSpace(s.Name) && !buckets.ContainsKey(s.Name))
                {
                    buckets[s.Name] = new List<DiagnosticWindowLine>();
                    bucketOrder[s.Name] = s.SortOrder;
                }
            }
        }
        catch { }

        var pumpCounter = 0;
        string? currentDesktopSpaceName = null;
        int currentDesktopOrder = int.MaxValue;

        foreach (var w in windows)
        {
            // The counter starts at 0, so the first window and every fourth one after it yield,
            // e.g. windows 0, 4 and 8.
            if (pumpCounter++ % 4 == 0)
                await Dispatcher.Yield(DispatcherPriority.Background);

            // Picks the capable adapter with the lowest Priority value; "?" is shown when none can
            // handle the window.
            var adapter = _services.Adapters
                .Where(a => a.CanHandle(w))
                .OrderBy(a => a.Priority)
                .FirstOrDefault();
            var mon = MonitorEnumerator.MatchByWindow(w.Hwnd);
            // SpaceName stays empty and DesktopId null here; each list adds its own copy with
            // those fields set.
            var line = new DiagnosticWindowLine(
                w.Hwnd,
                Truncate(ProjectDeskWindow.FormatProcessDisplayName(w.ProcessName), 22),
                adapter?.AdapterId ?? "?",
                string.IsNullOrWhiteSpace(w.Title) ? "(sem título)" : Truncate(w.Title.Trim(), 80),
                FormatMonitorLabel(mon?.DeviceName),
                $"{w.Width}x{w.Height} @ {w.Left},{w.Top}",
                string.Empty,
                null);

            // Globally pinned windows always go to the Global section, before
            // their OS desktop is looked up.
            var isPinned = false;
            try
            {
                isPinned = await _services.VirtualDesktops.IsWindowPinnedAsync(w.Hwnd, CancellationToken.None);
            }
            catch { }
            // A failed pin check counts as not pinned.
            if (isPinned)
            {
                globalLines.Add(line with { SpaceName = "Global", DesktopId = null });
                continue;
            }

            Guid? desktopId = null;
            try
            {
                desktopId = await _services.VirtualDesktops.GetDesktopIdForWindowAsync(w.Hwnd, CancellationToken.None);
            }
            catch { }

            // A null or empty id, or an id missing from the desktop list, defers the window to
            // pass two.
            if (desktopId is { } nonNullId && nonNullId != Guid.Empty &&
                desktopNamesById.TryGetValue(nonNullId, out var deskName) &&
                !string.IsNullOrWhiteSpace(deskName))
            {
                var order = desktopIndexById.TryGetValue(nonNullId, out var ord) ? ord : int.MaxValue;
                AddLine(deskName, order, line, nonNullId);
                // The last placed window of a PID overwrites earlier entries.
                pidToSpaceName[w.ProcessId] = deskName;
                if (!string.IsNullOrWhiteSpace(w.ProcessName))
                {
                    if (!processNameToSpaces.TryGetValue(w.ProcessName, out var spaces))
                    {
                        spaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        processNameToSpaces[w.ProcessName] = spaces;
                    }
                    spaces.Add(deskName);
                }
            }
            else
            {
                pendingWindows.Add((w, line));
            }
        }

        var unclassifiedLines = new List<DiagnosticWindowLine>();

        // Current OS desktop, used for windows that only report being on it.
        Guid? currentDesktopId = null;
        try
        {
            currentDesktopId = await _services.VirtualDesktops.GetCurrentDesktopIdAsync(CancellationToken.None);
        }
        catch { }
        // Read once, after pass one, and reused for every pending window.
        currentDesktopSpaceName = currentDesktopId is { } cid
            && desktopNamesById.TryGetValue(cid, out var currentName)
                ? currentName
                : null;
        currentDesktopOrder = currentDesktopId is { } cid2
            && desktopIndexById.TryGetValue(cid2, out var currentOrder)
                ? currentOrder
                : int.MaxValue;

        // Pass 2: classify leftover windows via (a) another window of the same process,
        // (b) the single space known for the process name,
        // (c) current-desktop membership.
        // Windows that match none of these stay Não classificadas.

        foreach (var (w, line) in pendingWindows)
        {
            string? resolvedSpace = null;
            var resolvedOrder = int.MaxValue;
            Guid? resolvedDesktopId = null;

            // Precedence is PID first, then a single known space for the process name, then the
            // current-desktop check.
            if (pidToSpaceName.TryGetValue(w.ProcessId, out var pidSpace))
            {
                resolvedSpace = pidSpace;
            }
            else if (!string.IsNullOrWhiteSpace(w.ProcessName) &&
                     processNameToSpaces.TryGetValue(w.ProcessName, out var procSpaces) &&
                     procSpaces.Count == 1)
            {
                resolvedSpace = procSpaces.First();
            }
            else
            {
                var confirmed = false;
                try
                {
                    // Only queried when neither cache settles the window, which keeps OS calls to
                    // a minimum.
                    confirmed = await _services.VirtualDesktops.IsWindowOnCurrentDesktopAsync(w.Hwnd, CancellationToken.None);
                }
                catch { }

                if (confirmed && !string.IsNullOrWhiteSpace(currentDesktopSpaceName))
                {
                    resolvedSpace = currentDesktopSpaceName;
                    resolvedOrder = currentDesktopOrder;
                    resolvedDesktopId = currentDesktopId;
                }
            }

            if (resolvedSpace is not null)
            {
                // Cache-based matches carry int.MaxValue, so they take the order already recorded
                // for that bucket when one exists.
                if (resolvedOrder == int.MaxValue && bucketOrder.TryGetValue(resolvedSpace, out var order))
                    resolvedOrder = order;
                // Keep the desktop id observed this cycle; otherwise infer it from the space name.
                if (resolvedDesktopId == null && desktopIdByName.TryGetValue(resolvedSpace, out var inferredId))
                    resolvedDesktopId = inferredId;
                AddLine(resolvedSpace, resolvedOrder, line, resolvedDesktopId);
                // Pass two feeds the caches too, so a later pending window of the same PID
                // resolves through this entry; the order of pendingWindows therefore affects the
                // result.
                pidToSpaceName[w.ProcessId] = resolvedSpace;
                if (!string.IsNullOrWhiteSpace(w.ProcessName))
                {
                    if (!processNameToSpaces.TryGetValue(w.ProcessName, out var spaces))
                    {
                        spaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        processNameToSpaces[w.ProcessName] = spaces;
                    }
                    spaces.Add(resolvedSpace);
                }
            }
            else
            {
                // `with` produces a new record instead of mutating the shared line.
                unclassifiedLines.Add(line with { SpaceName = "Não classificadas", DesktopId = null });
            }
        }

        // A bucket named Global or containing "(Pinned)" gets key 0 and ties with any order-0
        // bucket; name then breaks the tie.
        var groups = buckets
            .OrderBy(kv =>
            {
                if (string.Equals(kv.Key, "Global", StringComparison.OrdinalIgnoreCase)) return 0;
                if (kv.Key.Contains("(Pinned)", StringComparison.OrdinalIgnoreCase)) return 0;
                return bucketOrder.TryGetValue(kv.Key, out var o) ? o : int.MaxValue;
            })
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new DiagnosticSpaceGroup(
                kv.Key,
                kv.Value.OrderBy(x => x.Process).ThenBy(x => x.Title).ToList()))
            .ToList();

        // The pinned group is appended after the sorted buckets rather than sorted among them.
        if (globalLines.Count > 0)
        {
            groups.Add(new DiagnosticSpaceGroup(
                "Global",
                globalLines.OrderBy(x => x.Process).ThenBy(x => x.Title).ToList(),
                "Janelas marcadas como \"mostrar em todas as áreas de trabalho\"."));
        }

        if (unclassifiedLines.Count > 0)
        {
            groups.Add(new DiagnosticSpaceGroup(
                "Não classificadas",
                unclassifiedLines.OrderBy(x => x.Process).ThenBy(x => x.Title).ToList(),
                "Ainda sem área inferível (nem pela API, nem por outra janela do mesmo processo)."));
        }

        DiagnosticGroups.ItemsSource = groups;
        // Seeded empty buckets count as groups, so the empty notice shows only when there are no
        // buckets and no Global or unclassified lines.
        LiveWindowsEmpty.Visibility = groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticSummary.Text = groups.Count == 0
            ? "Nenhuma janela classificada ainda. Clique na aba para atualizar ou capture a sessão."
            : $"{windows.Count} janela(s) em {groups.Count} seção(ões). " +
              "Helpers sem GUID são associados ao mesmo processo/área quando possível.";

        // Flattens the lines in group order; the program view then regroups them by the displayed
        // process name.
        var allLines = groups.SelectMany(g => g.Windows).ToList();
        var programs = allLines
            .GroupBy(w => w.Process, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new DiagnosticProgramGroup(
                g.Key,
                g.OrderBy(w => w.SpaceName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(w => w.Title, StringComparer.OrdinalIgnoreCase)
                    .ToList()))
            .ToList();

        ProgramGroups.ItemsSource = programs;
        ProgramsEmpty.Visibility = programs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ProgramsSummary.Text = programs.Count == 0
            ? "Nenhum programa gerenciável aberto. Abra apps nas áreas virtuais ou capture a sessão."
            : $"{allLines.Count} janela(s) em {programs.Count} programa(s). " +
              "Use Fechar todas as janelas para encerrar o programa em todas as áreas.";

        // Creates a bucket on first use with the given order; later calls ignore order and only
        // append a copy stamped with the space name and desktop id.
        void AddLine(string spaceName, int order, DiagnosticWindowLine line, Guid? desktopId)
        {
            if (!buckets.TryGetValue(spaceName, out var list))
            {
                list = new List<DiagnosticWindowLine>();
                buckets[spaceName] = list;
                bucketOrder[spaceName] = order;
            }
            list.Add(line with { SpaceName = spaceName, DesktopId = desktopId });
        }
    }
}
