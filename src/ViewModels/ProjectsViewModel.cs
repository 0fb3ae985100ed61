/*
 * Backs a project list and editor: Load fills Projects from DatabaseService with a search filter
 * and picks a selection, and selecting a project copies its values into the editable string
 * properties and makes it current in CurrentProjectService. Save writes those fields back,
 * inserting when editedProject is null and updating it otherwise. editedProject can outlive the
 * list selection, because a reload that clears the selection leaves the editor alone. Every save
 * and delete reloads through Load, which reselects the prior project by Id or falls back to the
 * first row.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public class ProjectsViewModel : ViewModelBase
{
    /// <summary>
    /// Load clears and refills this same instance rather than replacing it, so the getter needs no
    /// setter or change notification.
    /// </summary>
    public ObservableCollection<Project> Projects { get; } = new();

    private Project? selectedProject;
    // The project whose values the editor holds, kept apart from the list selection, which a search
    // may clear; null while a new project is entered.
    private Project? editedProject;

    public Project? SelectedProject
    {
        get => selectedProject;
        set
        {
            // SetProperty returns false for an unchanged value, so assigning the already selected
            // project neither reloads the editor nor resets the status text.
            if (!SetProperty(ref selectedProject, value))
            {
                return;
            }

            CurrentProject = value;

            // A null selection leaves the editor fields and editedProject untouched, so a reload
            // that finds no match does not discard what the editor shows.
            if (value == null)
            {
                CurrentProjectService.Clear();
                StatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
                // IsEditing and EditorTitle are computed from SelectedProject and have no setters,
                // so their change notices must be raised here by hand.
                OnPropertyChanged(nameof(IsEditing));
                OnPropertyChanged(nameof(EditorTitle));
                return;
            }

            CurrentProjectService.SetCurrentProject(value);
            LoadProjectIntoEditor(value);
            StatusText = LanguageManager.Format("ProjectsStatusSelected", value.DisplayName);
            OnPropertyChanged(nameof(IsEditing));
            OnPropertyChanged(nameof(EditorTitle));
        }
    }

    private Project? currentProject;

    public Project? CurrentProject
    {
        get => currentProject;
        private set => SetProperty(ref currentProject, value);
    }

    /// <summary>
    /// Follows the list selection only; Save decides between insert and update by editedProject
    /// instead.
    /// </summary>
    public bool IsEditing => SelectedProject != null;

    public string EditorTitle => IsEditing
        ? LanguageManager.GetString("ProjectsEditTitle")
        : LanguageManager.GetString("ProjectsNewTitle");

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

    private string title = "";

    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    private string serviceType = "";

    public string ServiceType
    {
        get => serviceType;
        set => SetProperty(ref serviceType, value);
    }

    private string status = "";

    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }

    private string dueDate = "";

    public string DueDate
    {
        get => dueDate;
        set => SetProperty(ref dueDate, value);
    }

    private string location = "";

    public string Location
    {
        get => location;
        set => SetProperty(ref location, value);
    }

    private string contactName = "";

    public string ContactName
    {
        get => contactName;
        set => SetProperty(ref contactName, value);
    }

    private string notes = "";

    public string Notes
    {
        get => notes;
        set => SetProperty(ref notes, value);
    }

    /// <summary>
    /// The language handler in the constructor resets this to the ready text, replacing whatever
    /// status was showing.
    /// </summary>
    private string statusText = LanguageManager.GetString("ProjectsStatusReady");

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ResetSearchCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand RefreshCommand { get; }

    public ProjectsViewModel()
    {
        LanguageManager.LanguageChanged += (_, _) =>
        {
            // EditorTitle reads its text from LanguageManager on each get, so raising the change
            // is enough to show the new language.
            OnPropertyChanged(nameof(EditorTitle));
            StatusText = LanguageManager.GetString("ProjectsStatusReady");
        };

        NewCommand = new RelayCommand(_ => NewProject());
        SaveCommand = new RelayCommand(_ => Save());
        SearchCommand = new RelayCommand(_ => Load(SearchText));
        // Clearing SearchText as well matters because later saves and deletes reload with
        // Load(SearchText).
        ResetSearchCommand = new RelayCommand(_ =>
        {
            SearchText = "";
            Load("");
        });
        DeleteCommand = new RelayCommand(_ => DeleteSelected());
        OpenFolderCommand = new RelayCommand(_ => OpenSelectedFolder());
        RefreshCommand = new RelayCommand(_ => Load(""));

        // SelectedProject is still null here, so this first load reselects the project
        // CurrentProjectService already holds, if any.
        Load("");
    }
    public void Load(string search = "")
    {
        // Prefers the list selection, then the service's current project; 0 means neither exists.
        var selectedId = SelectedProject?.Id ?? CurrentProjectService.CurrentProject?.Id ?? 0;

        Projects.Clear();

        foreach (var item in DatabaseService.GetProjects(search))
        {
            Projects.Add(item);
        }

        // Example: with Id 7 chosen and the search returning Ids 3 and 7, 7 is reselected;
        // returning only 3 selects 3; returning nothing sets null and clears
        // CurrentProjectService.
        SelectedProject = selectedId > 0
            ? Projects.FirstOrDefault(x => x.Id == selectedId) ?? Projects.FirstOrDefault()
            : Projects.FirstOrDefault();

        // Set after the selection, so it replaces the "selected" text the SelectedProject setter
        // just wrote.
        StatusText = Projects.Count == 0
            ? LanguageManager.GetString("ProjectsStatusEmpty")
            : LanguageManager.Format("ProjectsStatusLoaded", Projects.Count);
    }
    private void NewProject()
    {
        // Runs the setter's null branch first; nulling editedProject afterwards is what makes the
        // next Save insert.
        SelectedProject = null;
        editedProject = null;
        CurrentProject = null;
        CurrentProjectService.Clear();

        CustomerName = "";
        Title = "";
        // Service type and status start from localized default texts, while every other field
        // starts empty.
        ServiceType = LanguageManager.GetString("ProjectsDefaultService");
        Status = LanguageManager.GetString("ProjectsDefaultStatus");
        DueDate = "";
        Location = "";
        ContactName = "";
        Notes = "";

        StatusText = LanguageManager.GetString("ProjectsStatusNew");
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(EditorTitle));
    }

    private void LoadProjectIntoEditor(Project project)
    {
        editedProject = project;
        CustomerName = project.CustomerName;
        Title = project.Title;
        ServiceType = project.ServiceType;
        Status = project.Status;
        DueDate = project.DueDate;
        Location = project.Location;
        ContactName = project.ContactName;
        Notes = project.Notes;
    }
    private void Save()
    {
        // Title is the only required field; the other values may be empty and are stored trimmed.
        if (string.IsNullOrWhiteSpace(Title))
        {
            StatusText = LanguageManager.GetString("ProjectsStatusTitleRequired");
            return;
        }

        if (editedProject == null)
        {
            AddNewProject();
            return;
        }

        UpdateEditedProject();
    }

    private void AddNewProject()
    {
        // The project number is generated before the insert and is the key used below to find the
        // stored row again.
        var project = new Project
        {
            ProjectNumber = DatabaseNumberService.GenerateProjectNumber(),
            CustomerName = CustomerName.Trim(),
            Title = Title.Trim(),
            ServiceType = ServiceType.Trim(),
            Status = Status.Trim(),
            DueDate = DueDate.Trim(),
            Location = Location.Trim(),
            ContactName = ContactName.Trim(),
            Notes = Notes.Trim()
        };

        DatabaseService.AddProject(project);
        // Without this, a Save made while Load selects nothing would insert the same project a
        // second time.
        editedProject = project;
        // The new row is found by ProjectNumber. If the search filter hides it, whatever Load
        // picked stays selected, or the editor keeps the new project when Load picked none.
        Load(SearchText);

        var added = Projects.FirstOrDefault(x => x.ProjectNumber == project.ProjectNumber);
        if (added != null)
        {
            SelectedProject = added;
        }

        StatusText = LanguageManager.GetString("ProjectsStatusSaved");
    }

    private void UpdateEditedProject()
    {
        if (editedProject == null)
        {
            return;
        }

        // This edits the project object in place before it is written, so the list shows the
        // changes even if the write fails.
        editedProject.CustomerName = CustomerName.Trim();
        editedProject.Title = Title.Trim();
        editedProject.ServiceType = ServiceType.Trim();
        editedProject.Status = Status.Trim();
        editedProject.DueDate = DueDate.Trim();
        editedProject.Location = Location.Trim();
        editedProject.ContactName = ContactName.Trim();
        editedProject.Notes = Notes.Trim();

        DatabaseService.UpdateProject(editedProject);

        // Taken before Load, which may load another project into the editor.
        var selectedId = editedProject.Id;
        Load(SearchText);

        // Becomes null if the edited project no longer matches the search; the editor then keeps
        // the project Load picked, or the edited one when Load picked none.
        SelectedProject = Projects.FirstOrDefault(x => x.Id == selectedId);
        StatusText = LanguageManager.GetString("ProjectsStatusUpdated");
    }

    private void DeleteSelected()
    {
        if (SelectedProject == null)
        {
            StatusText = LanguageManager.GetString("ProjectsStatusSelectFirst");
            return;
        }

        // Captured before NewProject sets SelectedProject to null.
        var id = SelectedProject.Id;

        DatabaseService.DeleteProject(id);

        if (CurrentProjectService.CurrentProject?.Id == id)
        {
            CurrentProjectService.Clear();
        }

        // Both the selection and the service are now empty, so Load selects the first remaining
        // row, and the editor shows that row instead of a blank form when any remain.
        NewProject();
        Load(SearchText);

        // Overrides the count text Load just wrote.
        StatusText = LanguageManager.GetString("ProjectsStatusDeleted");
    }

    private void OpenSelectedFolder()
    {
        if (SelectedProject == null)
        {
            StatusText = LanguageManager.GetString("ProjectsStatusSelectFirst");
            return;
        }

        var path = SelectedProject.FolderPath;

        if (string.IsNullOrWhiteSpace(path))
        {
            StatusText = LanguageManager.GetString("ProjectsStatusNoFolder");
            return;
        }

        // A missing folder is created first, so the shell opens an empty directory instead of
        // failing on a path that does not exist.
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        // With UseShellExecute the operating system shell opens the directory in its file browser
        // instead of trying to run the path as a program.
        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }
}
