/*
 * Plain data classes for the customer file: the customer master record, its contacts, its projects
 * and its CRM activities. Contacts and projects point at a customer through CustomerId, while an
 * activity holds a ProjectId and carries the customer and contact only as names. Dates and
 * timestamps are kept as text. The display properties are computed on each read from the stored
 * fields.
 */
namespace ZalriTia.Models;

/// <summary>
/// Customer master record (table CustomersV11).
/// </summary>
public class Customer
{
    public int Id { get; set; }
    public string CustomerNumber { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string Salutation { get; set; } = "";
    public string ContactPerson { get; set; } = "";
    /// <summary>
    /// Only the legacy Customers table read by DatabaseService.GetCustomers has this column.
    /// </summary>
    public string ContactName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
    public string Website { get; set; } = "";
    public string Street { get; set; } = "";
    public string ZipCode { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "";
    public string VatId { get; set; } = "";
    public string TaxNumber { get; set; } = "";
    public string CustomerType { get; set; } = "";
    public string CustomerGroup { get; set; } = "";
    public string PriceGroup { get; set; } = "";
    public string Status { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
    public string PaymentTerm { get; set; } = "";
    /// <summary>
    /// New records start active; every text property starts empty, so an unsaved customer has no
    /// null strings.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public string CreatedBy { get; set; } = "";
    public string LastEditedBy { get; set; } = "";
    public string LastContactDate { get; set; } = "";
    public int TotalProjects { get; set; }
    public int TotalOffers { get; set; }
    public int TotalInvoices { get; set; }
    public decimal OpenAmount { get; set; }
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

/// <summary>
/// A person at a customer; CustomerId holds the Id of the Customer it belongs to.
/// </summary>
public class CustomerContact
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Position { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
    public bool IsMainContact { get; set; }
    /// <summary>
    /// Not stored: marks the contact built from the customer's own master data.
    /// </summary>
    public bool IsMasterDataContact { get; set; }
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// Trim drops the joining space when one part is empty: a contact with only a last name gives
    /// that name alone, and a contact with no names gives an empty string.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
}

/// <summary>
/// A project kept in the customer file (table CustomerProjects); separate from Project.
/// </summary>
public class CustomerProject
{
    public int Id { get; set; }
    /// <summary>
    /// Links to Customer.Id in the same way as CustomerContact.CustomerId.
    /// </summary>
    public int CustomerId { get; set; }
    public string ProjectNumber { get; set; } = "";
    public string Title { get; set; } = "";
    public string ProjectType { get; set; } = "";
    public string Status { get; set; } = "";
    public string Location { get; set; } = "";
    public string StartDate { get; set; } = "";
    public string DueDate { get; set; } = "";
    public decimal EstimatedAmount { get; set; }
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// Trim only removes the outer spaces, so the separator stays when a part is empty: number
    /// "P-7" with no title gives "P-7 ·", and both empty give "·".
    /// </summary>
    public string DisplayName => (ProjectNumber + " · " + Title).Trim();
}

public class CrmActivity
{
    public int Id { get; set; }
    /// <summary>
    /// The only link an activity holds is this ProjectId; the customer and the contact are copied
    /// in as text.
    /// </summary>
    public int ProjectId { get; set; }
    public string CustomerName { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string ActivityType { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>
    /// Text date, parsed where it is compared.
    /// </summary>
    public string DueDate { get; set; } = "";
    public string Status { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    /// <summary>
    /// Built like CustomerProject.DisplayName, so an empty customer name leaves a trailing "·".
    /// </summary>
    public string DisplayName => (Subject + " · " + CustomerName).Trim();
}
