using ProjectDesk.Application.Settings;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Restore;
using ProjectDesk.Domain.Results;

namespace ProjectDesk.Tests.Application;

public sealed class CaptureRestoreTests
{
    [Fact]
    public async Task Capture_stores_the_fake_desktop_without_privacy_excluded_windows()
    {
        var graph = new TestGraph();
        // Capture reads the settings file at its default path, under the test data root; it is
        // swapped in whole, since other test classes capture at the same time.
        var staged = Path.Combine(TestEnvironment.NewFolder(), "settings.json");
        await new AppSettings { CaptureExcludeTitleContains = ["segredo-captura"] }.SaveAsync(staged);
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.DefaultPath)!);
        File.Move(staged, AppSettings.DefaultPath, overwrite: true);
        var desk = graph.Desktops.AddDesktop("Projeto A");
        graph.Windows.Add(0x100, "notas.txt - Editor", "editor", "C:/Apps/editor.exe", left: 40, top: 30);
        graph.Windows.Add(0x200, "Cofre segredo-captura", "vault", "C:/Apps/vault.exe");
        graph.Desktops.PutWindow(0x100, desk.Id);
        graph.Desktops.PutWindow(0x200, desk.Id);

        var snapshot = await graph.Capture.CaptureOnceAsync(isAutomatic: false);

        var window = Assert.Single((await graph.Snapshots.GetByIdAsync(snapshot.Id))!.WindowSnapshots);
        Assert.Equal(("notas.txt - Editor", "generic", desk.Id, 40, 30, 800, 600),
            (window.WindowTitle, window.AdapterId, window.WindowsDesktopGuid, window.NormalLeft, window.NormalTop, window.NormalWidth, window.NormalHeight));
        Assert.Equal("Projeto A", (await graph.ProjectSpaces.GetByIdAsync(window.ProjectSpaceId))!.Name);
    }

    [Fact]
    public async Task Pinned_window_is_captured_into_the_legacy_global_space_enabled_again()
    {
        var graph = new TestGraph();
        // Bound to no live desktop, so the pass first disables it as a removed desktop.
        var legacy = new ProjectSpace { Id = Guid.NewGuid(), Name = "Global" };
        await graph.ProjectSpaces.UpsertAsync(legacy);
        graph.Desktops.AddDesktop("Projeto A");
        graph.Windows.Add(0x100, "Relógio", "clock", "C:/Apps/clock.exe");
        await graph.Desktops.SetWindowPinnedAsync(0x100, true);

        var window = Assert.Single((await graph.Capture.CaptureOnceAsync(isAutomatic: false)).WindowSnapshots);

        var global = await graph.ProjectSpaces.GetByIdAsync(legacy.Id);
        Assert.Equal((legacy.Id, true, true, true), (window.ProjectSpaceId, window.IsGlobal, global!.IsGlobalSpace, global.IsEnabled));
    }

    [Fact]
    public async Task Restore_moves_a_window_back_launches_a_missing_one_and_leaves_one_to_the_user()
    {
        var graph = new TestGraph();
        var deskA = graph.Desktops.AddDesktop("Projeto A");
        var deskB = graph.Desktops.AddDesktop("Projeto B");
        // Outside the test data root, whose name would mark the program as this app itself.
        var calc = Path.Combine(Directory.CreateTempSubdirectory("apps-").FullName, "calc.exe");
        File.WriteAllText(calc, string.Empty);
        graph.Windows.Add(0x100, "notas.txt - Editor", "editor", "C:/Apps/editor.exe", left: 40, top: 30);
        graph.Windows.Add(0x200, "Calculadora", "calc", calc);
        graph.Windows.Add(0x300, "Sessão remota", "remote", null);
        graph.Desktops.PutWindow(0x100, deskA.Id);
        graph.Desktops.PutWindow(0x200, deskB.Id);
        graph.Desktops.PutWindow(0x300, deskB.Id);
        var snapshot = await graph.Capture.CaptureOnceAsync(isAutomatic: false);

        // Afterwards the editor was dragged to the other desktop and the other two were closed.
        graph.Windows.Add(0x100, "notas.txt - Editor", "editor", "C:/Apps/editor.exe", left: 900, top: 500);
        graph.Desktops.PutWindow(0x100, deskB.Id);
        graph.Windows.Remove(0x200);
        graph.Windows.Remove(0x300);
        // The relaunched program opens its window on the current desktop.
        graph.Launcher.OnLaunch = _ =>
        {
            graph.Windows.Add(0x201, "Calculadora", "calc", calc, processId: FakeContentLauncher.ProcessId);
            graph.Desktops.PutWindow(0x201, deskA.Id);
        };

        var plan = await graph.Restore.PlanAsync(snapshot);
        Assert.Equal((1, 1, 1), (plan.Counters.Reused, plan.Counters.Launched, plan.Counters.RequireUser));
        Assert.Contains(plan.Items.Single(i => i.Saved.ProcessName == "remote").Actions, a => a.Kind == PlannedActionKind.RequireUserAction);

        var result = await graph.Restore.ExecuteAsync(plan, snapshot);

        var byProgram = result.Windows.ToDictionary(w => w.ProgramName);
        // The editor was already open; the calculator was launched.
        Assert.Equal((RestoreWindowState.MatchedExisting, RestoreWindowState.Succeeded, 0x100L, 0x201L),
            (byProgram["editor"].Status, byProgram["calc"].Status, byProgram["editor"].MatchedHwnd, byProgram["calc"].MatchedHwnd));
        Assert.Equal((RestoreWindowState.RequiresUserAction, null), (byProgram["remote"].Status, byProgram["remote"].MatchedHwnd));
        var editor = graph.Windows.GetWindow(0x100);
        Assert.Equal((40, 30, deskA.Id), (editor.Left, editor.Top, await graph.Desktops.GetDesktopIdForWindowAsync(0x100)));
        Assert.Equal(deskB.Id, await graph.Desktops.GetDesktopIdForWindowAsync(0x201));
        // Only the program with an executable is launched; the one without is left to the user.
        Assert.Equal(calc, Assert.Single(graph.Launcher.Requests).FileName);
    }
}
