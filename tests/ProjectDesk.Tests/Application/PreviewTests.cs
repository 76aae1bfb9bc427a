/*
 * Tests RestorePreviewSession, which turns a restore plan into display rows, action counters and a
 * consistency warning. PreviewAsync captures one real editor window through the fake services,
 * optionally adds a hand-built window whose desktop no longer exists, and has the planner build
 * the plan the session wraps. Toggling a row with SetEnabled flips the matching plan item's
 * Enabled flag and recomputes the counters and the warning from what remains enabled.
 */
using ProjectDesk.Application.Restore;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Tests.Application;

public sealed class PreviewTests
{
    /// <summary>
    /// A plan from the planner: the open editor on "Projeto A" is reused, and a window saved on
    /// "Projeto B", a desktop gone since, needs that desktop created.
    /// </summary>
    private static async Task<(RestorePreviewSession Session, Guid Editor, Guid Report)> PreviewAsync(bool withMissingDesktop)
    {
        var graph = new TestGraph();
        graph.Windows.Add(0x100, "notas.txt - Editor", "editor", "C:/Apps/editor.exe");
        // The editor is already open on a known desktop, so the planner can plan to reuse it.
        graph.Desktops.PutWindow(0x100, graph.Desktops.AddDesktop("Projeto A").Id);
        var snapshot = await graph.Capture.CaptureOnceAsync(isAutomatic: false);
        // The report window gets a fresh desktop guid that no fake desktop has, which is what
        // makes the planner plan a desktop creation.
        var report = new WindowSnapshot
        {
            Id = Guid.NewGuid(), SessionSnapshotId = snapshot.Id, ProjectSpaceId = Guid.NewGuid(), AdapterId = "generic",
            LogicalWindowKey = "generic|report", ProcessName = "report", WindowTitle = "Relatório", WindowsDesktopGuid = Guid.NewGuid()
        };
        // Without this branch the plan holds only the editor, so no row needs a new desktop.
        if (withMissingDesktop)
        {
            await graph.ProjectSpaces.UpsertAsync(new ProjectSpace { Id = report.ProjectSpaceId, Name = "Projeto B" });
            snapshot.WindowSnapshots.Add(report);
        }

        var session = new RestorePreviewSession(await graph.Restore.PlanAsync(snapshot));
        // First() is the editor because the capture saw only that window; the report id is
        // returned even when it is not in the plan.
        return (session, snapshot.WindowSnapshots.First().Id, report.Id);
    }

    [Fact]
    public async Task Preview_rows_follow_the_plan_and_toggling_a_row_updates_plan_counters_and_warning()
    {
        var (session, editor, report) = await PreviewAsync(withMissingDesktop: true);

        var rows = session.Rows.ToDictionary(r => r.WindowSnapshotId);
        Assert.Equal(("notas.txt - Editor", "Genérico", "Reutilizar, Mover, Redimensionar, Estado", "Projeto A"),
            (rows[editor].Title, rows[editor].AdapterLabel, rows[editor].ActionLabel, rows[editor].DesktopLabel));
        Assert.StartsWith("Criar área", rows[report].ActionLabel);
        // Order is Reused, CreateDesktop, Ignored, RequireUser; the report counts both as creating
        // a desktop and as needing the user.
        Assert.Equal((1, 1, 0, 1), (session.Counters.Reused, session.Counters.CreateDesktop, session.Counters.Ignored, session.Counters.RequireUser));
        Assert.Null(session.ConsistencyWarning);

        // Returns true because a row with that id exists.
        Assert.True(session.SetEnabled(report, false));
        Assert.False(session.Plan.Items.Single(i => i.WindowSnapshotId == report).Enabled);
        // Disabling the report moves it out of CreateDesktop and RequireUser and into Ignored.
        Assert.Equal((1, 0, 1, 0), (session.Counters.Reused, session.Counters.CreateDesktop, session.Counters.Ignored, session.Counters.RequireUser));
        Assert.StartsWith("Todas as janelas que exigiriam criar uma área virtual foram desmarcadas", session.ConsistencyWarning);
        // An id with no row returns false and changes nothing.
        Assert.False(session.SetEnabled(Guid.NewGuid(), false));
    }

    /// <summary>With every row unchecked the desktop warning wins over the empty-selection one.</summary>
    [Theory]
    [InlineData(true, "Todas as janelas que exigiriam criar uma área virtual foram desmarcadas — nenhuma área nova será criada na execução.")]
    [InlineData(false, "Nenhuma ação selecionada. Confirmar não moverá nem iniciará janelas.")]
    public async Task Unchecking_every_row_warns(bool withMissingDesktop, string warning)
    {
        var (session, _, _) = await PreviewAsync(withMissingDesktop);

        // Iterates a copy of the rows while each one is disabled in turn.
        foreach (var row in session.Rows.ToList())
            session.SetEnabled(row.WindowSnapshotId, false);

        Assert.Equal(warning, session.ConsistencyWarning);
    }
}
