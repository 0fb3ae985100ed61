/*
 * Edits the contacts of one customer chosen from the full customer list, which comes from
 * CustomerRepository, while contacts go through CustomerContactRepository. Choosing a customer
 * reloads its contacts and starts an empty contact. Choosing a contact copies it into
 * CurrentContact, the object the form edits, so the listed contact stays unchanged until
 * SaveContact. Save and delete write through the repository and then reload the contact list.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public class CustomerContactsViewModel : ViewModelBase
{
    public ObservableCollection<Customer> Customers { get; } = new();
    public ObservableCollection<CustomerContact> Contacts { get; } = new();

    private Customer? selectedCustomer;

    public Customer? SelectedCustomer
    {
        get => selectedCustomer;
        set
        {
            // NewContact runs after LoadContacts, so StatusText ends with the new-contact message
            // rather than the contact count.
            if (SetProperty(ref selectedCustomer, value))
            {
                LoadContacts();
                NewContact();
            }
        }
    }

    private CustomerContact? selectedContact;

    public CustomerContact? SelectedContact
    {
        get => selectedContact;
        set
        {
            if (SetProperty(ref selectedContact, value) && value != null)
            {
                LoadSelectedContact(value);
                StatusText = LanguageManager.Format("ContactsStatusLoadedOne", CurrentContact.FullName);
            }
        }
    }

    private CustomerContact currentContact = new();

    public CustomerContact CurrentContact
    {
        get => currentContact;
        set => SetProperty(ref currentContact, value);
    }

    private string statusText = LanguageManager.GetString("ContactsStatusReady");

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }

    public CustomerContactsViewModel()
    {
        RefreshCommand = new RelayCommand(_ => Load());
        NewCommand = new RelayCommand(_ => NewContact());
        SaveCommand = new RelayCommand(_ => SaveContact());
        DeleteCommand = new RelayCommand(_ => DeleteContact());

        Load();
    }

    /// <summary>
    /// The customer id is read before Clear so the same customer can be reselected among the fresh
    /// objects, with a fallback to the first. LoadContacts runs again because the setter loads
    /// contacts only on a change, and it leaves the contact count in StatusText.
    /// </summary>
    public void Load()
    {
        var selectedCustomerId = SelectedCustomer?.Id;

        Customers.Clear();

        foreach (var customer in CustomerRepository.GetCustomers(""))
        {
            Customers.Add(customer);
        }

        SelectedCustomer = selectedCustomerId is not null
            ? Customers.FirstOrDefault(customer => customer.Id == selectedCustomerId.Value) ?? Customers.FirstOrDefault()
            : Customers.FirstOrDefault();

        LoadContacts();
    }

    /// <summary>
    /// When no customer has the id, the selection becomes null and LoadContacts runs regardless of
    /// the setter, so the list ends empty and StatusText asks for a customer.
    /// </summary>
    public void LoadForCustomer(int customerId)
    {
        Customers.Clear();

        foreach (var customer in CustomerRepository.GetCustomers(""))
        {
            Customers.Add(customer);
        }

        SelectedCustomer = Customers.FirstOrDefault(customer => customer.Id == customerId);

        if (SelectedCustomer == null)
        {
            LoadContacts();
        }
    }

    /// <summary>
    /// When the contact is already the selected object, CurrentContact is refilled directly, so the
    /// stored values replace any unsaved edits.
    /// </summary>
    public void OpenForEditing(CustomerContact contact)
    {
        if (!ReferenceEquals(SelectedContact, contact))
        {
            SelectedContact = contact;
            return;
        }

        LoadSelectedContact(contact);
        StatusText = LanguageManager.Format("ContactsStatusLoadedOne", CurrentContact.FullName);
    }

    private void LoadContacts()
    {
        Contacts.Clear();

        // A null selection and an id of 0 or less both count as no customer.
        if (SelectedCustomer == null || SelectedCustomer.Id <= 0)
        {
            StatusText = LanguageManager.GetString("ContactsStatusSelectCustomer");
            return;
        }

        foreach (var contact in CustomerContactRepository.GetByCustomerId(SelectedCustomer.Id))
        {
            Contacts.Add(contact);
        }

        StatusText = LanguageManager.Format("ContactsStatusLoadedCount", Contacts.Count);
    }

    private void NewContact()
    {
        CurrentContact = new CustomerContact
        {
            CustomerId = SelectedCustomer?.Id ?? 0
        };

        SelectedContact = null;
        StatusText = LanguageManager.GetString("ContactsStatusNew");
    }

    /// <summary>
    /// Copies field by field into a new object, so edits bound to CurrentContact stay off the
    /// listed contact until they are saved.
    /// </summary>
    private void LoadSelectedContact(CustomerContact contact)
    {
        CurrentContact = new CustomerContact
        {
            Id = contact.Id,
            CustomerId = contact.CustomerId,
            FirstName = contact.FirstName,
            LastName = contact.LastName,
            Position = contact.Position,
            Phone = contact.Phone,
            Mobile = contact.Mobile,
            Email = contact.Email,
            IsMainContact = contact.IsMainContact,
            Notes = contact.Notes,
            CreatedAt = contact.CreatedAt,
            UpdatedAt = contact.UpdatedAt
        };
    }

    private void SaveContact()
    {
        if (SelectedCustomer == null || SelectedCustomer.Id <= 0)
        {
            StatusText = LanguageManager.GetString("ContactsStatusSelectCustomer");
            return;
        }

        // Only one of first or last name is required; every other field may stay empty.
        if (string.IsNullOrWhiteSpace(CurrentContact.FirstName) &&
            string.IsNullOrWhiteSpace(CurrentContact.LastName))
        {
            StatusText = LanguageManager.GetString("ContactsStatusNameRequired");
            return;
        }

        // The contact is always saved under the customer selected now, whatever CustomerId it
        // held.
        CurrentContact.CustomerId = SelectedCustomer.Id;
        CustomerContactRepository.Save(CurrentContact);
        LoadContacts();
        // Save writes the id of a new contact back, so the saved row is found by its id; when none
        // matches, the last row is taken.
        SelectedContact = Contacts.FirstOrDefault(x => x.Id == CurrentContact.Id)
            ?? Contacts.LastOrDefault();

        // Selecting the saved contact through the setter first shows the loaded-one status, which
        // this line replaces.
        StatusText = LanguageManager.GetString("ContactsStatusSaved");
    }

    private void DeleteContact()
    {
        if (SelectedContact == null)
        {
            StatusText = LanguageManager.GetString("ContactsStatusSelectContact");
            return;
        }

        var result = MessageBox.Show(
            LanguageManager.Format("ContactsDeleteQuestion", SelectedContact.FullName),
            LanguageManager.GetString("ContactsDeleteTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes returns without changing anything.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        CustomerContactRepository.Delete(SelectedContact.Id);
        // NewContact clears the selection and the form, so the form no longer holds the deleted
        // contact's id.
        NewContact();
        LoadContacts();
        StatusText = LanguageManager.GetString("ContactsStatusDeleted");
    }
}
