using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Tests.Sqlite;

/// <summary>A migrated database file in a fresh temporary folder.</summary>
internal static class TestDatabase
{
    public static SqliteConnectionFactory Create()
    {
        var connections = new SqliteConnectionFactory(Path.Combine(TestEnvironment.NewFolder(), "projectdesk.db"));
        new MigrationRunner(connections).Migrate();
        return connections;
    }
}
