/*
 * Builds the folder tree that holds documents and media, below a base folder set by an environment
 * variable or under the user's Documents folder. Fixed German-named subfolders sit both directly
 * under the base folder and inside each project folder. CopyMediaToProject places files into a
 * project's Fotos folder, creating the project tree first.
 */
namespace ZalriTia.Services;

public static class ProjectFolderService
{
    private const string ProjectFolderEnvironmentVariable = "ZALRITIA_PROJECTS_DIR";

    /// <summary>
    /// The value is read anew on every access, so each folder property follows a change of the
    /// environment variable. A relative value is resolved against the current working directory.
    /// </summary>
    public static string BaseFolder
    {
        get
        {
            var environmentFolder = Environment.GetEnvironmentVariable(ProjectFolderEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(environmentFolder))
                return Path.GetFullPath(environmentFolder);

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZalriTia");
        }
    }

    public static string OffersFolder => Path.Combine(BaseFolder, "Angebote");

    public static string ProjectsFolder => Path.Combine(BaseFolder, "Projekte");

    public static string InvoicesFolder => Path.Combine(BaseFolder, "Rechnungen");

    public static string SalesOrdersFolder => Path.Combine(BaseFolder, "Auftragsbestaetigungen");

    public static string ProductionFolder => Path.Combine(BaseFolder, "Arbeitskarten");

    public static string FilesFolder => Path.Combine(BaseFolder, "Dateien");

    /// <summary>
    /// Directory.CreateDirectory does nothing for folders that already exist, so this can run on
    /// every start.
    /// </summary>
    public static void InitializeFolders()
    {
        Directory.CreateDirectory(BaseFolder);
        Directory.CreateDirectory(OffersFolder);
        Directory.CreateDirectory(ProjectsFolder);
        Directory.CreateDirectory(InvoicesFolder);
        Directory.CreateDirectory(SalesOrdersFolder);
        Directory.CreateDirectory(ProductionFolder);
        Directory.CreateDirectory(FilesFolder);
    }

    /// <summary>
    /// Returns the project's folder path after making sure it and its seven subfolders exist.
    /// Calling it again with the same name reuses that folder.
    /// </summary>
    public static string CreateProjectFolder(string projectName)
    {
        var folderName = MakeSafeFolderName(projectName);

        var projectFolder = Path.Combine(ProjectsFolder, folderName);

        Directory.CreateDirectory(projectFolder);
        Directory.CreateDirectory(Path.Combine(projectFolder, "Angebote"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "Aufmass"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "Fotos"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "Rechnungen"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "Auftragsbestaetigungen"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "Arbeitskarten"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "Dateien"));

        return projectFolder;
    }

    public static string CopyMediaToProject(string projectName, string sourcePath)
    {
        var fullSource = Path.GetFullPath(sourcePath);

        var projectFolder = CreateProjectFolder(projectName);
        var mediaFolder = Path.Combine(projectFolder, "Fotos");

        // The trailing separator stops a sibling folder such as Fotos2 from passing the prefix
        // test. A file already inside Fotos is returned as is, without copying.
        var normalizedMediaFolder = Path.GetFullPath(mediaFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        if (fullSource.StartsWith(normalizedMediaFolder, StringComparison.OrdinalIgnoreCase))
        {
            return fullSource;
        }

        var fileName = Path.GetFileName(fullSource);
        var targetPath = Path.Combine(mediaFolder, fileName);

        // On a name clash the copy gets a timestamp with milliseconds before the extension; for
        // example, plan.jpg becomes plan_ followed by the date, time and milliseconds, then .jpg.
        if (File.Exists(targetPath))
        {
            var name = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            targetPath = Path.Combine(mediaFolder, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss_fff}{ext}");
        }

        // With overwrite set to false, File.Copy throws instead of replacing a file that still
        // exists at the target.
        File.Copy(fullSource, targetPath, false);

        return targetPath;
    }

    private static string MakeSafeFolderName(string name)
    {
        // Each character not allowed in a file name on this platform becomes an underscore, so A/B
        // turns into A_B and cannot create a nested folder.
        var invalid = Path.GetInvalidFileNameChars();

        foreach (var c in invalid)
        {
            name = name.Replace(c, '_');
        }

        // A name of dots alone would point at the folder itself or its parent.
        return string.IsNullOrWhiteSpace(name.Replace('.', ' ')) ? "Projekt" : name.Trim();
    }
}
