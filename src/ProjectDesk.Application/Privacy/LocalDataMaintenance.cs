using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Application.Privacy;

/// <summary>
/// The privacy actions on the local data folder (the folder holding the database, settings, logs
/// and browser-state.json): open it, export it, clear snapshot history, clear browser state.
/// </summary>
public sealed class LocalDataMaintenance(SqliteConnectionFactory connections, LayoutIntentRepository layouts)
{
    /// <summary>The Chromium state file (BrowserWindowStateStore.StorePath in ProjectDesk.Adapters.Chromium), beside the database.</summary>
    private const string BrowserStateFileName = "browser-state.json";
    private const string ExportFolderName = "exports";

    private string DataFolder => Path.GetDirectoryName(Path.GetFullPath(connections.DatabasePath))!;

    /// <summary>Opens the data folder in Explorer.</summary>
    public void OpenDataFolder()
    {
        using var _ = Process.Start(new ProcessStartInfo(DataFolder) { UseShellExecute = true });
    }

    /// <summary>
    /// Writes a zip of the data folder under its exports folder and returns its path: a consistent
    /// copy of the database and the other files as they are, except log lines, which pass through
    /// <see cref="DiagnosticRedactor.Redact"/>, plus a diagnostics.txt of the latest snapshot's
    /// windows with titles passed through <see cref="DiagnosticRedactor.RedactTitle"/>.
    /// </summary>
    public Task<string> ExportZipAsync() => Task.Run(() =>
    {
        var folder = DataFolder;
        var exports = Path.Combine(folder, ExportFolderName);
        Directory.CreateDirectory(exports);
        var zipPath = Path.Combine(exports, $"projectdesk-export-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        var databaseName = Path.GetFileName(connections.DatabasePath);
        var databaseCopy = Path.Combine(Path.GetTempPath(), $"projectdesk-export-{Guid.NewGuid():N}.db");
        try
        {
            using (var source = connections.OpenConnection())
            {
                // The backup API copies a consistent database even while the app writes to it.
                using (var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseCopy, Pooling = false }.ToString()))
                {
                    copy.Open();
                    source.BackupDatabase(copy);
                }

                using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                zip.CreateEntryFromFile(databaseCopy, databaseName);
                WriteLines(zip, "diagnostics.txt", DiagnosticLines(source));
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    var name = Path.GetRelativePath(folder, file).Replace('\\', '/');
                    // The live database (with its journal files) is in the zip as the copy above.
                    if (name.StartsWith(ExportFolderName + "/", StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(file).StartsWith(databaseName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Log files stay open for writing by the logger, hence the shared read.
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    if (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                    {
                        using var reader = new StreamReader(stream);
                        WriteLines(zip, name, ReadLines(reader).Select(DiagnosticRedactor.Redact));
                    }
                    else
                    {
                        using var entry = zip.CreateEntry(name).Open();
                        stream.CopyTo(entry);
                    }
                }
            }

            return zipPath;
        }
        finally
        {
            File.Delete(databaseCopy);
        }
    });

    /// <summary>
    /// Deletes every snapshot the active layout does not protect, with its window and monitor rows,
    /// in one transaction. Returns how many were deleted.
    /// </summary>
    public async Task<int> ClearUnprotectedSnapshotsAsync()
    {
        var protectedIds = (await layouts.GetProtectedSnapshotIdsAsync().ConfigureAwait(false)).ToHashSet();
        await using var connection = connections.OpenConnection();
        var discard = new List<string>();
        await using (var select = connection.CreateCommand())
        {
            select.CommandText = "SELECT Id FROM SessionSnapshots;";
            await using var reader = await select.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                if (!protectedIds.Contains(Guid.Parse(reader.GetString(0))))
                    discard.Add(reader.GetString(0));
            }
        }

        if (discard.Count == 0)
            return 0;

        // The same deletes as SnapshotHistoryPolicy: child rows before the session row.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);
        await using var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = """
            DELETE FROM WindowSnapshots WHERE SessionSnapshotId = $id;
            DELETE FROM MonitorSnapshots WHERE SessionSnapshotId = $id;
            DELETE FROM SessionSnapshots WHERE Id = $id;
            """;
        var id = delete.Parameters.Add("$id", SqliteType.Text);
        foreach (var snapshotId in discard)
        {
            id.Value = snapshotId;
            await delete.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
        return discard.Count;
    }

    /// <summary>
    /// Deletes browser-state.json; false when there was none. The running store finds its file gone
    /// and empties itself, until the extension reports again.
    /// </summary>
    public bool ClearBrowserState()
    {
        var path = Path.Combine(DataFolder, BrowserStateFileName);
        if (!File.Exists(path))
            return false;
        File.Delete(path);
        return true;
    }

    /// <summary>One tab-separated line per window of the latest snapshot: adapter, process, redacted title.</summary>
    private static IEnumerable<string> DiagnosticLines(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT AdapterId, ProcessName, WindowTitle FROM WindowSnapshots
            WHERE SessionSnapshotId = (SELECT Id FROM SessionSnapshots ORDER BY UpdatedAt DESC LIMIT 1)
            ORDER BY ZOrderIndex;
            """;
        using var reader = command.ExecuteReader();
        var lines = new List<string> { "adapter\tprocess\ttitle" };
        while (reader.Read())
        {
            lines.Add(string.Join('\t',
                reader.GetString(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                DiagnosticRedactor.RedactTitle(reader.IsDBNull(2) ? null : reader.GetString(2))));
        }
        return lines;
    }

    private static IEnumerable<string> ReadLines(StreamReader reader)
    {
        while (reader.ReadLine() is { } line)
            yield return line;
    }

    private static void WriteLines(ZipArchive zip, string name, IEnumerable<string> lines)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        foreach (var line in lines)
            writer.WriteLine(line);
    }
}
