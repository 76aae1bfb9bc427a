using Microsoft.Data.Sqlite;

namespace ProjectDesk.Infrastructure.Sqlite;

/// <summary>
/// Opens connections to the local database, kept beside the app's other files under
/// LocalApplicationData\ProjectDeskRestore. A path can be given instead (tests use a temp file).
/// </summary>
public sealed class SqliteConnectionFactory
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(string? databasePath = null)
    {
        DatabasePath = databasePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ProjectDeskRestore", "projectdesk.db");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DatabasePath))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString();
    }

    /// <summary>The database file (the privacy export copies it).</summary>
    public string DatabasePath { get; }

    /// <summary>Returns an open connection; the caller disposes it.</summary>
    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }
}
