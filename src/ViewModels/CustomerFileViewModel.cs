/*
 * Backs a customer file screen where the user searches customers by text, picks one, and sees that
 * customer's contacts, projects, email history, offers, sales orders, invoices and payment
 * documents. Changing SelectedCustomer drives the screen: a non-null customer starts a new project
 * draft and reloads all related lists, while null clears them. Projects are edited through
 * CurrentProject, a separate copy, so list items only change when SaveProject writes to the
 * repository and the lists are reloaded. StatusText reports each step through localized strings. A
 * small item class pairs an import field with the CSV column chosen for it.
 */
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace ZalriTia.ViewModels;

/// <summary>
/// Pairs one import field with its chosen CSV column; the field is fixed at construction and only
/// the column can change, with change notification.
/// </summary>
public sealed class CustomerImportMappingItem : ViewModelBase
{
    private CustomerCsvColumnOption selectedColumn;

    public CustomerImportMappingItem(CustomerImportField field, CustomerCsvColumnOption selected)
    {
        Field = field;
        selectedColumn = selected;
    }

    public CustomerImportField Field { get; }

    public CustomerCsvColumnOption SelectedColumn
    {
        get => selectedColumn;
        set => SetProperty(ref selectedColumn, value);
    }
}

public class CustomerFileViewModel : ViewModelBase
{
    private Customer? selectedCustomer;
    private CustomerProject? selectedProject;
    /// <summary>
    /// Edit buffer bound to the project form; it is never null and is replaced rather than reused
    /// when a project is selected or a draft is started.
    /// </summary>
    private CustomerProject currentProject = new();
    private string statusText = LanguageManager.GetString("CustomerFileStatusReady");

    public ObservableCollection<Customer> Customers { get; } = new();
    public ObservableCollection<CustomerContact> Contacts { get; } = new();
    public ObservableCollection<CustomerProject> Projects { get; } = new();
    public ObservableCollection<DocumentEmailHistoryItem> EmailHistory { get; } = new();
    public ObservableCollection<Offer> Offers { get; } = new();
    public ObservableCollection<SalesOrder> SalesOrders { get; } = new();
    public ObservableCollection<Invoice> Invoices { get; } = new();
    public ObservableCollection<WorkflowDocument> PaymentDocuments { get; } = new();

    public Customer? SelectedCustomer
    {
        get => selectedCustomer;
        set
        {
            // For a new customer the draft is created before LoadCustomerData, so
            // LoadCustomerData's summary message replaces the draft's "new project" message and is
            // the one left showing.
            if (SetProperty(ref selectedCustomer, value))
            {
                if (value is not null)
                {
                    CreateNewProjectDraft();
                    LoadCustomerData();
                }
                else
                {
                    // With no customer, LoadCustomerData only clears the lists and returns, and
                    // the form gets an empty project whose CustomerId is 0.
                    LoadCustomerData();
                    CurrentProject = new CustomerProject();
                }
            }
        }
    }

    private string customerSearchText = "";
    public string CustomerSearchText
    {
        get => customerSearchText;
        set
        {
            // Each change of the text runs a repository search at once, and the search also clears
            // the selected customer.
            if (SetProperty(ref customerSearchText, value))
                SearchCustomers();
        }
    }

    public CustomerProject? SelectedProject
    {
        get => selectedProject;
        set
        {
            // Setting null only clears the selection and leaves CurrentProject as it is.
            if (SetProperty(ref selectedProject, value) && value is not null)
            {
                LoadSelectedProject(value);
                StatusText = LanguageManager.Format("CustomerFileStatusProjectLoaded", CurrentProject.DisplayName);
            }
        }
    }

    public CustomerProject CurrentProject
    {
        get => currentProject;
        set => SetProperty(ref currentProject, value);
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    /// <summary>
    /// Computed from SelectedCustomer, so LoadCustomerData raises their change notifications by
    /// hand; a missing customer or blank value shows a dash.
    /// </summary>
    public string SelectedCustomerTaxNumber => string.IsNullOrWhiteSpace(SelectedCustomer?.TaxNumber) ? "—" : SelectedCustomer.TaxNumber;
    public string SelectedCustomerVatId => string.IsNullOrWhiteSpace(SelectedCustomer?.VatId) ? "—" : SelectedCustomer.VatId;

    public ICommand NewProjectCommand { get; }
    public ICommand SaveProjectCommand { get; }
    public ICommand DeleteProjectCommand { get; }
    public ICommand ChangeCustomerCommand { get; }

    public CustomerFileViewModel()
    {
        NewProjectCommand = new RelayCommand(_ => CreateNewProjectDraft());
        SaveProjectCommand = new RelayCommand(_ => SaveProject());
        DeleteProjectCommand = new RelayCommand(_ => DeleteProject());
        ChangeCustomerCommand = new RelayCommand(_ => ChangeCustomer());
    }

    public void Load()
    {
        Customers.Clear();
        // The backing field is written directly so the setter's search does not run, then
        // notification is raised for the binding.
        customerSearchText = "";
        OnPropertyChanged(nameof(CustomerSearchText));
        SelectedCustomer = null;
        LoadCustomerData();
        CurrentProject = new CustomerProject();
        StatusText = LanguageManager.GetString("CustomerFileStatusSearchPrompt");
    }

    private void SearchCustomers()
    {
        Customers.Clear();
        SelectedCustomer = null;
        // Blank or whitespace-only input leaves the list empty and shows the search prompt instead
        // of querying.
        string search = CustomerSearchText.Trim();
        if (string.IsNullOrWhiteSpace(search))
        {
            StatusText = LanguageManager.GetString("CustomerFileStatusSearchPrompt");
            return;
        }
        foreach (var customer in CustomerRepository.GetCustomers(search))
            Customers.Add(customer);
        StatusText = LanguageManager.Format("CustomerFileStatusSearchResults", Customers.Count);
    }

    private void ChangeCustomer()
    {
        Customers.Clear();
        customerSearchText = "";
        OnPropertyChanged(nameof(CustomerSearchText));
        SelectedCustomer = null;
        StatusText = LanguageManager.GetString("CustomerFileStatusSearchPrompt");
    }

    public void OpenProjectForEditing(CustomerProject project)
    {
        // Re-choosing the already selected project would not fire the setter, so the copy is
        // reloaded here, which drops unsaved edits in CurrentProject.
        if (!ReferenceEquals(SelectedProject, project))
        {
            SelectedProject = project;
            return;
        }
        LoadSelectedProject(project);
        StatusText = LanguageManager.Format("CustomerFileStatusProjectLoaded", CurrentProject.DisplayName);
    }

    private void LoadCustomerData()
    {
        Contacts.Clear();
        Projects.Clear();
        EmailHistory.Clear();
        Offers.Clear();
        SalesOrders.Clear();
        Invoices.Clear();
        PaymentDocuments.Clear();
        OnPropertyChanged(nameof(SelectedCustomerTaxNumber));
        OnPropertyChanged(nameof(SelectedCustomerVatId));
        if (SelectedCustomer is null)
            return;

        // The contact person from the customer's master data becomes a synthesized main contact
        // listed first, ahead of the stored contacts.
        if (!string.IsNullOrWhiteSpace(SelectedCustomer.ContactPerson))
        {
            Contacts.Add(new CustomerContact
            {
                CustomerId = SelectedCustomer.Id,
                FirstName = SelectedCustomer.ContactPerson.Trim(),
                Phone = SelectedCustomer.Phone,
                Mobile = SelectedCustomer.Mobile,
                Email = SelectedCustomer.Email,
                IsMainContact = true,
                IsMasterDataContact = true
            });
        }
        foreach (var contact in CustomerContactRepository.GetByCustomerId(SelectedCustomer.Id))
            Contacts.Add(contact);
        foreach (var project in CustomerProjectRepository.GetByCustomerId(SelectedCustomer.Id))
            Projects.Add(project);
        foreach (var email in DocumentEmailHistoryService.GetForCustomer(SelectedCustomer.Id))
            EmailHistory.Add(email);

        // All offers are read unfiltered and then matched either by customer Id or, when an offer
        // has CustomerId 0, by company name ignoring case; for example, an offer named "example
        // ltd" with CustomerId 0 matches a customer "Example Ltd".
        foreach (var offer in DatabaseService.GetOffers("")
            .Where(offer => offer.CustomerId == SelectedCustomer.Id || (offer.CustomerId == 0 && string.Equals(offer.CustomerName, SelectedCustomer.CompanyName, StringComparison.CurrentCultureIgnoreCase))))
            Offers.Add(offer);

        // These blocks must run in this order: orders match loaded offer Ids or the company name,
        // invoices match loaded order Ids or the company name, and payment documents match order
        // Ids only.
        var offerIds = Offers.Select(offer => offer.Id).ToHashSet();
        foreach (var order in SalesOrderService.GetOrders("")
            .Where(order => offerIds.Contains(order.OfferId) || string.Equals(order.CustomerName, SelectedCustomer.CompanyName, StringComparison.CurrentCultureIgnoreCase)))
            SalesOrders.Add(order);

        var orderIds = SalesOrders.Select(order => order.Id).ToHashSet();
        foreach (var invoice in DatabaseService.GetInvoices("")
            .Where(invoice => orderIds.Contains(invoice.SourceSalesOrderId) || string.Equals(invoice.CustomerName, SelectedCustomer.CompanyName, StringComparison.CurrentCultureIgnoreCase)))
            Invoices.Add(invoice);

        foreach (var document in DocumentWorkflowService.GetPaymentDocuments().Where(document => orderIds.Contains(document.SalesOrderId)))
            PaymentDocuments.Add(document);

        StatusText = LanguageManager.Format("CustomerFileStatusSummary", SelectedCustomer.CompanyName, Contacts.Count, Projects.Count);
    }

    private void CreateNewProjectDraft()
    {
        CurrentProject = new CustomerProject
        {
            CustomerId = SelectedCustomer?.Id ?? 0,
            ProjectNumber = CustomerProjectRepository.GenerateProjectNumber(),
            Status = LanguageManager.GetString("CustomerFileStatusOpen")
        };
        // The field is written directly so the SelectedProject setter does not load the old
        // project back over the new draft.
        selectedProject = null;
        OnPropertyChanged(nameof(SelectedProject));
        StatusText = LanguageManager.GetString("CustomerFileStatusNewProject");
    }

    private void LoadSelectedProject(CustomerProject project)
    {
        // Copies the values so that edits on the form do not touch the list item until saved; any
        // property not listed here starts at its default in the copy.
        CurrentProject = new CustomerProject
        {
            Id = project.Id,
            CustomerId = project.CustomerId,
            ProjectNumber = project.ProjectNumber,
            Title = project.Title,
            ProjectType = project.ProjectType,
            Status = project.Status,
            Location = project.Location,
            StartDate = project.StartDate,
            DueDate = project.DueDate,
            EstimatedAmount = project.EstimatedAmount,
            Notes = project.Notes,
            CreatedAt = project.CreatedAt,
            UpdatedAt = project.UpdatedAt
        };
    }

    private void SaveProject()
    {
        // An Id of zero or less counts as a customer that has not been saved yet.
        if (SelectedCustomer is null || SelectedCustomer.Id <= 0)
        {
            StatusText = LanguageManager.GetString("ContactsStatusSelectCustomer");
            return;
        }
        if (string.IsNullOrWhiteSpace(CurrentProject.Title))
        {
            StatusText = LanguageManager.GetString("ProjectsStatusTitleRequired");
            return;
        }
        CurrentProject.CustomerId = SelectedCustomer.Id;
        if (string.IsNullOrWhiteSpace(CurrentProject.ProjectNumber))
            CurrentProject.ProjectNumber = CustomerProjectRepository.GenerateProjectNumber();
        // The number is kept because LoadCustomerData clears and refills Projects, and the saved
        // project is found again by its number.
        var savedProjectNumber = CurrentProject.ProjectNumber;
        CustomerProjectRepository.Save(CurrentProject);
        LoadCustomerData();
        // Selecting it loads a fresh copy and sets a status that the next line replaces; if no
        // project matches, the selection is null and CurrentProject stays the saved object.
        SelectedProject = Projects.FirstOrDefault(x => x.ProjectNumber == savedProjectNumber);
        StatusText = LanguageManager.Format("CustomerFileStatusProjectSaved", savedProjectNumber);
    }

    private void DeleteProject()
    {
        if (SelectedProject is null)
        {
            StatusText = LanguageManager.GetString("ProjectsStatusSelectFirst");
            return;
        }
        // Any answer other than Yes returns without changing anything.
        if (MessageBox.Show(LanguageManager.Format("CustomerFileDeleteQuestion", SelectedProject.Title), LanguageManager.GetString("CustomerFileDeleteTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        CustomerProjectRepository.Delete(SelectedProject.Id);
        // The lists are reloaded first, then a fresh draft clears the selection and the form.
        LoadCustomerData();
        CreateNewProjectDraft();
        StatusText = LanguageManager.GetString("ProjectsStatusDeleted");
    }
}
