/*
 * Drives the project screens' services for projects, measurements, media files, activities and
 * appointments. A test generates a number where the entity has one, adds a record and reads it
 * back through the list query with an empty or matching filter. Most tests then update and delete
 * the record and expect an empty list at the end. Project creation is also checked for the folder
 * tree it makes on disk, and media for the copy placed in the project's photo folder.
 */
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Tests;

/// <summary>
/// The project screens' jobs through the services their ViewModels call.
/// </summary>
public class ProjectTests : TestEnvironment
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this preparation runs before every test in the
    /// class.
    /// </summary>
    public ProjectTests() => AppDataStartup.Prepare();

    [Fact]
    public void NewProjectGetsNumberAndFolderTreeAndIsUpdatedAndDeleted()
    {
        var number = DatabaseNumberService.GenerateProjectNumber();
        DatabaseService.AddProject(new Project { ProjectNumber = number, CustomerName = "Muster GmbH", Title = "Schaufenster" });

        var saved = Assert.Single(DatabaseService.GetProjects(""));
        Assert.StartsWith("PRJ-", saved.ProjectNumber);
        Assert.Equal(number, saved.ProjectNumber);
        // Once the project is saved, the generator returns a different number.
        Assert.NotEqual(number, DatabaseNumberService.GenerateProjectNumber());
        // The folder is named after the title under the projects folder, and its Fotos and Aufmass
        // subfolders are created with it.
        Assert.Equal(Path.Combine(ProjectFolderService.ProjectsFolder, "Schaufenster"), saved.FolderPath);
        Assert.True(Directory.Exists(Path.Combine(saved.FolderPath, "Fotos")) && Directory.Exists(Path.Combine(saved.FolderPath, "Aufmass")));

        saved.Status = "Abgeschlossen";
        saved.Notes = "fertig";
        // Status and notes change while the project number stays as generated. The title filter
        // then finds the updated row.
        DatabaseService.UpdateProject(saved);
        var updated = Assert.Single(DatabaseService.GetProjects("Schaufenster"));
        Assert.Equal(("Abgeschlossen", "fertig", number), (updated.Status, updated.Notes, updated.ProjectNumber));

        DatabaseService.DeleteProject(saved.Id);
        Assert.Empty(DatabaseService.GetProjects(""));
    }

    [Fact]
    public void MeasurementIsAddedUpdatedAndDeleted()
    {
        var number = DatabaseService.GenerateMeasurementNumber();
        // The area of 6 m² matches 1.2 m × 2.5 m × 2 pieces. The test checks that area and linear
        // metres come back as given.
        DatabaseService.AddMeasurement(new MeasurementItem { ProjectId = 1, MeasurementNumber = number, ProjectTitle = "Schaufenster", WidthMm = 1200, HeightMm = 2500, Quantity = 2, AreaSqm = 6, LinearMeters = 5 });

        var saved = Assert.Single(DatabaseService.GetMeasurements(""));
        Assert.StartsWith("AUF-", number);
        Assert.Equal((number, 6m, 5m), (saved.MeasurementNumber, saved.AreaSqm, saved.LinearMeters));
        // After saving, a fresh call yields another number.
        Assert.NotEqual(number, DatabaseService.GenerateMeasurementNumber());

        saved.Status = "Geprüft";
        DatabaseService.UpdateMeasurement(saved);
        Assert.Equal("Geprüft", Assert.Single(DatabaseService.GetMeasurements("")).Status);

        DatabaseService.DeleteMeasurement(saved.Id);
        Assert.Empty(DatabaseService.GetMeasurements(""));
    }

    [Fact]
    public void SavedMediaFileIsCopiedIntoTheProjectFolderAndListed()
    {
        var source = Path.Combine(Root, "foto.jpg");
        File.WriteAllText(source, "jpg");

        // The copy goes into the Fotos subfolder of the project named Schaufenster and keeps its
        // file name and content.
        var copy = ProjectFolderService.CopyMediaToProject("Schaufenster", source);
        // The media record stores the path of the copy, not of the source file.
        DatabaseService.AddProjectMedia(new ProjectMedia { ProjectId = 1, MediaNumber = DatabaseService.GenerateMediaNumber(), ProjectTitle = "Schaufenster", FilePath = copy });

        Assert.Equal(Path.Combine(ProjectFolderService.ProjectsFolder, "Schaufenster", "Fotos", "foto.jpg"), copy);
        Assert.Equal("jpg", File.ReadAllText(copy));
        Assert.Equal(copy, Assert.Single(DatabaseService.GetProjectMedia("")).FilePath);
        // A file already in the photo folder stays as it is; the same name again gets a new name.
        Assert.Equal(copy, ProjectFolderService.CopyMediaToProject("Schaufenster", copy));
        Assert.NotEqual(copy, ProjectFolderService.CopyMediaToProject("Schaufenster", source));
    }

    [Fact]
    public void ActivityAndAppointmentAreSavedMarkedDoneAndDeleted()
    {
        DatabaseService.AddCrmActivity(new CrmActivity { ProjectId = 1, Subject = "Rückruf", Status = "Offen" });
        DatabaseService.AddScheduleItem(new ScheduleItem { ProjectId = 1, AppointmentDate = "2026-03-02", StartTime = "08:00", EndTime = "09:00" });
        var activity = Assert.Single(DatabaseService.GetCrmActivities(""));
        var appointment = Assert.Single(DatabaseService.GetScheduleItems(""));

        // The value MarkDone stores in every language.
        activity.Status = appointment.Status = "Erledigt";
        DatabaseService.UpdateCrmActivity(activity);
        DatabaseService.UpdateScheduleItem(appointment);
        Assert.Equal("Erledigt", Assert.Single(DatabaseService.GetCrmActivities("")).Status);
        Assert.Equal("Erledigt", Assert.Single(DatabaseService.GetScheduleItems("")).Status);

        // Deleting both records must leave both lists empty.
        DatabaseService.DeleteCrmActivity(activity.Id);
        DatabaseService.DeleteScheduleItem(appointment.Id);
        Assert.Empty(DatabaseService.GetCrmActivities(""));
        Assert.Empty(DatabaseService.GetScheduleItems(""));
    }
}
