/*
 * Keeps a form and a list of CRM activities in step with the project chosen in
 * CurrentProjectService; that service's change event clears the form and reloads the list. Load
 * reads activities through DatabaseService with the search text, keeps only the current project's
 * activities when a project is set, and restores the previous selection by id. Selecting an
 * activity copies its values into the form properties and records it in editedActivity, which
 * decides whether Save inserts or updates. Save, delete and mark-done write through
 * DatabaseService and then call Load, so the list is rebuilt from the database after each write.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels
{
    public class CrmViewModel : ViewModelBase
    {
        private CrmActivity? selectedActivity;
        // The activity whose values the form holds, kept apart from the list selection, which a
        // search may clear; null while a new activity is entered.
        private CrmActivity? editedActivity;

        public ObservableCollection<CrmActivity> Activities { get; } = new();

        public CrmActivity? SelectedActivity
        {
            get => selectedActivity;
            set
            {
                // The form is refilled only when SetProperty returns true and the value is not
                // null; null, which Load sets when the list is empty, leaves the form values and
                // editedActivity as they are.
                if (SetProperty(ref selectedActivity, value) && value != null)
                {
                    LoadSelectedActivity(value);
                    StatusText = LanguageManager.Format("CrmStatusSelected", value.DisplayName);
                }
            }
        }

        private Project? currentProject;

        public Project? CurrentProject
        {
            get => currentProject;
            private set => SetProperty(ref currentProject, value);
        }

        /// <summary>
        /// 0 stands for no project, and Load filters only for ids above 0, so without a project
        /// every activity that matches the search is listed.
        /// </summary>
        public int CurrentProjectId => CurrentProject?.Id ?? 0;

        private string searchText = "";
        private string customerName = "";
        private string contactName = "";
        private string activityType = LanguageManager.GetString("CrmDefaultActivity");
        private string subject = "";
        private string dueDate = "";
        private string status = LanguageManager.GetString("CustomerFileStatusOpen");
        private string priority = LanguageManager.GetString("CrmDefaultPriority");
        private string notes = "";
        private string statusText = LanguageManager.GetString("ProjectsStatusNoneSelected");

        public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }
        public string CustomerName { get => customerName; set => SetProperty(ref customerName, value); }
        public string ContactName { get => contactName; set => SetProperty(ref contactName, value); }
        public string ActivityType { get => activityType; set => SetProperty(ref activityType, value); }
        public string Subject { get => subject; set => SetProperty(ref subject, value); }
        public string DueDate { get => dueDate; set => SetProperty(ref dueDate, value); }
        public string Status { get => status; set => SetProperty(ref status, value); }
        public string Priority { get => priority; set => SetProperty(ref priority, value); }
        public string Notes { get => notes; set => SetProperty(ref notes, value); }
        public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }

        public ICommand NewCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand ResetSearchCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand MarkDoneCommand { get; }
        public ICommand RefreshCommand { get; }

        public CrmViewModel()
        {
            NewCommand = new RelayCommand(_ => NewActivity());
            SaveCommand = new RelayCommand(_ => Save());
            SearchCommand = new RelayCommand(_ => Load(SearchText));
            ResetSearchCommand = new RelayCommand(_ =>
            {
                SearchText = "";
                Load("");
            });
            DeleteCommand = new RelayCommand(_ => DeleteSelected());
            MarkDoneCommand = new RelayCommand(_ => MarkSelectedDone());
            RefreshCommand = new RelayCommand(_ => Refresh());

            // Subscribed before the first ApplyCurrentProject and Load, so the first list is
            // already filtered to the current project.
            CurrentProjectService.CurrentProjectChanged += OnCurrentProjectChanged;
            ApplyCurrentProject();
            Load("");
        }

        /// <summary>
        /// Does not call ClearEntryFields, so unlike a project change it keeps editedActivity and
        /// the entered values, apart from customer and contact.
        /// </summary>
        public void Refresh()
        {
            ApplyCurrentProject();
            Load(SearchText);
        }

        /// <summary>
        /// The selected id is read before Clear so the same activity can be found again among the
        /// fresh objects. Example: the selection has id 7 and the reload returns ids 3 and 9, so
        /// the selection becomes 3; with an empty list it becomes null.
        /// </summary>
        public void Load(string search = "")
        {
            var selectedActivityId = SelectedActivity?.Id;

            Activities.Clear();
            var items = DatabaseService.GetCrmActivities(search);
            if (CurrentProjectId > 0)
            {
                items = items.Where(x => x.ProjectId == CurrentProjectId).ToList();
            }

            foreach (var item in items)
            {
                Activities.Add(item);
            }

            // Assigning through the setter means that a non-null choice overwrites any unsaved
            // form values with that activity's values.
            SelectedActivity = selectedActivityId is not null
                ? Activities.FirstOrDefault(activity => activity.Id == selectedActivityId.Value) ?? Activities.FirstOrDefault()
                : Activities.FirstOrDefault();
        }

        /// <summary>
        /// When the activity is already the selected object, the form is refilled directly instead
        /// of through the setter, so the stored values replace any unsaved edits.
        /// </summary>
        public void OpenForEditing(CrmActivity activity)
        {
            if (!ReferenceEquals(SelectedActivity, activity))
            {
                SelectedActivity = activity;
                return;
            }

            LoadSelectedActivity(activity);
            StatusText = LanguageManager.Format("CrmStatusSelected", activity.DisplayName);
        }

        private void ApplyCurrentProject()
        {
            CurrentProject = CurrentProjectService.CurrentProject;

            if (CurrentProject == null)
            {
                CustomerName = "";
                ContactName = "";
                StatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
                return;
            }

            CustomerName = CurrentProject.CustomerName;
            ContactName = CurrentProject.ContactName;
            StatusText = LanguageManager.Format("CrmStatusForProject", CurrentProject.DisplayName);
        }

        /// <summary>
        /// Uses the project passed with the event and clears the form first, which also clears the
        /// selection. Load therefore selects the first activity of the new list, and editedActivity
        /// never holds an activity of the previous project.
        /// </summary>
        private void OnCurrentProjectChanged(object? sender, Project? project)
        {
            CurrentProject = project;
            ClearEntryFields();

            if (project == null)
            {
                CustomerName = "";
                ContactName = "";
                StatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
                Load(SearchText);
                return;
            }

            CustomerName = project.CustomerName;
            ContactName = project.ContactName;
            StatusText = LanguageManager.Format("CrmStatusForProject", project.DisplayName);
            Load(SearchText);
        }

        /// <summary>
        /// Both guards only set StatusText. The customer name always comes from the project,
        /// whatever CustomerName holds, and a blank contact falls back to the project's contact.
        /// Only Subject and a non-blank contact are trimmed; the other fields are stored as
        /// entered.
        /// </summary>
        private void Save()
        {
            if (CurrentProject == null)
            {
                StatusText = LanguageManager.GetString("ProjectsStatusSelectFirst");
                return;
            }

            if (string.IsNullOrWhiteSpace(Subject))
            {
                StatusText = LanguageManager.GetString("CrmStatusSubjectRequired");
                return;
            }

            // No activity in the form means insert; otherwise its id is kept and the row is
            // updated.
            var isNew = editedActivity == null;

            var activity = new CrmActivity
            {
                Id = editedActivity?.Id ?? 0,
                ProjectId = CurrentProject.Id,
                CustomerName = CurrentProject.CustomerName,
                ContactName = string.IsNullOrWhiteSpace(ContactName) ? CurrentProject.ContactName : ContactName.Trim(),
                ActivityType = ActivityType,
                Subject = Subject.Trim(),
                DueDate = DueDate,
                Status = Status,
                Priority = Priority,
                Notes = Notes
            };

            if (isNew)
            {
                DatabaseService.AddCrmActivity(activity);
            }
            else
            {
                DatabaseService.UpdateCrmActivity(activity);
            }

            // Set before Load so that, if Load selects nothing, the next Save updates this
            // activity instead of inserting it a second time.
            editedActivity = activity;
            Load(SearchText);
            // AddCrmActivity sets the new id on the object, so the id finds the saved row; subject
            // and project are a fallback, which picks the first match when subjects repeat. When
            // the search hides the row, the form keeps the activity Load picked, or the saved one
            // when Load picked none.
            SelectedActivity = Activities.FirstOrDefault(existingActivity => existingActivity.Id == activity.Id)
                ?? Activities.FirstOrDefault(existingActivity => existingActivity.Subject == activity.Subject && existingActivity.ProjectId == activity.ProjectId);
            StatusText = LanguageManager.Format(isNew ? "CrmStatusSaved" : "CrmStatusUpdated", CurrentProject.DisplayName);
        }

        /// <summary>
        /// ClearEntryFields leaves customer and contact alone, so they are refilled from the
        /// project, or emptied when there is none.
        /// </summary>
        private void NewActivity()
        {
            ClearEntryFields();
            CustomerName = CurrentProject?.CustomerName ?? "";
            ContactName = CurrentProject?.ContactName ?? "";
            StatusText = LanguageManager.GetString("CrmStatusNew");
        }

        private void LoadSelectedActivity(CrmActivity activity)
        {
            editedActivity = activity;
            CustomerName = activity.CustomerName;
            ContactName = activity.ContactName;
            ActivityType = activity.ActivityType;
            Subject = activity.Subject;
            DueDate = activity.DueDate;
            Status = activity.Status;
            Priority = activity.Priority;
            Notes = activity.Notes;
        }

        private void ClearEntryFields()
        {
            // Clearing the selection and the activity in the form first makes the next Save
            // insert a new activity instead of overwriting the old one.
            SelectedActivity = null;
            editedActivity = null;
            ActivityType = LanguageManager.GetString("CrmDefaultActivity");
            Subject = "";
            DueDate = "";
            Status = LanguageManager.GetString("CustomerFileStatusOpen");
            Priority = LanguageManager.GetString("CrmDefaultPriority");
            Notes = "";
        }

        /// <summary>
        /// The selection and editedActivity are cleared before Load, so Load does not look for the
        /// deleted id and picks the first remaining activity. With none left, the form keeps the
        /// deleted values, but a Save then inserts them as new.
        /// </summary>
        private void DeleteSelected()
        {
            if (SelectedActivity == null)
            {
                StatusText = LanguageManager.GetString("CrmStatusSelectActivity");
                return;
            }

            DatabaseService.DeleteCrmActivity(SelectedActivity.Id);
            SelectedActivity = null;
            editedActivity = null;
            Load(SearchText);
            StatusText = LanguageManager.GetString("CrmStatusDeleted");
        }

        /// <summary>
        /// Only the Status of the selected object is changed and written; unsaved edits in the
        /// other form fields are not saved. Status is then copied into the form so that it shows
        /// the new value.
        /// </summary>
        private void MarkSelectedDone()
        {
            if (SelectedActivity == null)
            {
                StatusText = LanguageManager.GetString("CrmStatusSelectActivity");
                return;
            }

            SelectedActivity.Status = "Erledigt";
            DatabaseService.UpdateCrmActivity(SelectedActivity);
            Status = SelectedActivity.Status;
            var completedActivityId = SelectedActivity.Id;
            Load(SearchText);
            // Unlike Load's fallback to the first activity, this leaves no selection when the
            // reloaded list lacks the completed row.
            SelectedActivity = Activities.FirstOrDefault(activity => activity.Id == completedActivityId);
            StatusText = LanguageManager.GetString("CrmStatusMarkedDone");
        }
    }
}
