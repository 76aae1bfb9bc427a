/*
 * Checks that activating a layout intent leaves only the newest one active and that its entries
 * round-trip field for field. It also checks which snapshots count as protected: the intent's own
 * snapshot and any snapshot owning a window its entries point at. It then updates one entry's
 * resolution fields and reads them back.
 */
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Tests.Sqlite;

public sealed class LayoutIntentRepositoryTests
{
    /// <summary>
    /// Builds an intent with one entry per window id. Each entry gets a random project space and
    /// the same key and adapter, so entries differ only by their ids.
    /// </summary>
    private static LayoutIntent NewIntent(Guid snapshotId, params Guid[] windowIds) => new()
    {
        Id = Guid.NewGuid(),
        SnapshotId = snapshotId,
        CreatedAt = DateTimeOffset.UtcNow,
        Source = LayoutIntentSource.AutoAdopt,
        Entries = windowIds.Select(w => new LayoutIntentEntry
        {
            Id = Guid.NewGuid(), WindowSnapshotId = w, ProjectSpaceId = Guid.NewGuid(), ArmedAt = DateTimeOffset.UtcNow,
            LogicalWindowKey = "key", AdapterId = "generic"
        }).ToList()
    };

    [Fact]
    public async Task Activation_supersedes_the_previous_intent_and_protects_its_snapshots()
    {
        var connections = TestDatabase.Create();
        var snapshots = new SnapshotRepository(connections);
        var repository = new LayoutIntentRepository(connections);
        var baseline = new SessionSnapshot { Id = Guid.NewGuid(), CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
        // A carried entry points at a window of another (older) snapshot.
        var carried = new SessionSnapshot { Id = Guid.NewGuid(), CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
        var carriedWindow = new WindowSnapshot { Id = Guid.NewGuid(), LogicalWindowKey = "old", AdapterId = "generic" };
        carried.WindowSnapshots.Add(carriedWindow);
        await snapshots.SaveCurrentStateAsync(baseline);
        await snapshots.SaveCurrentStateAsync(carried);

        Assert.Null(await repository.GetActiveAsync());
        // This intent's snapshot id was never saved, and it does not appear in the protected set
        // later, so a superseded intent protects nothing.
        var first = NewIntent(Guid.NewGuid(), Guid.NewGuid());
        await repository.ActivateAsync(first);
        // One entry points at a random id with no saved window, and the other at carriedWindow,
        // which belongs to the carried snapshot. The protected set must therefore be baseline.Id
        // plus carried.Id.
        var second = NewIntent(baseline.Id, Guid.NewGuid(), carriedWindow.Id);
        await repository.ActivateAsync(second);

        var active = await repository.GetActiveAsync();
        Assert.Equal(second.Id, active!.Id);
        Assert.True(active.IsActive);
        Assert.Equivalent(second.Entries, active.Entries, strict: true);
        // Sorting both sides makes the check independent of the repository's row order.
        Assert.Equal(new[] { baseline.Id, carried.Id }.Order(), (await repository.GetProtectedSnapshotIdsAsync()).Order());

        var entry = second.Entries.First();
        entry.State = LayoutEntryState.Fulfilled;
        entry.ResolvedAt = DateTimeOffset.UtcNow;
        entry.MatchedHwnd = 0x5000;
        entry.Note = "ok";
        // UpdateEntriesAsync must persist State, ResolvedAt, MatchedHwnd and Note; the strict
        // equivalence below fails if any of them is lost.
        await repository.UpdateEntriesAsync([entry]);
        Assert.Equivalent(entry, (await repository.GetActiveAsync())!.Entries.First(), strict: true);
    }
}
