/*
 * Checks static helpers of the adapter abstractions against fixed inputs: path comparison and
 * normalization, turning a command into process start info or refusing it, and spotting this app's
 * own windows and the system windows that layouts skip. Each test calls one helper directly with
 * no shared state, and only the direct-launch case writes a file, in a new folder from
 * TestEnvironment.
 */
using ProjectDesk.Adapters.Abstractions;

namespace ProjectDesk.Tests.Abstractions;

public class AbstractionsTests
{
    /// <summary>
    /// The rows expect a trailing slash and a dot-dot segment to be resolved and case to be
    /// ignored, while a blank path does not equal even itself.
    /// </summary>
    [Theory]
    [InlineData("/srv/app/", "/srv/app", true)]
    [InlineData("/srv/a/../app", "/SRV/APP", true)]
    [InlineData("  ", "  ", false)]
    [InlineData("/srv/a", "/srv/b", false)]
    public void Paths_compare_normalized_and_ignoring_case(string first, string second, bool same)
    {
        Assert.Equal(same, PathNormalization.SamePath(first, second));
    }

    [Fact]
    public void File_name_ignores_trailing_slashes_a_drive_root_keeps_its_own_and_blank_is_null()
    {
        Assert.Equal("Tools", PathNormalization.FileName("/opt/Tools/"));
        // A drive root keeps its backslash, but a path made only of separators leaves nothing
        // behind and normalizes to null.
        Assert.Equal("C:\\", PathNormalization.Normalize("C:\\"));
        Assert.Null(PathNormalization.Normalize("//"));
    }

    [Theory]
    [InlineData("app.exe & del x", null)]
    [InlineData("cmd.exe", "/c calc")]
    [InlineData("powershell.exe", "-NoProfile -enc ZQBjAGgAbwA=")]
    [InlineData("pwsh", "-c Get-Process")]
    [InlineData("\"unterminated", null)]
    [InlineData(" ", null)]
    public void Unsafe_or_unreadable_launch_commands_are_refused(string command, string? arguments)
    {
        // Each refusal must come with a null info and a non-empty error: shell operators, a
        // command interpreter given arguments, an unclosed quote, or a blank command.
        Assert.False(ProcessLaunch.TryCreateStartInfo(command, arguments, null, out var info, out var error));
        Assert.Null(info);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void Glued_command_lines_are_split_and_existing_executables_run_directly()
    {
        // With no separate arguments, a quoted first token becomes the program and the rest its
        // arguments. A program path that does not exist goes through the shell, while an existing
        // file runs directly with its arguments trimmed.
        Assert.True(ProcessLaunch.TryCreateStartInfo("\"My App\\app.exe\" --open file", null, "/tmp", out var split, out _));
        Assert.Equal(("My App\\app.exe", "--open file", true), (split!.FileName, split.Arguments, split.UseShellExecute));

        var exe = Path.Combine(TestEnvironment.NewFolder(), "tool with space.exe");
        File.WriteAllText(exe, "");
        Assert.True(ProcessLaunch.TryCreateStartInfo(exe, " -x ", null, out var direct, out _));
        Assert.Equal((exe, "-x", false), (direct!.FileName, direct.Arguments, direct.UseShellExecute));
    }

    [Theory]
    [InlineData("WorkspaceRestore", null, true)]
    [InlineData("explorer", "/opt/ProjectDesk/bin/app.exe", true)]
    [InlineData("explorer", null, false)]
    public void Own_process_is_recognised_by_name_or_path(string process, string? path, bool self)
    {
        Assert.Equal(self, ProjectDeskWindow.IsSelf(process, path));
    }

    [Theory]
    [InlineData("SearchHost.exe", null, null, true)]
    [InlineData("app", "/x/PopupHostish/app.exe", null, true)]
    [InlineData("SearchHostX", null, null, false)]
    [InlineData("app", null, "ShellExperienceHost", true)]
    public void Windows_noise_is_recognised(string process, string? path, string? className, bool noise)
    {
        // SearchHostX is not noise, so the name must match whole. A trailing .exe, the executable
        // path or the class name alone can each mark a window as noise.
        Assert.Equal(noise, ProjectDeskWindow.IsLayoutNoise(process, path, null, className));
    }

    [Fact]
    public void Self_launching_adapters_and_display_names()
    {
        Assert.True(ProjectDeskWindow.IsSelfLaunchingAdapter("Cursor"));
        Assert.False(ProjectDeskWindow.IsSelfLaunchingAdapter("explorer"));
        Assert.False(ProjectDeskWindow.IsSelfMainWindow("WorkspaceRestore", null, "WorkspaceRestore Overlay"));
        // ProjectDesk.App displays as WorkspaceRestore, and a null process name displays as a
        // question mark.
        Assert.Equal("WorkspaceRestore", ProjectDeskWindow.FormatProcessDisplayName("ProjectDesk.App"));
        Assert.Equal("?", ProjectDeskWindow.FormatProcessDisplayName(null));
    }
}
