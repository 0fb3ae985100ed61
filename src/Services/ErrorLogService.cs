namespace ZalriTia.Services;

/// <summary>
/// Appends errors to a daily log file under AppFolder/Logs, the folder the support bundle counts.
/// </summary>
public static class ErrorLogService
{
    /// <summary>
    /// Called from catch blocks, so it never throws: a failure to write is ignored.
    /// </summary>
    public static void Write(string context, Exception exception)
    {
        try
        {
            string folder = Path.Combine(DatabaseConfiguration.AppFolder, "Logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(
                Path.Combine(folder, "error-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{context}] {exception}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
