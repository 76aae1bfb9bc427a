/*
 * Exercises BrowserWindowStateStore, a static store of browser window states keyed by a logical
 * window id and linked to window handles, together with the ChromiumAdapter that reads from it.
 * The store can reload the JSON file at its StorePath when that file is newer, can link a state to
 * a handle and drop it again, and is emptied by LocalDataMaintenance. The adapter turns a stored
 * state into a content key and payload at capture time, builds a launch plan from that payload,
 * and scores live windows against a snapshot by shared tab URLs, then title, then profile. Store
 * state persists from one test to the next, so every test upserts states under its own ids and
 * handles.
 */
using System.Text.Json;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Adapters.Chromium;
using ProjectDesk.Application.Privacy;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Matching;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Tests.Chromium;

/// <summary>
/// BrowserWindowStateStore is static, so the store and the adapter that reads it are tested in one
/// class, whose tests run one after another.
/// </summary>
public sealed class ChromiumAdapterTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own adapter, while
    /// the static store stays shared.
    /// </summary>
    private readonly ChromiumAdapter _adapter = new();

    [Fact]
    public void Store_ReloadsStatesTheHostWrote()
    {
        // The store's fixed file location; its folder may not exist yet on a clean machine, hence
        // the CreateDirectory call.
        var path = BrowserWindowStateStore.StorePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Two states, with only "b" focused.
        File.WriteAllText(path, JsonSerializer.Serialize(new[] { State("a", "Default"), State("b", "Default") with { Focused = true } }));
        // As written by the host after this process last wrote the file.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(1));

        // A count of 2 means the reload replaced whatever earlier tests had put in memory with the
        // two states in the file.
        Assert.Equal(2, BrowserWindowStateStore.GetDiagnostics().WindowCount);
        // Handle 0 belongs to neither state, yet TryGet succeeds and returns the focused state "b"
        // rather than "a".
        Assert.True(BrowserWindowStateStore.TryGet(0, out var any));
        Assert.Equal("b", any!.LogicalBrowserWindowId);
    }

    [Fact]
    public void Store_MapsHandlesToStates_UntilRemoved()
    {
        // "h" is stored under handle 0x101 and then also linked to 0x102, and the lookup through
        // 0x102 finds it.
        BrowserWindowStateStore.Upsert(State("h", "Default") with { Hwnd = 0x101 });
        BrowserWindowStateStore.AssociateHwnd("h", 0x102);
        Assert.True(BrowserWindowStateStore.TryGet(0x102, out var state));
        Assert.Equal("h", state!.LogicalBrowserWindowId);

        // Removing through 0x102 drops the state itself, so the lookup through its first handle
        // 0x101 fails as well.
        BrowserWindowStateStore.Remove(0x102);
        Assert.False(BrowserWindowStateStore.TryGet(0x101, out _));
    }

    [Fact]
    public async Task ClearingBrowserState_EmptiesTheStoreTheAppReads()
    {
        // A state with a URL and a handle, so that without the clear the capture of 0x501 would
        // find it and yield a key.
        BrowserWindowStateStore.Upsert(State("old", "Default", "https://old/") with { Hwnd = 0x501 });
        // The data folder as AppServices builds it, which holds the store's file.
        var connections = new SqliteConnectionFactory();

        // The clear reports true, after which the store counts no windows, capture gives a null
        // ContentKey, and the file at StorePath is deleted.
        Assert.True(new LocalDataMaintenance(connections, new LayoutIntentRepository(connections)).ClearBrowserState());

        Assert.Equal(0, BrowserWindowStateStore.GetDiagnostics().WindowCount);
        Assert.Null((await _adapter.CaptureContentAsync(Window(0x501, "Old", "chrome", "")))!.ContentKey);
        Assert.False(File.Exists(BrowserWindowStateStore.StorePath));
    }

    /// <summary>
    /// Chrome is recognised by its process name alone, Edge by its executable path with an empty
    /// process name, and Firefox by neither.
    /// </summary>
    [Theory]
    [InlineData("chrome", "", true)]
    [InlineData("", @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe", true)]
    [InlineData("firefox", @"C:\Program Files\Mozilla Firefox\firefox.exe", false)]
    public void CanHandle_RecognisesChromeAndEdgeByProcessOrPath(string process, string path, bool expected)
        => Assert.Equal(expected, _adapter.CanHandle(Window(1, "Nova guia", process, path)));

    /// <summary>
    /// The content key is built from the browser, the profile and the logical window id of the
    /// state stored under the window's handle; the plan prefers existing windows and waits 90
    /// seconds.
    /// </summary>
    [Fact]
    public async Task Capture_KeysStoredStateByLogicalWindow_AndPlanWaitsForTheBrowserSession()
    {
        BrowserWindowStateStore.Upsert(State("w-key", "Work", "https://a/") with { Hwnd = 0x301 });

        var content = await _adapter.CaptureContentAsync(Window(0x301, "A", "chrome", ""));
        // The plan gets only the captured payload JSON, so that payload has to carry everything
        // the plan is built from.
        var plan = await _adapter.CreateLaunchPlanAsync(new WindowSnapshot { ContentPayloadJson = content!.PayloadJson });

        Assert.Equal(LogicalWindowKey.ForChromium("chrome", "Work", "w-key"), content.ContentKey);
        Assert.True(plan.PreferExistingWindows);
        Assert.Equal(TimeSpan.FromSeconds(90), plan.WaitTimeout);
    }

    /// <summary>
    /// The state has no handle; the window's title begins with the active tab's title, which is
    /// enough for capture to key it as "t" and link 0x401 to that state.
    /// </summary>
    [Fact]
    public async Task Capture_TiesAReportWithoutHandleToTheWindowItsActiveTabTitles()
    {
        BrowserWindowStateStore.Upsert(State("t", "Default") with { Tabs = [new BrowserTab("https://r/", "Relatório trimestral", Active: true)] });

        var content = await _adapter.CaptureContentAsync(Window(0x401, "Relatório trimestral - Google Chrome", "chrome", ""));

        Assert.Equal(LogicalWindowKey.ForChromium("chrome", "Default", "t"), content!.ContentKey);
        Assert.True(BrowserWindowStateStore.TryGet(0x401, out var tied));
        Assert.Equal("t", tied!.LogicalBrowserWindowId);
    }

    /// <summary>
    /// The last two rows give 0 for a different profile with no shared URL or title, and for a
    /// process that is not a browser even when the title matches.
    /// </summary>
    [Theory]
    // A shared URL wins: Jaccard {a,b} vs {b,c} = 1/3 gives 0.2 + 0.8/3.
    [InlineData("https://b/,https://c/", "Default", "Outra", "chrome", 0.2 + 0.8 / 3)]
    // No shared URL: full title 0.85 plus 0.1 for the same profile.
    [InlineData("https://c/", "Default", "Docs - Google Chrome", "chrome", 0.95)]
    // Neither URL nor title: the profile alone, compared ignoring case.
    [InlineData("https://c/", "default", "Outra", "chrome", 0.35)]
    [InlineData("https://c/", "Work", "Outra", "chrome", 0)]
    [InlineData("https://a/", "Default", "Docs - Google Chrome", "notepad", 0)]
    public async Task ScoreCandidate_RanksTabsThenTitleThenProfile(string urls, string profile, string title, string process, double expected)
    {
        // The saved side is captured through 0x201 so that the snapshot payload carries URLs a and
        // b; the live state under 0x202 is what the candidate window resolves to.
        BrowserWindowStateStore.Upsert(State("saved", "Default", "https://a/", "https://b/") with { Hwnd = 0x201 });
        var saved = await _adapter.CaptureContentAsync(Window(0x201, "Docs - Google Chrome", "chrome", ""));
        var snapshot = new WindowSnapshot { WindowTitle = "Docs - Google Chrome", ContentPayloadJson = saved!.PayloadJson };
        BrowserWindowStateStore.Upsert(State("live", profile, urls.Split(',')) with { Hwnd = 0x202 });

        // Compared to 3 decimal places, because 0.2 + 0.8/3 ≈ 0.4667 has no exact double value.
        Assert.Equal(expected, _adapter.ScoreCandidate(snapshot, Window(0x202, title, process, "")), 3);
    }

    /// <summary>
    /// A state with plain tabs from the given URLs and every other field null or false, so it is
    /// not focused and has no handle until a test adds one with a with expression.
    /// </summary>
    private static BrowserWindowState State(string id, string profile, params string[] urls)
        => new(id, "chrome", profile, null, false, null, null, null, null, null, urls.Select(url => new BrowserTab(url)).ToArray());

    /// <summary>
    /// Every window uses the Chrome_WidgetWin_1 class and an 800×600 frame, so only the handle,
    /// title, process and path change between cases.
    /// </summary>
    private static AdapterWindowInfo Window(nint hwnd, string title, string process, string path)
        => new(hwnd, title, "Chrome_WidgetWin_1", 1, process, path, 0, 0, 800, 600, false, false);
}
