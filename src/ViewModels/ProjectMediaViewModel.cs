/*
 * Edits the media entries (files, signatures and notes) of the project chosen in
 * CurrentProjectService, listing that project's entries, or every project's entries when none is
 * chosen. Selecting a list entry fills the form through LoadSelectedMedia, which also records the
 * entry in editedMedia. Save inserts when editedMedia is null and updates otherwise, copies a
 * chosen file into the project folder, then reloads and reselects the saved entry by its number.
 * Load keeps the previous selection by Id where it can, and project-change events reset the form's
 * project fields before reloading.
 */
using ZalriTia.Commands;
using ZalriTia.Models;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Win32;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public class ProjectMediaViewModel : ViewModelBase
{
    /// <summary>
    /// Filled only by Load; it holds the search results restricted to the current project, or all
    /// results while no project is set.
    /// </summary>
    public ObservableCollection<ProjectMedia> MediaItems { get; } = new();

    private ProjectMedia? selectedMedia;
    // The entry whose values the form holds, kept apart from the list selection, which a search or
    // a project change may clear; null while a new entry is made.
    private ProjectMedia? editedMedia;

    public ProjectMedia? SelectedMedia
    {
        get => selectedMedia;
        set
        {
            // When SetProperty reports no change, the form is left as is, so reassigning the same
            // entry does not overwrite unsaved edits.
            if (!SetProperty(ref selectedMedia, value))
                return;

            // A null selection leaves the form fields and editedMedia untouched; NewMedia and
            // DeleteSelected clear editedMedia themselves.
            if (value != null)
            {
                LoadSelectedMedia(value);
                StatusText = LanguageManager.Format("MediaStatusSelected", value.MediaNumber);
            }
        }
    }
    private string searchText = "";
    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }
    private string customerName = "";
    public string CustomerName
    {
        get => customerName;
        set => SetProperty(ref customerName, value);
    }
    private string projectTitle = "";
    public string ProjectTitle
    {
        get => projectTitle;
        set => SetProperty(ref projectTitle, value);
    }
    private string mediaType = LanguageManager.GetString("ProjectWorkspacePhoto");
    public string MediaType
    {
        get => mediaType;
        set => SetProperty(ref mediaType, value);
    }

    private Project? currentProject;
    public Project? CurrentProject
    {
        get => currentProject;
        private set => SetProperty(ref currentProject, value);
    }
    /// <summary>
    /// Zero when no project is set, which Load treats as no project filter.
    /// </summary>
    public int CurrentProjectId => CurrentProject?.Id ?? 0;
    private string category = LanguageManager.GetString("MediaDefaultCategory");
    public string Category
    {
        get => category;
        set => SetProperty(ref category, value);
    }
    private string filePath = "";
    public string FilePath
    {
        get => filePath;
        set => SetProperty(ref filePath, value);
    }
    private string linkedMeasurement = "";
    public string LinkedMeasurement
    {
        get => linkedMeasurement;
        set => SetProperty(ref linkedMeasurement, value);
    }
    private string signatureName = "";
    public string SignatureName
    {
        get => signatureName;
        set => SetProperty(ref signatureName, value);
    }
    private string signatureText = "";
    public string SignatureText
    {
        get => signatureText;
        set => SetProperty(ref signatureText, value);
    }
    private string notes = "";
    public string Notes
    {
        get => notes;
        set => SetProperty(ref notes, value);
    }
    private string statusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public ICommand NewCommand { get; }
    public ICommand BrowseFileCommand { get; }
    public ICommand OpenFileCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ResetSearchCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RefreshCommand { get; }

    public ProjectMediaViewModel()
    {
        NewCommand = new RelayCommand(_ => NewMedia());
        BrowseFileCommand = new RelayCommand(_ => BrowseFile());
        OpenFileCommand = new RelayCommand(_ => OpenSelectedFile());
        SaveCommand = new RelayCommand(_ => Save());

        SearchCommand = new RelayCommand(_ =>
        {
            Load(SearchText);
        });

        ResetSearchCommand = new RelayCommand(_ =>
        {
            SearchText = "";
            Load();
        });

        DeleteCommand = new RelayCommand(_ => DeleteSelected());

        RefreshCommand = new RelayCommand(_ => Refresh());

        // Later project switches arrive through OnCurrentProjectChanged, which uses the project
        // passed with the event.
        CurrentProjectService.CurrentProjectChanged += OnCurrentProjectChanged;

        // The project must be applied before the first Load, because Load filters by
        // CurrentProjectId.
        ApplyCurrentProject();
        Load();
    }

    public void Refresh()
    {
        ApplyCurrentProject();
        Load(SearchText);
    }
    public void Load(string search = "")
    {
        // The Id is read before the list is rebuilt so the same entry can be reselected
        // afterwards; if it is gone, the first entry is chosen, and an empty list gives null.
        var selectedMediaId = SelectedMedia?.Id;

        MediaItems.Clear();

        var items = DatabaseService.GetProjectMedia(search);

        // Filtering happens in memory after the search query, so with project 5 set only entries
        // whose ProjectId is 5 remain.
        if (CurrentProjectId > 0)
        {
            items = items
                .Where(x => x.ProjectId == CurrentProjectId)
                .ToList();
        }

        foreach (var item in items)
        {
            MediaItems.Add(item);
        }
        // Assigning here runs the SelectedMedia setter, so a changed selection also refills the
        // form and writes the selected-entry status text.
        SelectedMedia = selectedMediaId.HasValue
            ? MediaItems.FirstOrDefault(media => media.Id == selectedMediaId.Value) ?? MediaItems.FirstOrDefault()
            : MediaItems.FirstOrDefault();
    }
    /// <summary>
    /// Reads the project from the service at construction and on Refresh, and copies its customer
    /// and title into the form.
    /// </summary>
    private void ApplyCurrentProject()
    {
        CurrentProject = CurrentProjectService.CurrentProject;

        if (CurrentProject == null)
        {
            CustomerName = "";
            ProjectTitle = "";
            StatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
            return;
        }

        CustomerName = CurrentProject.CustomerName;
        ProjectTitle = CurrentProject.Title;
        StatusText = LanguageManager.Format("MediaStatusForProject", CurrentProject.DisplayName);
    }

    private void OnCurrentProjectChanged(object? sender, Project? project)
    {
        CurrentProject = project;
        // Dropping the edited entry keeps a Save from updating an entry of the previous project;
        // the Load below may set it again by selecting an entry of the new project.
        editedMedia = null;

        if (project == null)
        {
            CustomerName = "";
            ProjectTitle = "";
            StatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
            Load(SearchText);
            return;
        }

        CustomerName = project.CustomerName;
        ProjectTitle = project.Title;
        StatusText = LanguageManager.Format("MediaStatusForProject", project.DisplayName);
        Load(SearchText);
    }
    /// <summary>
    /// Only stores the chosen path; Save copies the file into the project folder. A cancelled
    /// dialog changes nothing.
    /// </summary>
    private void BrowseFile()
    {
        if (CurrentProject == null)
        {
            StatusText = LanguageManager.GetString("ProjectsStatusSelectFirst");
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = LanguageManager.GetString("MediaDialogTitle"),
            Filter = LanguageManager.GetString("MediaDialogFilter")
        };

        if (dialog.ShowDialog() == true)
        {
            FilePath = dialog.FileName;
            StatusText = LanguageManager.GetString("MediaStatusFileSelected");
        }
    }
    private void Save()
    {
        if (CurrentProject == null)
        {
            StatusText = LanguageManager.GetString("ProjectsStatusSelectFirst");
            return;
        }

        // An entry needs at least a file path, a signature text or notes; the other fields alone
        // are not enough.
        if (string.IsNullOrWhiteSpace(FilePath) &&
            string.IsNullOrWhiteSpace(SignatureText) &&
            string.IsNullOrWhiteSpace(Notes))
        {
            StatusText = LanguageManager.GetString("MediaStatusContentRequired");
            return;
        }

        // This must be read before Load, because the reload may load another entry into the form.
        var isNew = editedMedia == null;
        var savedFilePath = FilePath;

        // Only a file that exists is copied, and the path returned by ProjectFolderService is
        // stored instead; a path that does not exist is saved as typed.
        if (!string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath))
        {
            savedFilePath = ProjectFolderService.CopyMediaToProject(CurrentProject.Title, FilePath);
        }

        // A new entry gets Id 0 and a freshly generated number, while an edited entry keeps both
        // its Id and its number.
        var media = new ProjectMedia
        {
            Id = editedMedia?.Id ?? 0,
            ProjectId = CurrentProject.Id,
            MediaNumber = editedMedia?.MediaNumber ?? DatabaseService.GenerateMediaNumber(),
            CustomerName = CurrentProject.CustomerName,
            ProjectTitle = CurrentProject.Title,
            MediaType = MediaType,
            Category = Category,
            FilePath = savedFilePath,
            LinkedMeasurement = LinkedMeasurement,
            SignatureName = SignatureName,
            SignatureText = SignatureText,
            Notes = Notes
        };

        if (isNew)
            DatabaseService.AddProjectMedia(media);
        else
            DatabaseService.UpdateProjectMedia(media);

        // The entry is found again by its number after the reload.
        var savedMediaNumber = media.MediaNumber;
        editedMedia = media;
        // The form shows the stored path rather than the one browsed for.
        FilePath = savedFilePath;

        // Load picks a fallback selection first, and the lookup below then replaces it. If the
        // saved entry is hidden by the search or the project filter, the selection ends up null,
        // and the form keeps the entry Load picked, or the saved one when Load picked none.
        Load(SearchText);

        SelectedMedia = MediaItems.FirstOrDefault(existingMedia =>
            existingMedia.MediaNumber == savedMediaNumber);
        // Set after the reload, so it replaces the selected-entry text that the setter may have
        // written.
        StatusText = LanguageManager.Format(isNew ? "MediaStatusSaved" : "MediaStatusUpdated", CurrentProject.DisplayName);
    }
    /// <summary>
    /// Clearing the selection and the entry in the form first makes the next Save insert a new
    /// entry instead of updating one.
    /// </summary>
    private void NewMedia()
    {
        SelectedMedia = null;
        editedMedia = null;
        CustomerName = CurrentProject?.CustomerName ?? "";
        ProjectTitle = CurrentProject?.Title ?? "";
        MediaType = LanguageManager.GetString("ProjectWorkspacePhoto");
        Category = LanguageManager.GetString("MediaDefaultCategory");
        FilePath = "";
        LinkedMeasurement = "";
        SignatureName = "";
        SignatureText = "";
        Notes = "";
        StatusText = LanguageManager.GetString("MediaStatusNew");
    }
    /// <summary>
    /// Recording the entry here is what makes the next Save update it instead of inserting a new
    /// one.
    /// </summary>
    private void LoadSelectedMedia(ProjectMedia media)
    {
        editedMedia = media;
        CustomerName = media.CustomerName;
        ProjectTitle = media.ProjectTitle;
        MediaType = media.MediaType;
        Category = media.Category;
        FilePath = media.FilePath;
        LinkedMeasurement = media.LinkedMeasurement;
        SignatureName = media.SignatureName;
        SignatureText = media.SignatureText;
        Notes = media.Notes;
    }
    private void OpenSelectedFile()
    {
        // The path comes from the selected list entry, not from the FilePath field, so a file
        // browsed for but not yet saved is not opened.
        var path = SelectedMedia?.FilePath;

        if (string.IsNullOrWhiteSpace(path))
        {
            StatusText = LanguageManager.GetString("MediaStatusSelectFileEntry");
            return;
        }

        if (!File.Exists(path))
        {
            StatusText = LanguageManager.GetString("MediaStatusFileNotFound");
            return;
        }

        // Shell execution opens the file with the application the system has registered for its
        // type; without one, the system's message is shown.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            StatusText = exception.Message;
        }
    }

    private void DeleteSelected()
    {
        if (SelectedMedia == null)
        {
            StatusText = LanguageManager.GetString("MediaStatusSelectEntry");
            return;
        }

        DatabaseService.DeleteProjectMedia(SelectedMedia.Id);

        // Clearing both before Load stops Load from looking for the deleted Id and makes it select
        // the first remaining entry, which then fills the form.
        SelectedMedia = null;
        editedMedia = null;

        Load(SearchText);

        // Set after Load, so the selected-entry text from the reload does not replace it.
        StatusText = LanguageManager.GetString("MediaStatusDeleted");
    }
}
