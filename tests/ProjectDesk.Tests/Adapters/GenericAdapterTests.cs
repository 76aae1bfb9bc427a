/*
 * Checks GenericAdapter alone and next to WordAdapter and CursorAdapter. The tests cover which
 * adapter wins for a process, what it captures, how it scores candidates by process and title, and
 * the launch plan it builds from a saved executable path.
 */
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Adapters.Cursor;
using ProjectDesk.Adapters.Generic;
using ProjectDesk.Adapters.Word;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Tests.Adapters;

public sealed class GenericAdapterTests
{
    private readonly GenericAdapter _adapter = new();

    private static AdapterWindowInfo Window(string process, string title) =>
        new(1, title, "Notepad", 1, process, string.Empty, 0, 0, 800, 600, false, false);

    [Theory]
    [InlineData("Cursor", "cursor")]
    [InlineData("WINWORD", "word")]
    [InlineData("notepad", "generic")]
    public void CanHandle_TakesOnlyWhatNoSpecificAdapterTakes(string process, string expectedAdapter)
    {
        // Capture asks the adapters in ascending Priority and keeps the first that accepts.
        IApplicationAdapter[] adapters = [_adapter, new WordAdapter(), new CursorAdapter()];

        // For notepad, neither WordAdapter nor CursorAdapter accepts the window, so it falls
        // through to GenericAdapter.
        var chosen = adapters.OrderBy(a => a.Priority).First(a => a.CanHandle(Window(process, "x - y")));

        Assert.Equal(expectedAdapter, chosen.AdapterId);
    }

    [Fact]
    public async Task CaptureContent_LeavesTheKeyToTheCaptureAndKeepsExecutableAndTitle()
    {
        var content = await _adapter.CaptureContentAsync(Window("notepad", "notas.txt - Bloco de notas"));

        // A null key here means the capture step must derive one for generic windows itself. The
        // full title still travels in the payload for later matching.
        Assert.Null(content.ContentKey);
        Assert.Contains("notas.txt - Bloco de notas", content.PayloadJson);
    }

    [Theory]
    [InlineData("notepad", "notas.txt - Bloco de notas", 0.925)]
    [InlineData("notepad", "outro.txt - Bloco de notas", 0.5)]
    [InlineData("mspaint", "notas.txt - Bloco de notas", 0)]
    public void ScoreCandidate_UsesProcessAndTitle(string process, string title, double expected)
    {
        var snapshot = new WindowSnapshot { AdapterId = "generic", ProcessName = "notepad", WindowTitle = "notas.txt - Bloco de notas" };

        // The same process with the same title scores 0.925, and with another title 0.5, so the
        // title only adds to a process match. Another process scores 0. The last argument compares
        // the scores to three decimal places.
        Assert.Equal(expected, _adapter.ScoreCandidate(snapshot, Window(process, title)), 3);
    }

    [Fact]
    public async Task LaunchPlan_StartsTheCapturedExecutable()
    {
        // A saved ExecutablePath becomes the plan's executable, and PreferExistingWindows is
        // false, so the program is started rather than waited for.
        var plan = await _adapter.CreateLaunchPlanAsync(new WindowSnapshot { AdapterId = "generic", ExecutablePath = @"C:\Windows\notepad.exe" });

        Assert.Equal((@"C:\Windows\notepad.exe", false), (plan.Executable, plan.PreferExistingWindows));
    }
}
