/*
 * Exercises the customer, contact and customer-project repositories and the CSV import. Each test
 * saves customers through a helper, works on their contacts, projects or imported rows, and checks
 * what the repositories read back. The assertions expect no other customers, contacts or projects
 * to exist when a test starts.
 */
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Tests;

public class CustomerTests : TestEnvironment
{
    /// <summary>
    /// Saves a customer, then reads it back by its number so callers get the stored row with its
    /// Id. Single throws if the number matches no customer or more than one.
    /// </summary>
    private static Customer SaveCustomer(string number, string company)
    {
        var customer = new Customer { CustomerNumber = number, CompanyName = company, City = "Bonn" };
        CustomerRepository.Save(customer);
        return CustomerRepository.GetCustomers(number).Single();
    }

    [Fact]
    public void ContactComesBackWithItsCustomerLeadsWhenMainAndIsGoneAfterDelete()
    {
        var customer = SaveCustomer("KD-000001", "Alpha GmbH");
        var other = SaveCustomer("KD-000002", "Beta AG");
        CustomerContactRepository.Save(new CustomerContact { CustomerId = customer.Id, FirstName = "Carl", LastName = "Zahn" });
        var adler = new CustomerContact { CustomerId = customer.Id, FirstName = "Anna", LastName = "Adler" };
        CustomerContactRepository.Save(adler);
        adler.Position = "Einkauf";
        // The second save of the same object must update it rather than add a row. After the
        // marked contact is deleted, exactly one contact remains.
        CustomerContactRepository.Save(adler);
        var zahn = CustomerContactRepository.GetByCustomerId(customer.Id).Single(contact => contact.LastName == "Zahn");

        // The contact fetched by last name is marked main and saved. The listing read right after
        // must put it at index 0.
        zahn.IsMainContact = true;
        CustomerContactRepository.Save(zahn);
        var afterMarking = CustomerContactRepository.GetByCustomerId(customer.Id);
        CustomerContactRepository.Delete(zahn.Id);

        // The second customer never got contacts, so its list stays empty even though the first
        // customer has two.
        Assert.Empty(CustomerContactRepository.GetByCustomerId(other.Id));
        Assert.Equal(["Carl Zahn", "Anna Adler"], afterMarking.Select(contact => contact.FullName));
        Assert.True(afterMarking[0].IsMainContact);
        Assert.Equal("Anna Adler", Assert.Single(CustomerContactRepository.GetByCustomerId(customer.Id)).FullName);
    }

    [Fact]
    public void CustomerProjectGetsNextPrNumberIsListedForItsCustomerAndDeleted()
    {
        var customer = SaveCustomer("KD-000001", "Alpha GmbH");
        var project = new CustomerProject { CustomerId = customer.Id, ProjectNumber = CustomerProjectRepository.GenerateProjectNumber(), Title = "Schaufenster" };

        CustomerProjectRepository.Save(project);
        var next = CustomerProjectRepository.GenerateProjectNumber();
        var listed = Assert.Single(CustomerProjectRepository.GetByCustomerId(customer.Id));
        CustomerProjectRepository.Delete(listed.Id);

        // The first generated number is PR-000001. Once that project is saved, the next call
        // yields PR-000002.
        Assert.Equal(("PR-000001", "PR-000002"), (project.ProjectNumber, next));
        Assert.Equal(("PR-000001", "Schaufenster"), (listed.ProjectNumber, listed.Title));
        Assert.Empty(CustomerProjectRepository.GetByCustomerId(customer.Id));
    }

    [Fact]
    public void CsvImportUpdatesCustomersByNumberAndSkipsRowsWithoutCompany()
    {
        SaveCustomer("KD-000001", "Alpha GmbH");
        SaveCustomer("KD-000002", "Beta AG");
        var path = Path.Combine(Root, "kunden.csv");
        // The file is semicolon-separated with a header row. The third data row has an empty
        // company.
        File.WriteAllText(path, "Kundennummer;Firma;Ort\nKD-000001;Alpha GmbH;Köln\nKD-000002;Beta AG & Co. KG;Essen\nKD-000003;;Trier\n");

        // Column indexes are zero-based positions in each row: 0 is the number, 1 the company and
        // 2 the city.
        var result = CustomerImportService.Import(path, new Dictionary<string, int> { ["customerNumber"] = 0, ["companyName"] = 1, ["city"] = 2 });

        // Three data rows are counted, without the header. The two known numbers update in place,
        // nothing is added, and the row without a company is skipped.
        Assert.Equal((3, 0, 2, 1), (result.TotalRows, result.Added, result.Updated, result.Skipped));
        Assert.Equal(["KD-000001 Alpha GmbH Köln", "KD-000002 Beta AG & Co. KG Essen"],
            CustomerRepository.GetCustomers().Select(c => $"{c.CustomerNumber} {c.CompanyName} {c.City}"));
    }
}
