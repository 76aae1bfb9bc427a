/*
 * Walks a project space through its life in the repository: insert and rename by upsert, listing,
 * soft delete, undelete, desktop bindings and hard delete. Soft-deleted spaces drop out of the
 * default list but stay visible with includeDeleted. A hard delete also removes the space's
 * bindings.
 */
using ProjectDesk.Domain.Entities;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Tests.Sqlite;

public sealed class ProjectSpaceRepositoryTests
{
    [Fact]
    public async Task Deleted_spaces_are_hidden_until_undeleted_and_purge_drops_bindings()
    {
        var repository = new ProjectSpaceRepository(TestDatabase.Create());
        var now = DateTimeOffset.UtcNow;
        var work = new ProjectSpace { Id = Guid.NewGuid(), Name = "Trabalho", SortOrder = 1, AccentColor = "#ff8800", CreatedAt = now, UpdatedAt = now };
        var home = new ProjectSpace { Id = Guid.NewGuid(), Name = "Casa", SortOrder = 0, IsEnabled = false, CreatedAt = now, UpdatedAt = now };
        await repository.UpsertAsync(work);
        await repository.UpsertAsync(home);
        work.Name = "Trabalho 2";
        await repository.UpsertAsync(work);

        Assert.Equivalent(work, await repository.GetByIdAsync(work.Id), strict: true);
        // Home, with SortOrder 0, comes before work, with SortOrder 1, even though it was inserted
        // second. The disabled home space is still listed.
        Assert.Equal(new[] { home.Id, work.Id }, (await repository.ListAsync()).Select(s => s.Id));

        await repository.SoftDeleteAsync(work.Id);
        Assert.Equal(new[] { home.Id }, (await repository.ListAsync(CancellationToken.None)).Select(s => s.Id));
        // With includeDeleted the soft-deleted row comes back with its flag and deletion time set.
        var deleted = (await repository.ListAsync(includeDeleted: true, CancellationToken.None)).Single(s => s.Id == work.Id);
        Assert.True(deleted.IsDeleted);
        Assert.NotNull(deleted.DeletedAt);

        await repository.UndeleteAsync(work.Id);
        var restored = await repository.GetByIdAsync(work.Id);
        Assert.False(restored!.IsDeleted);
        Assert.Null(restored.DeletedAt);

        var binding = new DesktopBinding { Id = Guid.NewGuid(), ProjectSpaceId = work.Id, WindowsDesktopGuid = Guid.NewGuid(), WindowsDesktopName = "Trabalho", LastSeenAt = now };
        await repository.UpsertBindingAsync(binding);
        binding.WindowsDesktopOrder = 2;
        // The same binding id is written again with an order and a null desktop guid, and the
        // stored row must take both, null included.
        binding.WindowsDesktopGuid = null;
        await repository.UpsertBindingAsync(binding);
        Assert.Equivalent(new[] { binding }, await repository.ListBindingsAsync(cancellationToken: CancellationToken.None), strict: true);

        await repository.DeleteAsync(work.Id);
        Assert.Null(await repository.GetByIdAsync(work.Id));
        Assert.Empty(await repository.ListBindingsAsync());
        // Only home remains even with deleted rows included, so DeleteAsync removes the row rather
        // than marking it.
        Assert.Single(await repository.ListAsync(includeDeleted: true));
    }
}
