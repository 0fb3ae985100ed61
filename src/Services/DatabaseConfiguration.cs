/*
 * Works out where the application's data lives and how to connect to it. The data folder comes
 * from an environment variable or from the local application data folder, and the database file
 * name depends on demo mode. Every property is recomputed on each read, so a change to the
 * variable or to demo mode affects later connections.
 */
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;
public static class DatabaseConfiguration
{
    private const string DataFolderEnvironmentVariable =
        "ZALRITIA_DATA_DIR";
    public static string AppFolder
    {
        get
        {
            string? configuredFolder = Environment.GetEnvironmentVariable(DataFolderEnvironmentVariable);

            if (!string.IsNullOrWhiteSpace(configuredFolder))
            {
                // A relative path is resolved against the process's current directory.
                return Path.GetFullPath(configuredFolder);
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalriTiaBeta");
        }
    }

    public static string SecurityFolder =>
        Path.Combine(
            AppFolder,
            "Security"
        );

    public static string DatabasePath =>
        Path.Combine(
            AppFolder,
            DemoModeService.IsDemoMode
                ? "demo.db"
                : "zalritia.sqlite");

    public static string LegacyCoreDatabasePath =>
        Path.Combine(
            AppFolder,
            "zalritia_v5.sqlite"
        );

    public static string LegacyCustomerDatabasePath =>
        Path.Combine(
            AppFolder,
            "zalritia.db"
        );

    public static string ConnectionString
    {
        get
        {
            SqliteConnectionStringBuilder builder =
                new()
                {
                    DataSource =
                        DatabasePath,

                    ForeignKeys =
                        true
                };

            // ForeignKeys = true turns on foreign key enforcement for each connection, and the
            // cascading delete of customer projects depends on it.
            return
                builder.ToString();
        }
    }

    public static SqliteConnection CreateConnection()
    {
        // The folder is created here because SQLite will not create a missing directory when it
        // opens the file.
        Directory.CreateDirectory(
            AppFolder
        );

        return
            new SqliteConnection(
                ConnectionString
            );
    }
}
