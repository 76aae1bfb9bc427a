/*
 * Links open browser windows to tab state that a browser extension reports into
 * BrowserWindowStateStore, and uses that state to capture and match windows. Capture looks up
 * state by window handle. If none is found, it binds a handle-less report whose active tab title
 * fits the window title, then emits the state as JSON in a content descriptor. Scoring compares a
 * saved snapshot's payload with a candidate's state: overlap of tab URLs comes first, then window
 * title, with an equal profile as a bonus or a weak fallback. Launch and restore start nothing:
 * the plan asks the user to launch and prefers existing windows.
 */
using System.Text.Json;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Matching;

namespace ProjectDesk.Adapters.Chromium;

public sealed class ChromiumAdapter : IApplicationAdapter
{
    public string AdapterId => "chromium";

    public int Priority => 40;

    /// <summary>
    /// Case-insensitive substring test for "chrome" or "msedge"; a hit in either the process name
    /// or the executable path is enough.
    /// </summary>
    public bool CanHandle(AdapterWindowInfo window)
        => ContainsBrowser(window.ProcessName) || ContainsBrowser(window.ExecutablePath);

    public Task<ContentDescriptor?> CaptureContentAsync(AdapterWindowInfo window, CancellationToken cancellationToken = default)
    {
        _ = cancellationToken;
        // The title-based binding runs only when the store has no state for this handle and the
        // handle is nonzero.
        if ((!BrowserWindowStateStore.TryGet(window.Hwnd, out var state) || state is null) && window.Hwnd != 0)
        {
            // The extension knows no window handles: a report whose active tab titles this window
            // is tied to its handle, when exactly one report fits.
            var fits = BrowserWindowStateStore.Snapshot()
                .Where(s => s.Hwnd == 0 && WindowTitleText.Score(s.Tabs.FirstOrDefault(t => t.Active)?.Title, window.Title) > 0)
                .ToArray();
            // With zero fits, or with several equally plausible ones, state stays null, so no
            // report is bound on ambiguous evidence.
            if (fits.Length == 1)
            {
                BrowserWindowStateStore.AssociateHwnd(fits[0].LogicalBrowserWindowId, window.Hwnd);
                state = fits[0];
            }
        }

        // Without state, the result is still a descriptor, under this adapter's own id with no
        // content id or payload, rather than null.
        if (state is null)
        {
            return Task.FromResult<ContentDescriptor?>(new ContentDescriptor(
                AdapterId,
                null,
                null));
        }

        // The content id is built from browser, profile and logical window id, so the same logical
        // window yields the same id across captures.
        var contentId = LogicalWindowKey.ForChromium(state.Browser, state.Profile, state.LogicalBrowserWindowId);
        return Task.FromResult<ContentDescriptor?>(new ContentDescriptor(
            "chromium-tabs",
            contentId,
            JsonSerializer.Serialize(state)));
    }

    public Task<LaunchPlan> CreateLaunchPlanAsync(
        WindowSnapshot snapshot,
        WindowRule? rule = null,
        CancellationToken cancellationToken = default)
    {
        _ = snapshot;
        _ = rule;
        _ = cancellationToken;
        // No executable is given; the caller is told to wait up to 90 seconds for the user to open
        // the browser and to reuse existing windows.
        return Task.FromResult(new LaunchPlan(
            Executable: null,
            Arguments: null,
            WorkingDirectory: null,
            WaitTimeout: TimeSpan.FromSeconds(90),
            RequiresUserLaunch: true,
            PreferExistingWindows: true));
    }

    public Task<AdapterLaunchResult> LaunchAsync(LaunchPlan plan, CancellationToken cancellationToken = default)
    {
        _ = plan;
        _ = cancellationToken;
        return Task.FromResult(new AdapterLaunchResult(
            Success: true,
            Message: "Aguardando o Chrome restaurar a própria sessão."));
    }

    public double ScoreCandidate(WindowSnapshot snapshot, AdapterWindowInfo candidate, ContentDescriptor? candidateContent = null)
    {
        if (!CanHandle(candidate))
        {
            return 0;
        }

        var desired = DeserializeState(snapshot.ContentPayloadJson);
        // Supplied candidate content takes precedence; without it, the state is read from the
        // store by the candidate's handle.
        var candidateState = candidateContent is null
            ? BrowserWindowStateStore.TryGet(candidate.Hwnd, out var state) ? state : null
            : DeserializeState(candidateContent.PayloadJson);

        // Strongest evidence: both captures are present, so match the actual open tabs.
        if (desired is not null && candidateState is not null)
        {
            var tabScore = JaccardSimilarity(desired.Tabs.Select(tab => tab.Url), candidateState.Tabs.Select(tab => tab.Url));
            if (tabScore > 0)
            {
                // Maps any tab overlap into 0.2 to 1.0. For example, desired {a,b,c} and candidate
                // {b,c,d} give 2/4 = 0.5, so the score is 0.2 + 0.4 = 0.6. Two empty tab lists
                // give a similarity of 1 and a score of 1.0. A similarity of zero falls through to
                // title scoring.
                return 0.2 + (0.8 * tabScore);
            }
        }

        var titleScore = WindowTitleText.Score(snapshot.WindowTitle, candidate.Title);
        if (titleScore <= 0)
        {
            // No title match: a matching profile alone gives a weak, low-confidence match.
            if (desired is not null && candidateState is not null
                && string.Equals(desired.Profile, candidateState.Profile, StringComparison.OrdinalIgnoreCase))
            {
                return 0.35;
            }

            return 0;
        }

        if (desired is not null && candidateState is not null
            && string.Equals(desired.Profile, candidateState.Profile, StringComparison.OrdinalIgnoreCase))
        {
            // An equal profile adds 0.1 capped at 1, so a title score of 0.95 becomes 1.0.
            return Math.Min(1, titleScore + 0.1);
        }

        return titleScore;
    }

    public Task<AdapterLaunchResult> RestoreInternalStateAsync(
        WindowSnapshot snapshot,
        AdapterWindowInfo candidate,
        CancellationToken cancellationToken = default)
    {
        _ = snapshot;
        _ = cancellationToken;
        return Task.FromResult(new AdapterLaunchResult(
            Success: true,
            Message: "A restauração detalhada das abas requer uma extensão Native Messaging conectada.",
            ProcessId: null,
            Hwnd: candidate.Hwnd));
    }

    /// <summary>
    /// Blank values are dropped and duplicates collapse case-insensitively. For example,
    /// {"A","a","B"} against {"b"} gives sets {A,B} and {b}, so 1/2 = 0.5. Two empty sets count as
    /// identical (1), and exactly one empty set gives 0.
    /// </summary>
    public static double JaccardSimilarity(IEnumerable<string> first, IEnumerable<string> second)
    {
        var firstSet = first.Where(value => !string.IsNullOrWhiteSpace(value)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var secondSet = second.Where(value => !string.IsNullOrWhiteSpace(value)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (firstSet.Count == 0 && secondSet.Count == 0)
        {
            return 1;
        }

        if (firstSet.Count == 0 || secondSet.Count == 0)
        {
            return 0;
        }

        return (double)firstSet.Intersect(secondSet, StringComparer.OrdinalIgnoreCase).Count()
            / firstSet.Union(secondSet, StringComparer.OrdinalIgnoreCase).Count();
    }

    /// <summary>
    /// Blank or malformed JSON yields null, which makes scoring skip tab and profile comparison and
    /// rely on the window title.
    /// </summary>
    private static BrowserWindowState? DeserializeState(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<BrowserWindowState>(payload);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool ContainsBrowser(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && (value.Contains("chrome", StringComparison.OrdinalIgnoreCase)
               || value.Contains("msedge", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the given path if that file exists. Otherwise it returns the first existing browser
    /// executable under the per-user local application data folder, or null.
    /// </summary>
    private static string? FindBrowserExecutable(string? executablePath, string processName)
    {
        if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
        {
            return executablePath;
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var candidates = new[]
        {
            Path.Combine(localAppData, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(localAppData, "Microsoft", "Edge", "Application", "msedge.exe")
        };
        return candidates.FirstOrDefault(File.Exists);
    }
}
