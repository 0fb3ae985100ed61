// The data folders are process-wide environment variables, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriTia.Tests;

/// <summary>
/// Points every data folder of the program at a fresh temporary folder for one test class.
/// </summary>
public abstract class TestEnvironment : IDisposable
{
    protected string Root { get; } = Directory.CreateTempSubdirectory("zalritia-test-").FullName;

    protected TestEnvironment()
    {
        Environment.SetEnvironmentVariable("ZALRITIA_DATA_DIR", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("ZALRITIA_PROJECTS_DIR", Path.Combine(Root, "projects"));
        Environment.SetEnvironmentVariable("ZALRITIA_BACKUP_DIR", Path.Combine(Root, "backups"));
        Environment.SetEnvironmentVariable("ZALRITIA_DEMO_DIR", Path.Combine(Root, "demo"));
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
        GC.SuppressFinalize(this);
    }
}
