/*
 * Tests the local-data maintenance paths over a migrated database in a fresh folder: pruning
 * snapshot history, clearing snapshots the active layout does not protect, deleting the
 * browser-state file, and exporting the data folder as a zip. Each test builds its own TestGraph,
 * stores snapshots through it and activates a layout where protection matters. It then checks both
 * the returned counts and what the repositories read back. The export test also reopens the zipped
 * database copy over a separate SQLite connection to confirm it holds the stored rows.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace ProjectDesk.Tests.Application;

public sealed class LocalDataTests
{
    /// <summary>
    /// Set once when the class is first used, so every timestamp in a test is an offset from the
    /// same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public async Task History_pruning_drops_old_snapshots_but_keeps_protected_ones_and_the_latest_healthy()
    {
        var graph = new TestGraph();
        // Oldest first, far outside the retention days; s[0] holds the layout, s[1] and s[2] are healthy.
        var s = new List<ProjectDesk.Domain.Entities.SessionSnapshot>();
        for (var i = 0; i < 8; i++)
            s.Add(await graph.SaveSnapshotAsync(Now.AddDays(-400).AddMinutes(i), healthy: i is 1 or 2, "w" + i));
        // The layout has no entries, so only its baseline s[0] is protected; that alone keeps the
        // oldest snapshot from being pruned.
        await graph.ActivateLayoutAsync(s[0].Id);

        // The five newest are the richest (ties by time) and s[2] is the latest healthy, so only
        // the older healthy s[1] is left to delete.
        Assert.Equal(1, await graph.History(recentCount: 1, retentionDays: 1).PruneAsync());

        var left = (await graph.Snapshots.ListHistoryAsync()).Select(h => h.Id).ToHashSet();
        // The expected set is all eight ids except s[1]; comparing sets ignores the order the
        // history is listed in.
        Assert.Equal(s.Where((_, i) => i != 1).Select(x => x.Id).ToHashSet(), left);
        // The window row of s[1] must be gone too, so pruning removes a snapshot's windows along
        // with it.
        Assert.Null(await graph.Snapshots.GetWindowByIdAsync(s[1].WindowSnapshots.First().Id));
    }

    [Fact]
    public async Task Clear_snapshots_keeps_only_what_the_active_layout_protects()
    {
        var graph = new TestGraph();
        var baseline = await graph.SaveSnapshotAsync(Now.AddHours(-3), true, "a");
        var carried = await graph.SaveSnapshotAsync(Now.AddHours(-2), false, "b");
        var loose = await graph.SaveSnapshotAsync(Now.AddHours(-1), true, "c");
        // The baseline is protected as the layout's snapshot and carried through its window being
        // a layout entry; loose has neither, and being healthy does not save it.
        await graph.ActivateLayoutAsync(baseline.Id, carried.WindowSnapshots.First().Id);

        // The second call finds nothing left to remove and returns 0, so clearing can be repeated.
        Assert.Equal(1, await graph.LocalData.ClearUnprotectedSnapshotsAsync());
        Assert.Equal(0, await graph.LocalData.ClearUnprotectedSnapshotsAsync());

        // The expected order is newer first: carried (two hours ago) before baseline (three hours
        // ago).
        Assert.Equal(new[] { carried.Id, baseline.Id }, (await graph.Snapshots.ListHistoryAsync()).Select(h => h.Id));
        Assert.Null(await graph.Snapshots.GetWindowByIdAsync(loose.WindowSnapshots.First().Id));
        Assert.NotNull(await graph.Snapshots.GetWindowByIdAsync(carried.WindowSnapshots.First().Id));
    }

    [Fact]
    public void Clear_browser_state_deletes_the_file_beside_the_data_once()
    {
        var graph = new TestGraph();
        var file = Path.Combine(graph.Folder, "browser-state.json");
        // The file sits directly in the data folder under the name the maintenance code looks for.
        File.WriteAllText(file, "[]");

        Assert.True(graph.LocalData.ClearBrowserState());
        Assert.False(File.Exists(file));
        // With the file already gone the second call reports false rather than failing.
        Assert.False(graph.LocalData.ClearBrowserState());
    }

    [Fact]
    public async Task Export_zips_the_data_folder_with_redacted_logs_and_diagnostics()
    {
        var graph = new TestGraph();
        // One non-healthy snapshot with two windows: a long document title and the short title
        // "Notas".
        await graph.SaveSnapshotAsync(Now, false, "Proposta comercial ACME revisão final.docx", "Notas");
        File.WriteAllText(Path.Combine(graph.Folder, "settings.json"), "{\"Theme\":1}");
        Directory.CreateDirectory(Path.Combine(graph.Folder, "logs"));
        // The log line holds a filesystem path and a URL, both of which the export must hide.
        File.WriteAllText(Path.Combine(graph.Folder, "logs", "projectdesk-20250310.log"), @"opened C:\Users\ana\plano.txt from https://intra.acme/x" + "\n");

        var path = await graph.LocalData.ExportZipAsync();

        Assert.StartsWith(Path.Combine(graph.Folder, "exports"), path);
        // The database is extracted into a separate folder so the check never opens the live data
        // file.
        var copy = Path.Combine(TestEnvironment.NewFolder(), "copy.db");
        using (var zip = ZipFile.OpenRead(path))
        {
            // Names are sorted so archive order does not matter; the exports folder itself does
            // not appear among the entries.
            Assert.Equal(new[] { "diagnostics.txt", "logs/projectdesk-20250310.log", "projectdesk.db", "settings.json" },
                zip.Entries.Select(e => e.FullName).Order());
            Assert.Equal(@"opened [path] from [url]", Read(zip, "logs/projectdesk-20250310.log").Trim());
            // Diagnostics are tab-separated with a header row; the long title is cut after its
            // first word and marked, while the short title is replaced entirely.
            Assert.Equal(new[] { "adapter\tprocess\ttitle", "generic\tapp\tProposta…[redigido]", "generic\tapp\t[título]" },
                Read(zip, "diagnostics.txt").TrimEnd().Split(Environment.NewLine));
            Assert.Equal("{\"Theme\":1}", Read(zip, "settings.json"));
            zip.GetEntry("projectdesk.db")!.ExtractToFile(copy);
        }

        // With pooling off, disposing the connection closes the copied file instead of leaving it
        // held by a pool.
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Pooling = false }.ToString());
        connection.Open();
        await using var count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM WindowSnapshots;";
        // SQLite returns COUNT(*) as a 64-bit integer, hence 2L for the snapshot's two windows.
        Assert.Equal(2L, await count.ExecuteScalarAsync());
    }

    /// <summary>
    /// Reads a whole zip entry as text; the null-forgiving operator means a missing entry fails the
    /// test at once.
    /// </summary>
    private static string Read(ZipArchive zip, string name)
    {
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }
}
