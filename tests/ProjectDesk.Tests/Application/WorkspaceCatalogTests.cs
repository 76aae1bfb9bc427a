/*
 * Checks how WorkspaceCatalog turns stored project spaces, the latest saved snapshot and the live
 * virtual desktops into workspace cards, and how it carries a workspace through rename, soft
 * delete, recovery and purge. Each test builds its own TestGraph and seeds it through a capture or
 * directly through the repositories, then reads the cards back with ListActiveAsync or
 * ListDeletedAsync. A card's health depends on whether its saved desktop binding still resolves
 * and on whether the snapshot holds any window for it. Renaming is refused while a workspace is
 * soft-deleted, and the global space cannot be soft-deleted.
 */
using ProjectDesk.Application.Workspaces;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Tests.Application;

public sealed class WorkspaceCatalogTests
{
    [Fact]
    public async Task Captured_desktops_become_workspace_cards_with_their_health()
    {
        // A new graph per test, so no desktops, spaces or snapshots carry over between tests.
        var graph = new TestGraph();
        var deskA = graph.Desktops.AddDesktop("Projeto A");
        // "Projeto B" gets no window, so its card must report Partial with the empty-snapshot
        // detail instead of Healthy.
        graph.Desktops.AddDesktop("Projeto B");
        graph.Windows.Add(0x100, "notas.txt - Editor", "editor", "C:/Apps/editor.exe");
        graph.Desktops.PutWindow(0x100, deskA.Id);
        // The manual capture records window 0x100 on "Projeto A"; that saved snapshot is what
        // gives the first card its count of 1.
        await graph.Capture.CaptureOnceAsync(isAutomatic: false);

        var cards = await new WorkspaceCatalog(graph.ProjectSpaces, graph.Snapshots, graph.Desktops).ListActiveAsync();

        // A sequence comparison, so the cards must also come back in the order the desktops were
        // added: name, window count, health, label, detail and bound desktop name.
        Assert.Equal(
        [
            ("Projeto A", 1, WorkspaceHealth.Healthy, "Saudável", null, "Projeto A"),
            ("Projeto B", 0, WorkspaceHealth.Partial, "Parcial", "Nenhuma janela deste workspace no último snapshot.", "Projeto B"),
        ], cards.Select(c => (c.Name, c.WindowCount, c.Health, c.HealthLabel, c.HealthDetail, c.BoundDesktopName)));
    }

    /// <summary>
    /// Rows: a renamed desktop that kept its GUID is Partial and shows the live name; a new GUID
    /// with the same name is Partial; neither matching is Incompatible and falls back to the name
    /// saved in the binding.
    /// </summary>
    [Theory]
    [InlineData("Renomeado", true, WorkspaceHealth.Partial, "Renomeado", "Nome da área divergiu do binding salvo.")]
    [InlineData("Projeto", false, WorkspaceHealth.Partial, "Projeto", "GUID da área mudou; o nome ainda casa.")]
    [InlineData("Outro", false, WorkspaceHealth.Incompatible, "Projeto", "Área virtual não encontrada no Windows. A restauração pode criar uma nova.")]
    public async Task Bound_desktop_is_found_by_guid_then_by_name(string liveName, bool sameGuid, WorkspaceHealth health, string shown, string detail)
    {
        var graph = new TestGraph();
        // The binding saves boundGuid and the name "Projeto"; the live desktop reuses that GUID
        // only when sameGuid is true, and otherwise gets null from the test.
        var (space, boundGuid) = (new ProjectSpace { Id = Guid.NewGuid(), Name = "Projeto" }, Guid.NewGuid());
        await graph.ProjectSpaces.UpsertAsync(space);
        await graph.ProjectSpaces.UpsertBindingAsync(new DesktopBinding
            { Id = Guid.NewGuid(), ProjectSpaceId = space.Id, WindowsDesktopGuid = boundGuid, WindowsDesktopName = "Projeto" });
        graph.Desktops.AddDesktop(liveName, sameGuid ? boundGuid : null);
        // A hand-built snapshot with one window in the space, so the card is not Partial for being
        // empty and its health reflects only how the binding was resolved.
        var snapshot = new SessionSnapshot { Id = Guid.NewGuid(), CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
        snapshot.WindowSnapshots.Add(new WindowSnapshot
            { Id = Guid.NewGuid(), ProjectSpaceId = space.Id, AdapterId = "generic", LogicalWindowKey = "generic|app", WindowTitle = "App" });
        await graph.Snapshots.SaveCurrentStateAsync(snapshot);

        // One stored space yields exactly one active card.
        var card = Assert.Single(await new WorkspaceCatalog(graph.ProjectSpaces, graph.Snapshots, graph.Desktops).ListActiveAsync());

        Assert.Equal((health, shown, detail), (card.Health, card.BoundDesktopName, card.HealthDetail));
    }

    [Fact]
    public async Task Workspace_is_renamed_soft_deleted_recovered_and_purged_but_global_is_never_deleted()
    {
        var graph = new TestGraph();
        var catalog = new WorkspaceCatalog(graph.ProjectSpaces, graph.Snapshots, graph.Desktops);
        var space = new ProjectSpace { Id = Guid.NewGuid(), Name = "Projeto" };
        var global = new ProjectSpace { Id = Guid.NewGuid(), Name = "Global", IsGlobalSpace = true };
        await graph.ProjectSpaces.UpsertAsync(space);
        await graph.ProjectSpaces.UpsertAsync(global);

        // The name is padded with spaces; the card later reads "Cliente X", so the rename stores
        // it trimmed.
        await catalog.RenameAsync(space.Id, "  Cliente X ");
        // After a soft delete the space leaves the active list and shows up in the deleted list as
        // Incompatible, labelled "Excluído".
        await catalog.SoftDeleteAsync(space.Id);
        Assert.Empty(await catalog.ListActiveAsync());
        var deleted = Assert.Single(await catalog.ListDeletedAsync());
        Assert.Equal(("Cliente X", WorkspaceHealth.Incompatible, "Excluído"), (deleted.Name, deleted.Health, deleted.HealthLabel));
        // Renaming a soft-deleted workspace throws, with the recover-first message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.RenameAsync(space.Id, "Outro"));
        Assert.Equal("Recupere o workspace antes de renomear.", refused.Message);

        // Recovery brings the workspace back under the name it was given before it was deleted.
        await catalog.UndeleteAsync(space.Id);
        Assert.Equal("Cliente X", Assert.Single(await catalog.ListActiveAsync()).Name);
        // Purge removes the row outright, so the lookup by id returns null; here it runs on an
        // active workspace.
        await catalog.PurgeAsync(space.Id);
        Assert.Null(await graph.ProjectSpaces.GetByIdAsync(space.Id));

        // Soft-deleting the global space throws, and its stored row stays not deleted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.SoftDeleteAsync(global.Id));
        Assert.False((await graph.ProjectSpaces.GetByIdAsync(global.Id))!.IsDeleted);
    }
}
