/*
 * Creates the SQLite tables and indexes for snapshots, windows, monitors, project spaces, desktop
 * bindings, restore runs, layout intents, placement and routing memory, session boundaries and
 * topology profiles. It does this by running one multi-statement script on a connection from the
 * shared factory. Because each statement is conditional, a table that already exists keeps its
 * current columns. Changing a CREATE TABLE here therefore only shapes databases created after the
 * change. Migrate is meant to run before any repository reads or writes these tables.
 */
namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>
/// Owns the schema: one table per persisted entity, columns named after its properties, Guid ids
/// as TEXT. Every table is created only if missing, so running it at each start is safe.
/// </summary>
public sealed class MigrationRunner(SqliteConnectionFactory connections)
{
    /// <summary>
    /// Keys carry the main rules. PlacementVariants has a composite primary key, so each window key
    /// holds at most one variant per topology profile. PlacementMemory and WindowRoutingMemory are
    /// keyed by LogicalWindowKey alone, so each holds one row per window key. IdentityHash is
    /// UNIQUE, so inserting a second profile with the same hash fails. Links such as
    /// SessionSnapshotId are plain TEXT columns with no FOREIGN KEY clause, so the database does
    /// not tie child rows to a parent. The SessionSnapshotId indexes serve loading a snapshot's
    /// windows and monitors, and the UpdatedAt index serves ordering snapshots by recency.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS SessionSnapshots (
            Id TEXT PRIMARY KEY, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, WindowsBuild TEXT NOT NULL,
            Status INTEGER NOT NULL, MonitorTopologyHash TEXT, IsAutomatic INTEGER NOT NULL, IsHealthy INTEGER NOT NULL,
            RestoreSourceSnapshotId TEXT, CaptureQuality INTEGER, CaptureRole INTEGER, QualityReasonsJson TEXT);
        CREATE INDEX IF NOT EXISTS IX_SessionSnapshots_UpdatedAt ON SessionSnapshots (UpdatedAt);

        CREATE TABLE IF NOT EXISTS WindowSnapshots (
            Id TEXT PRIMARY KEY, SessionSnapshotId TEXT NOT NULL, ProjectSpaceId TEXT NOT NULL, AdapterId TEXT NOT NULL,
            LogicalWindowKey TEXT NOT NULL, ExecutablePath TEXT, ProcessName TEXT, WindowClass TEXT, WindowTitle TEXT,
            ContentType TEXT, ContentKey TEXT, ContentPayloadJson TEXT, WindowsDesktopGuid TEXT, MonitorKey TEXT,
            StableMonitorId TEXT, LeftPosition INTEGER, TopPosition INTEGER, Width INTEGER, Height INTEGER,
            RelativeLeft REAL, RelativeTop REAL, RelativeWidth REAL, RelativeHeight REAL,
            NormalLeft INTEGER, NormalTop INTEGER, NormalWidth INTEGER, NormalHeight INTEGER, ShowCommand INTEGER,
            IsMaximized INTEGER NOT NULL, IsMinimized INTEGER NOT NULL, IsGlobal INTEGER NOT NULL, ZOrderIndex INTEGER,
            RestorePriority INTEGER NOT NULL, LastSeenAt TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS IX_WindowSnapshots_SessionSnapshotId ON WindowSnapshots (SessionSnapshotId);

        CREATE TABLE IF NOT EXISTS MonitorSnapshots (
            Id TEXT PRIMARY KEY, SessionSnapshotId TEXT NOT NULL, MonitorKey TEXT NOT NULL, DevicePath TEXT,
            DeviceInstanceId TEXT, StableMonitorId TEXT, FriendlyName TEXT, Manufacturer TEXT, Model TEXT,
            SerialNumber TEXT, EdidHash TEXT, ConnectorId TEXT, OrientationDegrees INTEGER,
            IsWeakIdentity INTEGER NOT NULL, IsPrimary INTEGER NOT NULL, LeftPosition INTEGER NOT NULL,
            TopPosition INTEGER NOT NULL, Width INTEGER NOT NULL, Height INTEGER NOT NULL, WorkLeft INTEGER NOT NULL,
            WorkTop INTEGER NOT NULL, WorkWidth INTEGER NOT NULL, WorkHeight INTEGER NOT NULL, DpiX INTEGER, DpiY INTEGER);
        CREATE INDEX IF NOT EXISTS IX_MonitorSnapshots_SessionSnapshotId ON MonitorSnapshots (SessionSnapshotId);

        CREATE TABLE IF NOT EXISTS ProjectSpaces (
            Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, AccentColor TEXT, IconKey TEXT,
            SortOrder INTEGER NOT NULL, IsEnabled INTEGER NOT NULL, IsGlobalSpace INTEGER NOT NULL,
            PreferredWallpaper TEXT, IsDeleted INTEGER NOT NULL, DeletedAt TEXT, CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS DesktopBindings (
            Id TEXT PRIMARY KEY, ProjectSpaceId TEXT NOT NULL, WindowsDesktopGuid TEXT, WindowsDesktopName TEXT,
            WindowsDesktopOrder INTEGER, WindowsBuild TEXT, LastSeenAt TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS RestoreRuns (
            Id TEXT PRIMARY KEY, SnapshotId TEXT NOT NULL, Status TEXT NOT NULL, StartedAt TEXT NOT NULL,
            FinishedAt TEXT, TotalWindows INTEGER NOT NULL, RestoredWindows INTEGER NOT NULL,
            PartialWindows INTEGER NOT NULL, FailedWindows INTEGER NOT NULL, DetailsJson TEXT);

        CREATE TABLE IF NOT EXISTS LayoutIntents (
            Id TEXT PRIMARY KEY, SnapshotId TEXT NOT NULL, CreatedAt TEXT NOT NULL, Source INTEGER NOT NULL,
            IsActive INTEGER NOT NULL);

        CREATE TABLE IF NOT EXISTS LayoutIntentEntries (
            Id TEXT PRIMARY KEY, LayoutIntentId TEXT NOT NULL, WindowSnapshotId TEXT NOT NULL,
            ProjectSpaceId TEXT NOT NULL, State INTEGER NOT NULL, ArmedAt TEXT NOT NULL, ResolvedAt TEXT,
            MatchedHwnd INTEGER, Note TEXT, LogicalWindowKey TEXT NOT NULL, AdapterId TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS IX_LayoutIntentEntries_LayoutIntentId ON LayoutIntentEntries (LayoutIntentId);

        CREATE TABLE IF NOT EXISTS PlacementMemory (
            LogicalWindowKey TEXT PRIMARY KEY, WindowSnapshotId TEXT, AdapterId TEXT NOT NULL, Confidence REAL NOT NULL,
            ProjectSpaceId TEXT, VirtualDesktopId TEXT, MonitorKey TEXT, LeftPosition REAL NOT NULL,
            TopPosition REAL NOT NULL, Width REAL NOT NULL, Height REAL NOT NULL, ShowState TEXT,
            LastSeenAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, Note TEXT);

        CREATE TABLE IF NOT EXISTS SessionBoundaries (
            Id TEXT PRIMARY KEY, Kind INTEGER NOT NULL, CreatedAt TEXT NOT NULL, ConfirmedAt TEXT, ConsumedAt TEXT,
            SnapshotId TEXT, Reason TEXT, WindowsBuild TEXT);

        CREATE TABLE IF NOT EXISTS MonitorTopologyProfiles (
            Id TEXT PRIMARY KEY, CanonicalIdentity TEXT NOT NULL, IdentityHash TEXT NOT NULL UNIQUE,
            FriendlyName TEXT NOT NULL, MonitorCount INTEGER NOT NULL, PrimaryStableId TEXT, FingerprintJson TEXT,
            LegacyTopologyHash TEXT, IsLegacy INTEGER NOT NULL, FirstSeenAt TEXT NOT NULL, LastSeenAt TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS PlacementVariants (
            LogicalWindowKey TEXT NOT NULL, TopologyProfileId TEXT NOT NULL, StableMonitorId TEXT, MonitorKey TEXT,
            LeftPosition REAL NOT NULL, TopPosition REAL NOT NULL, Width REAL NOT NULL, Height REAL NOT NULL,
            RelativeLeft REAL, RelativeTop REAL, RelativeWidth REAL, RelativeHeight REAL, Origin INTEGER NOT NULL,
            NormalLeft REAL, NormalTop REAL, NormalWidth REAL, NormalHeight REAL, ShowState TEXT,
            LastSeenAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, Note TEXT, ConfirmedSnapshotId TEXT,
            Confidence REAL NOT NULL, PRIMARY KEY (LogicalWindowKey, TopologyProfileId));

        CREATE TABLE IF NOT EXISTS WindowRoutingMemory (
            LogicalWindowKey TEXT PRIMARY KEY, AdapterId TEXT NOT NULL, ProjectSpaceId TEXT, VirtualDesktopId TEXT,
            Confidence REAL NOT NULL, LastSeenAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, WindowSnapshotId TEXT,
            Note TEXT);
        """;

    /// <summary>
    /// Can be called on every start: tables, columns and rows that already exist are left
    /// untouched. Only missing tables and indexes are added.
    /// </summary>
    public void Migrate()
    {
        // A fresh connection is opened for each call and disposed, along with the command, when
        // the method returns.
        using var connection = connections.OpenConnection();
        // The whole script goes in as the text of a single command rather than one command per
        // table.
        using var command = connection.Command(null, Schema);
        // Any failing statement throws out of Migrate. The script has no BEGIN or COMMIT of its
        // own, so tables created by earlier statements stay in place after such a failure.
        command.ExecuteNonQuery();
    }
}
