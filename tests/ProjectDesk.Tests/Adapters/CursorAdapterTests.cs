/*
 * Exercises CursorAdapter with windows from one helper that varies only title and process. The
 * tests cover which windows it claims, the workspace key it reads from the title, how it scores a
 * candidate against a saved snapshot, and its launch plan.
 */
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Adapters.Cursor;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Tests.Adapters;

public sealed class CursorAdapterTests
{
    private readonly CursorAdapter _adapter = new();

    private static AdapterWindowInfo Window(string title, string process = "Cursor") =>
        new(1, title, "Chrome_WidgetWin_1", 1, process, string.Empty, 0, 0, 800, 600, false, false);

    [Theory]
    [InlineData("Cursor", true)]
    [InlineData("Code", false)]
    public void CanHandle_ChecksTheCursorProcess(string process, bool expected)
        => Assert.Equal(expected, _adapter.CanHandle(Window("repo - Cursor", process)));

    /// <summary>
    /// The workspace is the segment before the trailing adapter name. A leading modified marker and
    /// letter case are dropped, so both rows key to cursor\|my-repo, and a bare title gives no key.
    /// </summary>
    [Theory]
    [InlineData("main.ts - my-repo - Cursor", "cursor|my-repo")]
    [InlineData("● main.ts - My-Repo - Cursor", "cursor|my-repo")]
    [InlineData("Cursor", null)]
    public async Task CaptureContent_KeysTheWorkspaceFromTheTitle(string title, string? expectedKey)
    {
        var content = await _adapter.CaptureContentAsync(Window(title));

        Assert.Equal(expectedKey, content.ContentKey);
    }

    /// <summary>
    /// Only the same process with the same workspace scores 1.0, and the file name in front may
    /// differ. A different workspace or a different process scores 0.
    /// </summary>
    [Theory]
    [InlineData("b.ts - repo - Cursor", "Cursor", 1.0)]
    [InlineData("a.ts - other - Cursor", "Cursor", 0)]
    [InlineData("a.ts - repo - Cursor", "Code", 0)]
    public void ScoreCandidate_MatchesByWorkspace(string candidateTitle, string process, double expected)
    {
        var snapshot = new WindowSnapshot { AdapterId = "cursor", ProcessName = "Cursor", WindowTitle = "a.ts - repo - Cursor" };

        Assert.Equal(expected, _adapter.ScoreCandidate(snapshot, Window(candidateTitle, process)));
    }

    [Fact]
    public async Task LaunchPlan_WaitsForCursorToReopenItsSession()
    {
        // The plan prefers existing windows instead of starting a new process, because the program
        // reopens its own session.
        var plan = await _adapter.CreateLaunchPlanAsync(new WindowSnapshot { AdapterId = "cursor", WindowTitle = "repo - Cursor" });

        Assert.True(plan.PreferExistingWindows);
    }
}
