/*
 * Stores layout intents and their entries in SQLite, with each method opening and disposing its
 * own connection from the factory. ActivateAsync writes an intent and makes it the only active
 * one, GetActiveAsync reads it back with its entries, UpdateEntriesAsync saves how each entry
 * resolved, and GetProtectedSnapshotIdsAsync reports which snapshots the active intent still
 * depends on. The two writers each run inside one transaction.
 */
using Microsoft.Data.Sqlite;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>Layout intents and their entries; at most one intent is active.</summary>
public sealed class LayoutIntentRepository(SqliteConnectionFactory connections)
{
    /// <summary>The active intent with its entries, or null when none is active.</summary>
    public async Task<LayoutIntent?> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        // If several rows were active, the newest by CreatedAt would win.
        var intent = (await connection.QueryAsync<LayoutIntent>(
                "SELECT * FROM LayoutIntents WHERE IsActive = 1 ORDER BY CreatedAt DESC LIMIT 1;", cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault();
        // With no active intent, null is returned and no entry query runs.
        if (intent is not null)
        {
            // ActivateAsync deletes this intent's entries before inserting them again, so rowid
            // order matches the order of intent.Entries at activation.
            intent.Entries = await connection.QueryAsync<LayoutIntentEntry>(
                    "SELECT * FROM LayoutIntentEntries WHERE LayoutIntentId = $id ORDER BY rowid;", cancellationToken, ("$id", intent.Id))
                .ConfigureAwait(false);
        }
        return intent;
    }

    /// <summary>
    /// Snapshots the active intent depends on: its baseline and the snapshots holding its entries'
    /// windows. History pruning keeps them.
    /// </summary>
    public async Task<IEnumerable<Guid>> GetProtectedSnapshotIdsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = connections.OpenConnection();
        // UNION returns each id once, even when the baseline snapshot also holds some of the
        // entries' windows.
        return await connection.QueryGuidsAsync(
                """
                SELECT SnapshotId FROM LayoutIntents WHERE IsActive = 1
                UNION
                SELECT w.SessionSnapshotId FROM LayoutIntentEntries e
                JOIN LayoutIntents i ON i.Id = e.LayoutIntentId
                JOIN WindowSnapshots w ON w.Id = e.WindowSnapshotId
                WHERE i.IsActive = 1;
                """, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// In one transaction: every other intent becomes inactive (kept for evidence), then this
    /// intent is stored active with its entries.
    /// </summary>
    public async Task ActivateAsync(LayoutIntent intent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(intent);
        await using var connection = connections.OpenConnection();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Deleting the intent's old entries first means entries the caller dropped from
        // intent.Entries do not remain after a reactivation.
        await connection.ExecuteAsync(transaction,
                "UPDATE LayoutIntents SET IsActive = 0 WHERE Id <> $id; DELETE FROM LayoutIntentEntries WHERE LayoutIntentId = $id;",
                cancellationToken, ("$id", intent.Id))
            .ConfigureAwait(false);
        // This is set before the upsert so the stored row is active. The caller's object is
        // changed too.
        intent.IsActive = true;
        await connection.UpsertAsync(transaction, "LayoutIntents", intent, cancellationToken).ConfigureAwait(false);
        foreach (var entry in intent.Entries)
        {
            // Every entry is tied to this intent, whatever LayoutIntentId the caller gave it.
            entry.LayoutIntentId = intent.Id;
            await connection.UpsertAsync(transaction, "LayoutIntentEntries", entry, cancellationToken).ConfigureAwait(false);
        }

        // If an exception skips this commit, disposing the transaction rolls back the deactivation
        // and the deleted entries.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Persists State, ResolvedAt, MatchedHwnd and Note of existing entries, by Id.</summary>
    public async Task UpdateEntriesAsync(IEnumerable<LayoutIntentEntry> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        await using var connection = connections.OpenConnection();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // An entry whose Id has no row matches nothing in the UPDATE.
        foreach (var entry in entries)
        {
            await connection.ExecuteAsync(transaction,
                    "UPDATE LayoutIntentEntries SET State = $state, ResolvedAt = $resolvedAt, MatchedHwnd = $hwnd, Note = $note WHERE Id = $id;",
                    cancellationToken,
                    ("$id", entry.Id), ("$state", entry.State), ("$resolvedAt", entry.ResolvedAt), ("$hwnd", entry.MatchedHwnd), ("$note", entry.Note))
                .ConfigureAwait(false);
        }
        // A single commit for all entries: either every entry's update is saved or none is.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
