/*
 * Checks how the boundary repository picks the newest confirmed boundary not yet consumed.
 * Provisional boundaries are skipped, and the repository falls back to older ones as newer ones
 * are marked consumed.
 */
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Tests.Sqlite;

public sealed class SessionBoundaryRepositoryTests
{
    [Fact]
    public async Task Latest_unconsumed_confirmed_boundary_skips_consumed_and_unconfirmed_ones()
    {
        var repository = new SessionBoundaryRepository(TestDatabase.Create());
        var t0 = DateTimeOffset.UtcNow.AddHours(-1);
        // Only Confirmed boundaries get a ConfirmedAt. The provisional one at +20 minutes is the
        // newest, yet it must never be chosen.
        SessionBoundary Boundary(SessionBoundaryKind kind, int minutes) => new()
        {
            Id = Guid.NewGuid(), Kind = kind, CreatedAt = t0.AddMinutes(minutes), SnapshotId = Guid.NewGuid(), Reason = "Logoff",
            ConfirmedAt = kind == SessionBoundaryKind.Confirmed ? t0.AddMinutes(minutes) : null
        };
        var older = Boundary(SessionBoundaryKind.Confirmed, 0);
        var newer = Boundary(SessionBoundaryKind.Confirmed, 10);
        var provisional = Boundary(SessionBoundaryKind.Provisional, 20);
        foreach (var b in new[] { older, newer, provisional })
            await repository.UpsertAsync(b);

        Assert.Equivalent(newer, await repository.GetLatestUnconsumedConfirmedAsync(), strict: true);

        var consumedAt = DateTimeOffset.UtcNow;
        await repository.MarkConsumedAsync(newer.Id, consumedAt);
        Assert.Equal(consumedAt, (await repository.GetByIdAsync(newer.Id))!.ConsumedAt);
        // With newer consumed, the older confirmed boundary becomes the answer.
        Assert.Equal(older.Id, (await repository.GetLatestUnconsumedConfirmedAsync())!.Id);

        older.ConsumedAt = consumedAt;
        await repository.UpsertAsync(older);
        // Setting ConsumedAt through a plain upsert also counts, so with both confirmed boundaries
        // consumed nothing is returned.
        Assert.Null(await repository.GetLatestUnconsumedConfirmedAsync());
    }
}
