/*
 * Checks the FileExplorerAdapter: which window classes it accepts, the launch plan it builds from
 * a saved folder payload, and how it scores a live Explorer window, by folder first and title
 * second. It also calls a private handle converter through reflection.
 */
using System.Reflection;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Adapters.FileExplorer;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Tests.FileExplorer;

public class FileExplorerAdapterTests
{
    private readonly FileExplorerAdapter _adapter = new();

    /// <summary>
    /// Class names are compared ignoring case, as the "exploreWClass" row shows.
    /// </summary>
    [Theory]
    [InlineData("CabinetWClass", true)]
    [InlineData("exploreWClass", true)]
    [InlineData("Chrome_WidgetWin_1", false)]
    public void CanHandle_AcceptsOnlyExplorerWindowClasses(string className, bool expected)
        => Assert.Equal(expected, _adapter.CanHandle(Window(className, "Docs")));

    /// <summary>
    /// A readable payload opens explorer.exe on the quoted folder with a 15-second wait; a null or
    /// unparseable payload leaves the launch to the user with a 20-second wait.
    /// </summary>
    [Theory]
    [InlineData("{\"folderPath\":\"C:\\\\Work Dir\"}", "explorer.exe", "\"C:\\Work Dir\"", 15)]
    [InlineData(null, null, null, 20)]
    [InlineData("not json", null, null, 20)]
    public async Task CreateLaunchPlan_OpensTheSavedFolderOrLeavesItToTheUser(string? payload, string? executable, string? arguments, int waitSeconds)
    {
        // Only the payload is set, so the plan depends on nothing else in the snapshot.
        var plan = await _adapter.CreateLaunchPlanAsync(new WindowSnapshot { ContentPayloadJson = payload });

        Assert.Equal((executable, arguments, TimeSpan.FromSeconds(waitSeconds)), ((string?)plan.Executable, (string?)plan.Arguments, plan.WaitTimeout));
        // The plan never prefers existing windows, and it requires a user launch exactly when
        // there is no executable.
        Assert.Equal((false, executable is null), (plan.PreferExistingWindows, plan.RequiresUserLaunch));
    }

    /// <summary>
    /// A non-Explorer class scores 0 even for the same folder; the same folder, ignoring case and a
    /// trailing backslash, scores 1.0 whatever the title; a different folder with the same title
    /// scores 0.85; neither scores 0.
    /// </summary>
    [Theory]
    [InlineData("Chrome_WidgetWin_1", @"C:\Work", "Docs", @"C:\Work", "Docs", 0.0)]
    [InlineData("CabinetWClass", @"C:\Work\", "Docs", @"c:\work", "Outra", 1.0)]
    [InlineData("CabinetWClass", @"C:\Work", "Docs", @"C:\Other", "Docs", 0.85)]
    [InlineData("CabinetWClass", @"C:\Work", "Docs", @"C:\Other", "Outra", 0.0)]
    public void ScoreCandidate_PrefersTheSameFolderThenTheTitle(string className, string savedPath, string savedTitle, string livePath, string liveTitle, double expected)
    {
        var snapshot = new WindowSnapshot { ContentPayloadJson = Payload(savedPath), WindowTitle = savedTitle };
        // The live folder reaches the adapter through this descriptor, not from the window itself.
        var content = new ContentDescriptor("explorer-folder", "", Payload(livePath));

        Assert.Equal(expected, _adapter.ScoreCandidate(snapshot, Window(className, liveTitle), content));
    }

    /// <summary>
    /// Boxed int, long and short values all convert, and a negative short keeps its sign.
    /// </summary>
    [Theory]
    [InlineData(123, 123)]
    [InlineData(123L, 123)]
    [InlineData((short)-7, -7)]
    public void ExplorerFolderResolver_ToHwnd_AcceptsEveryNumericBox(object value, long expected)
    {
        // ToHwnd is a private static method on a type looked up by name, so renaming either one
        // fails here only at run time.
        var toHwnd = typeof(FileExplorerAdapter).Assembly
            .GetType("ProjectDesk.Adapters.FileExplorer.ExplorerFolderResolver")!
            .GetMethod("ToHwnd", BindingFlags.NonPublic | BindingFlags.Static)!;

        Assert.Equal((nint)expected, (nint)toHwnd.Invoke(null, [value])!);
    }

    /// <summary>
    /// Serialises as {"folderPath": ...}, the same shape as the payload in the first launch-plan
    /// row.
    /// </summary>
    private static string Payload(string path) => System.Text.Json.JsonSerializer.Serialize(new { folderPath = path });

    private static AdapterWindowInfo Window(string className, string title)
        => new(0x1234, title, className, 1, "explorer", @"C:\Windows\explorer.exe", 0, 0, 800, 600, false, false);
}
