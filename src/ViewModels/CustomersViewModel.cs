/*
 * Backs the customer master-data editor. A search text fills Customers from the repository, and
 * selecting a customer copies it into CurrentCustomer for editing. Commands create, save or delete
 * a customer, or clear the search. Every change to SearchText runs Load, which resets the
 * selection and the edit buffer, so it discards unsaved edits. After a save the search is switched
 * to the saved customer number so the record is listed and selected again.
 */
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace ZalriTia.ViewModels;

public class CustomersViewModel : ViewModelBase
{
    private string searchText = "";
    private string statusText = LanguageManager.GetString("CustomersStatusReady");
    private Customer? selectedCustomer;
    /// <summary>
    /// Edit buffer bound to the form, kept apart from the listed Customer objects.
    /// </summary>
    private Customer currentCustomer = new();

    public ObservableCollection<Customer> Customers { get; } = new();

    public Customer CurrentCustomer
    {
        get => currentCustomer;
        set => SetProperty(ref currentCustomer, value);
    }

    public Customer? SelectedCustomer
    {
        get => selectedCustomer;
        set
        {
            // The copy keeps the list entry unchanged until saved; a null selection leaves
            // CurrentCustomer as it is.
            if (SetProperty(ref selectedCustomer, value) && value is not null)
            {
                CurrentCustomer = new Customer
                {
                    Id = value.Id,
                    CustomerNumber = value.CustomerNumber,
                    CompanyName = value.CompanyName,
                    Salutation = value.Salutation,
                    ContactPerson = value.ContactPerson,
                    Phone = value.Phone,
                    Mobile = value.Mobile,
                    Email = value.Email,
                    Website = value.Website,
                    Street = value.Street,
                    ZipCode = value.ZipCode,
                    City = value.City,
                    Country = value.Country,
                    VatId = value.VatId,
                    TaxNumber = value.TaxNumber,
                    CustomerType = value.CustomerType,
                    CustomerGroup = value.CustomerGroup,
                    PriceGroup = value.PriceGroup,
                    Status = value.Status,
                    PaymentStatus = value.PaymentStatus,
                    PaymentTerm = value.PaymentTerm,
                    IsActive = value.IsActive,
                    CreatedBy = value.CreatedBy,
                    LastEditedBy = value.LastEditedBy,
                    LastContactDate = value.LastContactDate,
                    TotalProjects = value.TotalProjects,
                    TotalOffers = value.TotalOffers,
                    TotalInvoices = value.TotalInvoices,
                    OpenAmount = value.OpenAmount,
                    Notes = value.Notes,
                    CreatedAt = value.CreatedAt,
                    UpdatedAt = value.UpdatedAt
                };
                StatusText = LanguageManager.Format("CustomersStatusLoadedCustomer", CurrentCustomer.CompanyName);
            }
        }
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Any change, including each typed character, reloads the list and drops the current
            // selection and edits.
            if (SetProperty(ref searchText, value))
                Load();
        }
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ChangeCustomerCommand { get; }
    public bool ShowPersistentDocumentActions => true;

    public CustomersViewModel()
    {
        // Each language switch replaces whatever status is showing with the ready text.
        LanguageManager.LanguageChanged += (_, _) => StatusText = LanguageManager.GetString("CustomersStatusReady");

        NewCommand = new RelayCommand(_ => NewCustomer());
        SaveCommand = new RelayCommand(_ => SaveCustomer());
        DeleteCommand = new RelayCommand(_ => DeleteCustomer());
        RefreshCommand = new RelayCommand(_ => Load());
        ChangeCustomerCommand = new RelayCommand(_ => ChangeCustomer());

        // At startup SearchText is empty, so this only shows the search prompt and queries
        // nothing.
        Load();
    }

    public void Load()
    {
        Customers.Clear();
        SelectedCustomer = null;
        CurrentCustomer = new Customer();

        // The emptiness check uses the raw text, while the query below uses the trimmed text.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            StatusText = LanguageManager.GetString("CustomersStatusSearchPrompt");
            return;
        }

        foreach (var customer in CustomerRepository.GetCustomers(SearchText.Trim()))
            Customers.Add(customer);

        StatusText = LanguageManager.Format("CustomersStatusLoaded", Customers.Count);
    }

    private void NewCustomer()
    {
        SelectedCustomer = null;
        // Starts with an empty customer number and localized defaults for country, type, status
        // and payment status.
        CurrentCustomer = new Customer
        {
            CustomerNumber = "",
            Country = LanguageManager.GetString("CustomersDefaultCountry"),
            CustomerType = LanguageManager.GetString("CustomersDefaultType"),
            Status = LanguageManager.GetString("CustomersDefaultStatus"),
            PaymentStatus = LanguageManager.GetString("CustomersDefaultPaymentStatus"),
            IsActive = true
        };
        StatusText = LanguageManager.GetString("CustomersStatusNew");
    }

    private void ChangeCustomer()
    {
        // Clearing the text runs Load through the setter, which empties the list and the form; the
        // next line sets the prompt again.
        SearchText = "";
        StatusText = LanguageManager.GetString("CustomersStatusSearchPrompt");
    }

    private void SaveCustomer()
    {
        if (string.IsNullOrWhiteSpace(CurrentCustomer.CompanyName))
        {
            StatusText = LanguageManager.GetString("CustomersStatusCompanyRequired");
            return;
        }

        try
        {
            // Only a duplicate-number failure, recognized by its exact message, is caught;
            // CurrentCustomer stays on the form for correction, and other exceptions propagate.
            CustomerRepository.Save(CurrentCustomer);
        }
        catch (InvalidOperationException exception) when (exception.Message == "CUSTOMER_NUMBER_DUPLICATE")
        {
            StatusText = LanguageManager.GetString("CustomersStatusNumberDuplicate");
            return;
        }

        // Read after Save because the repository may have assigned or changed the number.
        var savedCustomerNumber = CurrentCustomer.CustomerNumber;

        // If the search already equals the number, setting it would not change the property and
        // Load would not run, so Load is called directly; for example, searching "k-1001" and
        // saving "K-1001" compares as equal.
        if (!string.Equals(SearchText, savedCustomerNumber, StringComparison.CurrentCultureIgnoreCase))
        {
            SearchText = savedCustomerNumber;
        }
        else
        {
            Load();
        }

        // Matches the number exactly, including case, and falls back to the last listed customer,
        // or null if the list is empty; the selection sets a status that the next line replaces.
        SelectedCustomer = Customers.FirstOrDefault(x => x.CustomerNumber == savedCustomerNumber)
                           ?? Customers.LastOrDefault();
        StatusText = LanguageManager.Format("CustomersStatusSaved", savedCustomerNumber);
    }

    private void DeleteCustomer()
    {
        if (SelectedCustomer is null)
        {
            StatusText = LanguageManager.GetString("CustomersStatusSelectFirst");
            return;
        }

        var result = MessageBox.Show(
            LanguageManager.Format("CustomersDeleteQuestion", SelectedCustomer.CompanyName),
            LanguageManager.GetString("CustomersDeleteTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        CustomerRepository.Delete(SelectedCustomer.Id);
        // Load then refreshes the list for the current search and resets the selection and the
        // edit buffer once more.
        NewCustomer();
        Load();
        StatusText = LanguageManager.GetString("CustomersStatusDeleted");
    }
}
