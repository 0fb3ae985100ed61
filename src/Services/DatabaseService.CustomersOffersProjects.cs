/*
 * Reads and writes customers, offers with their line items, and projects in the SQLite database
 * that DatabaseConfiguration names. Each public method first calls Initialize, then opens its own
 * short-lived connection and disposes it before returning. Reads turn NULL columns into fixed
 * defaults, so callers get empty strings, zeros or the listed defaults and never null. Offer money
 * goes in as decimal and as cents columns and is read back from the cents columns only, through
 * MoneyMath. Writes that touch an offer and its item rows run in one transaction, so they land or
 * roll back together.
 */
using Microsoft.Data.Sqlite;
using ZalriTia.Models;

namespace ZalriTia.Services;

public static partial class DatabaseService
{
    /// <summary>
    /// Read on every access, so each new connection opens whatever database DatabaseConfiguration
    /// reports as active at that moment (demo switch, data-folder override, foreign keys on).
    /// </summary>
    private static string ConnectionString => DatabaseConfiguration.ConnectionString;

    /// <summary>
    /// Runs one statement that returns no rows on a connection the caller already opened and still
    /// owns. Any SqliteException reaches the caller unchanged.
    /// </summary>
    private static void Execute(
        SqliteConnection connection,
        string sql)
    {
        using var command = connection.CreateCommand();

        command.CommandText = sql;

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same as Execute, except one error is ignored: SQLite error code 1 whose message contains
    /// "duplicate column name", compared without regard to case. Adding a column that already
    /// exists therefore returns quietly, and every other failure still throws.
    /// </summary>
    private static void TryExecute(
        SqliteConnection connection,
        string sql)
    {
        try
        {
            using var command = connection.CreateCommand();

            command.CommandText = sql;

            command.ExecuteNonQuery();
        }
        catch (SqliteException ex)
            when (
                ex.SqliteErrorCode == 1 &&
                ex.Message.Contains(
                    "duplicate column name",
                    StringComparison.OrdinalIgnoreCase))
        {
        }
    }



    /// <summary>
    /// Returns customers with the highest Id first. A null, empty or whitespace-only search returns
    /// all rows. Any other text is matched as a substring against six text columns.
    /// </summary>
    public static List<Customer> GetCustomers(string searchText = "")
    {
        // Initialize is called before the connection opens, as in every public method here.
        Initialize();
        var customers = new List<Customer>();

        using var connection = new SqliteConnection(ConnectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        // --- Normal Query ohne Suche ---
        if (string.IsNullOrWhiteSpace(searchText))
        {
            command.CommandText = @"SELECT Id, CompanyName, ContactName, Phone, Email, City, Notes FROM Customers ORDER BY Id DESC;";
        }
        // --- Query mit Suchmaske ---
        else
        {
            // One $Search parameter is used for all six LIKE tests. A row matches if any one
            // column contains the text. For ASCII letters SQLite's LIKE ignores case.
            command.CommandText = @"SELECT Id, CompanyName, ContactName, Phone, Email, City, Notes
                                        FROM Customers
                                        WHERE CompanyName LIKE $Search
                                           OR ContactName LIKE $Search
                                           OR Phone LIKE $Search
                                           OR Email LIKE $Search
                                           OR City LIKE $Search
                                           OR Notes LIKE $Search
                                        ORDER BY Id DESC;";

            // For a search of "ber" the bound value is "%ber%", so "Berlin" and "Hamburg" both
            // match. A % or _ inside the search text also acts as a wildcard. The text is bound as
            // it was typed, without trimming.
            command.Parameters.AddWithValue("$Search", $"%{searchText}%");
        }



        using var reader = command.ExecuteReader();

        // Each column is read by its position in the SELECT list. Reordering that list means
        // changing these indexes too.
        while (reader.Read())
        {
            // Id is read without a NULL check and is taken as always set. Every other column falls
            // back to an empty string when it is NULL.
            customers.Add(new Customer
            {
                Id = reader.GetInt32(0),
                CompanyName = reader.IsDBNull(1) ? "" : reader.GetString(1),
                ContactName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Phone = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Email = reader.IsDBNull(4) ? "" : reader.GetString(4),
                City = reader.IsDBNull(5) ? "" : reader.GetString(5),

                Notes =
                    reader.IsDBNull(6)
                    ? ""
                    : reader.GetString(6)
            });
        }

        return customers;
    }

    /// <summary>
    /// Inserts one customer. The customer's own Id is ignored, and the new id is not written back
    /// to the object.
    /// </summary>
    public static void AddCustomer(Customer customer)
    {
        Initialize();
        using var connection = new SqliteConnection(ConnectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"INSERT INTO Customers
                (CompanyName, ContactName, Phone, Email, City, Notes, CreatedAt)
                VALUES ($CompanyName, $ContactName, $Phone, $Email, $City, $Notes, $CreatedAt);";

        command.Parameters.AddWithValue("$CompanyName", customer.CompanyName);
        command.Parameters.AddWithValue("$ContactName", customer.ContactName);

        command.Parameters.AddWithValue("$Phone", customer.Phone);
        command.Parameters.AddWithValue("$Email", customer.Email);

        command.Parameters.AddWithValue("$City", customer.City);
        command.Parameters.AddWithValue("$Notes", customer.Notes);
        // CreatedAt is local time formatted as "yyyy-MM-dd HH:mm:ss". Strings in this form sort in
        // time order.
        command.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes by primary key. An id with no matching row changes nothing and raises no error.
    /// </summary>
    public static void DeleteCustomer(int id)
    {
        Initialize();
        using var connection = new SqliteConnection(ConnectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"DELETE FROM Customers WHERE Id = $Id;";

        command.Parameters.AddWithValue("$Id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns offers with the highest Id first, each with its Items list filled. Blank search
    /// returns all offers. Otherwise offer number, customer name, title, service type and status
    /// are matched by substring.
    /// </summary>
    public static List<Offer> GetOffers(string searchText = "")
    {
        Initialize();
        var offers = new List<Offer>();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        if (string.IsNullOrWhiteSpace(searchText))
        {
            // Only the *Cents money columns are selected, so amounts come back from the integer
            // cents values and not from the decimal columns that AddOffer also writes.
            command.CommandText =
            @"SELECT Id,ProjectId,OfferNumber,CustomerId,CustomerName,RecipientContact,RecipientStreet,RecipientZipCode,RecipientCity,RecipientCountry,RecipientEmail,RecipientPhone,Title,ServiceType,MaterialCostCents,WorkHours,HourlyRateCents,DiscountAmountCents,NetAmountCents,VatRate,GrossAmountCents,Status,IntroductionText,ClosingText,HideItemsTable,CreatedAt
                                        FROM Offers
                                        ORDER BY Id DESC;";
        }
        else
        {
            command.CommandText =
            @"SELECT Id,ProjectId,OfferNumber,CustomerId,CustomerName,RecipientContact,RecipientStreet,RecipientZipCode,RecipientCity,RecipientCountry,RecipientEmail,RecipientPhone,Title,ServiceType,MaterialCostCents,WorkHours,HourlyRateCents,DiscountAmountCents,NetAmountCents,VatRate,GrossAmountCents,Status,IntroductionText,ClosingText,HideItemsTable,CreatedAt
                                        FROM Offers
                                        WHERE OfferNumber LIKE $Search
                                           OR CustomerName LIKE $Search
                                           OR Title LIKE $Search
                                           OR ServiceType LIKE $Search
                                           OR Status LIKE $Search
                                        ORDER BY Id DESC;";

            // Built like the customer search: the text is wrapped in % on both sides, and one
            // parameter serves all five LIKE tests.
            command.Parameters.AddWithValue(
                "$Search",
                $"%{searchText}%");
        }

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // NULL text becomes "" and NULL ids become 0. NULL money becomes 0m, and a NULL
            // VatRate becomes 19m. WorkHours and VatRate are stored as REAL and go through double
            // before becoming decimal.
            var offer = new Offer
            {
                Id =
                    reader.GetInt32(0),
                ProjectId =
                    reader.IsDBNull(1)
                    ? 0
                    : reader.GetInt32(1),
                OfferNumber =
                    reader.IsDBNull(2)
                    ? ""
                    : reader.GetString(2),
                CustomerId =
                    reader.IsDBNull(3)
                    ? 0
                    : reader.GetInt32(3),
                CustomerName =
                    reader.IsDBNull(4)
                    ? ""
                    : reader.GetString(4),
                RecipientContact =
                    reader.IsDBNull(5)
                    ? ""
                    : reader.GetString(5),
                RecipientStreet =
                    reader.IsDBNull(6)
                    ? ""
                    : reader.GetString(6),
                RecipientZipCode =
                    reader.IsDBNull(7)
                    ? ""
                    : reader.GetString(7),
                RecipientCity =
                    reader.IsDBNull(8)
                    ? ""
                    : reader.GetString(8),
                RecipientCountry =
                    reader.IsDBNull(9)
                    ? ""
                    : reader.GetString(9),
                RecipientEmail =
                    reader.IsDBNull(10)
                    ? ""
                    : reader.GetString(10),
                RecipientPhone =
                    reader.IsDBNull(11)
                    ? ""
                    : reader.GetString(11),
                Title =
                    reader.IsDBNull(12)
                    ? ""
                    : reader.GetString(12),
                ServiceType =
                    reader.IsDBNull(13)
                    ? ""
                    : reader.GetString(13),
                MaterialCost =
                    reader.IsDBNull(14)
                    ? 0m
                    : MoneyMath.FromCents(
                        reader.GetInt64(14)),
                WorkHours =
                    reader.IsDBNull(15)
                    ? 0m
                    : Convert.ToDecimal(
                        reader.GetDouble(15)),
                HourlyRate =
                    reader.IsDBNull(16)
                    ? 0m
                    : MoneyMath.FromCents(
                        reader.GetInt64(16)),
                DiscountAmount =
                    reader.IsDBNull(17)
                    ? 0m
                    : MoneyMath.FromCents(
                        reader.GetInt64(17)),
                NetAmount =
                    reader.IsDBNull(18)
                    ? 0m
                    : MoneyMath.FromCents(
                        reader.GetInt64(18)),
                VatRate =
                    reader.IsDBNull(19)
                    ? 19m
                    : Convert.ToDecimal(
                        reader.GetDouble(19)),
                GrossAmount =
                    reader.IsDBNull(20)
                    ? 0m
                    : MoneyMath.FromCents(
                        reader.GetInt64(20)),
                Status =
                    reader.IsDBNull(21)
                    ? ""
                    : reader.GetString(21),
                IntroductionText =
                    reader.IsDBNull(22)
                    ? ""
                    : reader.GetString(22),
                ClosingText =
                    reader.IsDBNull(23)
                    ? ""
                    : reader.GetString(23),
                HideItemsTable =
                    !reader.IsDBNull(24) &&
                    reader.GetInt32(24) == 1,
                CreatedAt =
                    reader.IsDBNull(25)
                    ? ""
                    : reader.GetString(25)
            };

            // Runs a second command on the same connection while this reader is still open. This
            // is one extra query per offer, so 50 offers mean 51 queries.
            offer.Items =
                GetOfferItems(
                    connection,
                    offer.Id);

            offers.Add(offer);
        }

        return offers;
    }

    /// <summary>
    /// Loads the items of one offer using a connection the caller opened. This method neither opens
    /// nor closes it and does not call Initialize.
    /// </summary>
    private static List<OfferItem> GetOfferItems(SqliteConnection connection, int offerId)
    {
        var items = new List<OfferItem>();

        using var command = connection.CreateCommand();

        // Items are sorted by Position and then by Id, so two items with the same Position keep
        // their insert order.
        command.CommandText =
        @"SELECT Id,OfferId,Position,CatalogItemId,ProductName,
                                           Description,Unit,Quantity,UnitPriceCents,TaxRate
                                    FROM OfferItems
                                    WHERE OfferId = $OfferId
                                    ORDER BY Position ASC, Id ASC;";

        command.Parameters.AddWithValue("$OfferId", offerId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Id, OfferId and Position are read without NULL checks. A NULL Unit becomes "Stk.", a
            // NULL Quantity becomes 1 and a NULL TaxRate becomes 19. A NULL CatalogItemId becomes
            // 0.
            items.Add(new OfferItem
            {
                Id = reader.GetInt32(0),
                OfferId = reader.GetInt32(1),
                Position = reader.GetInt32(2),

                CatalogItemId =
                    reader.IsDBNull(3)
                        ? 0
                        : reader.GetInt32(3),

                ProductName =
                    reader.IsDBNull(4)
                        ? ""
                        : reader.GetString(4),

                Description =
                    reader.IsDBNull(5)
                        ? ""
                        : reader.GetString(5),

                Unit =
                    reader.IsDBNull(6)
                        ? "Stk."
                        : reader.GetString(6),

                Quantity =
                    reader.IsDBNull(7)
                        ? 1m
                        : Convert.ToDecimal(reader.GetDouble(7)),

                UnitPrice =
                    reader.IsDBNull(8)
                        ? 0m
                        : MoneyMath.FromCents(
                            reader.GetInt64(8)),

                TaxRate =
                    reader.IsDBNull(9)
                        ? 19m
                        : Convert.ToDecimal(
                            reader.GetDouble(9))
            });
        }

        return items;
    }

    /// <summary>
    /// Calls Initialize first so the database is ready, then hands the work to
    /// DatabaseNumberService. Its result is returned unchanged.
    /// </summary>
    public static string GenerateOfferNumber()
    {
        Initialize();

        return DatabaseNumberService.GenerateOfferNumber();
    }

    /// <summary>
    /// Inserts an offer and all of its items in one transaction. If the trimmed offer number
    /// already exists, it throws InvalidOperationException with the message
    /// "OFFER_NUMBER_ALREADY_EXISTS" and writes nothing.
    /// </summary>
    public static void AddOffer(Offer offer)
    {
        Initialize();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        // The transaction is disposed without Commit on any exception. That rolls back the offer
        // row and any item rows already written.
        using var transaction =
            connection.BeginTransaction();

        // The duplicate check runs inside the same transaction as the insert that follows, on the
        // same connection.
        using (var duplicate =
               connection.CreateCommand())
        {
            duplicate.Transaction = transaction;

            duplicate.CommandText =
            @"SELECT COUNT(*) FROM Offers WHERE OfferNumber=$Number;";

            // The number is trimmed here and again for the insert, so " A-17 " counts as a
            // duplicate of "A-17". A null number is checked and stored as "".
            duplicate.Parameters.AddWithValue(
                "$Number",
                offer.OfferNumber?.Trim() ?? "");

            if (Convert.ToInt32(
                    duplicate.ExecuteScalar()) > 0)
            {
                throw new InvalidOperationException(
                    "OFFER_NUMBER_ALREADY_EXISTS");
            }
        }

        using var command =
            connection.CreateCommand();

        command.Transaction = transaction;

        // The INSERT and SELECT last_insert_rowid() run as one command. ExecuteScalar below
        // therefore returns the rowid of the offer row just written.
        command.CommandText =
        @"INSERT INTO Offers
                (ProjectId,OfferNumber,CustomerId,CustomerName,RecipientContact,RecipientStreet,RecipientZipCode,RecipientCity,RecipientCountry,RecipientEmail,RecipientPhone,Title,ServiceType,MaterialCost,MaterialCostCents,WorkHours,HourlyRate,HourlyRateCents,DiscountAmount,DiscountAmountCents,NetAmount,NetAmountCents,VatRate,GrossAmount,GrossAmountCents,Status,IntroductionText,ClosingText,HideItemsTable,CreatedAt)
                VALUES ($ProjectId,$OfferNumber,$CustomerId,$CustomerName,$RecipientContact,$RecipientStreet,$RecipientZipCode,$RecipientCity,$RecipientCountry,$RecipientEmail,$RecipientPhone,$Title,$ServiceType,$MaterialCost,$MaterialCostCents,$WorkHours,$HourlyRate,$HourlyRateCents,$DiscountAmount,$DiscountAmountCents,$NetAmount,$NetAmountCents,$VatRate,$GrossAmount,$GrossAmountCents,$Status,$IntroductionText,$ClosingText,$HideItemsTable,$CreatedAt);
                SELECT last_insert_rowid();";

        command.Parameters.AddWithValue(
            "$ProjectId",
            offer.ProjectId);

        command.Parameters.AddWithValue(
            "$OfferNumber",
            offer.OfferNumber?.Trim() ?? "");

        command.Parameters.AddWithValue(
            "$CustomerId",
            offer.CustomerId);

        command.Parameters.AddWithValue(
            "$CustomerName",
            offer.CustomerName);

        command.Parameters.AddWithValue(
            "$RecipientContact",
            offer.RecipientContact ?? "");

        command.Parameters.AddWithValue(
            "$RecipientStreet",
            offer.RecipientStreet ?? "");

        command.Parameters.AddWithValue(
            "$RecipientZipCode",
            offer.RecipientZipCode ?? "");

        command.Parameters.AddWithValue(
            "$RecipientCity",
            offer.RecipientCity ?? "");

        command.Parameters.AddWithValue(
            "$RecipientCountry",
            offer.RecipientCountry ?? "");

        command.Parameters.AddWithValue(
            "$RecipientEmail",
            offer.RecipientEmail ?? "");

        command.Parameters.AddWithValue(
            "$RecipientPhone",
            offer.RecipientPhone ?? "");

        command.Parameters.AddWithValue(
            "$Title",
            offer.Title);

        command.Parameters.AddWithValue(
            "$ServiceType",
            offer.ServiceType);

        // Each amount is stored twice: as the decimal value and as MoneyMath.ToCents of that
        // value. GetOffers reads only the cents columns back.
        command.Parameters.AddWithValue(
            "$MaterialCost",
            offer.MaterialCost);
        command.Parameters.AddWithValue(
            "$MaterialCostCents",
            MoneyMath.ToCents(offer.MaterialCost));
        command.Parameters.AddWithValue(
            "$WorkHours",
            offer.WorkHours);
        command.Parameters.AddWithValue(
            "$HourlyRate",
            offer.HourlyRate);
        command.Parameters.AddWithValue(
            "$HourlyRateCents",
            MoneyMath.ToCents(offer.HourlyRate));
        command.Parameters.AddWithValue(
            "$DiscountAmount",
            offer.DiscountAmount);
        command.Parameters.AddWithValue(
            "$DiscountAmountCents",
            MoneyMath.ToCents(offer.DiscountAmount));
        command.Parameters.AddWithValue(
            "$NetAmount",
            offer.NetAmount);
        command.Parameters.AddWithValue(
            "$NetAmountCents",
            MoneyMath.ToCents(offer.NetAmount));
        command.Parameters.AddWithValue(
            "$VatRate",
            offer.VatRate);
        command.Parameters.AddWithValue(
            "$GrossAmount",
            offer.GrossAmount);
        command.Parameters.AddWithValue(
            "$GrossAmountCents",
            MoneyMath.ToCents(offer.GrossAmount));
        command.Parameters.AddWithValue(
            "$Status",
            offer.Status);

        command.Parameters.AddWithValue(
            "$IntroductionText",
            offer.IntroductionText ?? "");

        command.Parameters.AddWithValue(
            "$ClosingText",
            offer.ClosingText ?? "");

        // The bool is stored as 1 or 0. GetOffers treats only 1 as true.
        command.Parameters.AddWithValue(
            "$HideItemsTable",
            offer.HideItemsTable ? 1 : 0);

        // A CreatedAt the caller already set, such as from an import, is kept. A blank one is
        // replaced with local time now. The value is also written back to the offer object.
        offer.CreatedAt = string.IsNullOrWhiteSpace(offer.CreatedAt) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : offer.CreatedAt;

        command.Parameters.AddWithValue(
            "$CreatedAt",
            offer.CreatedAt);

        // The new id is used only as the foreign key for the item rows. offer.Id on the object
        // keeps whatever value it had.
        var offerId =
            Convert.ToInt32(
                command.ExecuteScalar());

        // One INSERT per item, in list order, each joined to the transaction. Position is stored
        // as given and not renumbered. An empty Items list leaves an offer with no rows in
        // OfferItems.
        foreach (var item in offer.Items)
        {
            using var itemCommand =
                connection.CreateCommand();

            itemCommand.Transaction = transaction;

            itemCommand.CommandText = @"INSERT INTO OfferItems
                    (OfferId,Position,CatalogItemId,ProductName,Description,Unit,Quantity,UnitPrice,UnitPriceCents,TaxRate)
                    VALUES ($OfferId,$Position,$CatalogItemId,$ProductName,$Description,$Unit,$Quantity,$UnitPrice,$UnitPriceCents,$TaxRate);";

            itemCommand.Parameters.AddWithValue(
                "$OfferId", offerId);

            itemCommand.Parameters.AddWithValue(
                "$Position", item.Position);

            itemCommand.Parameters.AddWithValue(
                "$CatalogItemId", item.CatalogItemId);

            itemCommand.Parameters.AddWithValue(
                "$ProductName", item.ProductName);

            itemCommand.Parameters.AddWithValue(
                "$Description", item.Description);

            itemCommand.Parameters.AddWithValue(
                "$Unit", item.Unit);

            itemCommand.Parameters.AddWithValue(
                "$Quantity", item.Quantity);

            itemCommand.Parameters.AddWithValue(
                "$UnitPrice", item.UnitPrice);

            // As with the offer amounts, the unit price is stored both as decimal and as cents.
            // GetOfferItems reads only UnitPriceCents.
            itemCommand.Parameters.AddWithValue(
                "$UnitPriceCents",
                MoneyMath.ToCents(item.UnitPrice));

            itemCommand.Parameters.AddWithValue(
                "$TaxRate", item.TaxRate);

            itemCommand.ExecuteNonQuery();
        }

        // Commit comes only after the offer and every item have been inserted. Until then nothing
        // is visible on other connections.
        transaction.Commit();
    }

    /// <summary>
    /// Deletes an offer and its items. If SalesOrderService reports an order for this offer, it
    /// throws InvalidOperationException with the message "OFFER_HAS_SALES_ORDER" and deletes
    /// nothing.
    /// </summary>
    public static void DeleteOffer(int id)
    {
        Initialize();

        // This check runs before the connection opens and outside the transaction below.
        if (SalesOrderService.HasOrderForOffer(id))
        {
            throw new InvalidOperationException(
                "OFFER_HAS_SALES_ORDER");
        }

        using var connection = new SqliteConnection(ConnectionString);

        connection.Open();

        using var transaction =
            connection.BeginTransaction();

        // The item rows are removed before the offer row, so at no step do items point to an offer
        // that no longer exists.
        using var itemsCommand = connection.CreateCommand();

        itemsCommand.Transaction = transaction;

        itemsCommand.CommandText =
            @"DELETE FROM OfferItems WHERE OfferId = $Id;";

        itemsCommand.Parameters.AddWithValue(
            "$Id",
            id);

        itemsCommand.ExecuteNonQuery();

        using var command = connection.CreateCommand();

        command.Transaction = transaction;

        command.CommandText =
            @"DELETE FROM Offers WHERE Id = $Id;";

        command.Parameters.AddWithValue(
            "$Id",
            id);

        command.ExecuteNonQuery();

        // Both deletes commit together. If the second one throws, disposing the transaction also
        // restores the item rows. An id with no rows deletes nothing and does not throw.
        transaction.Commit();
    }

    /// <summary>
    /// Returns projects with the highest Id first. A blank search returns all of them. Otherwise
    /// the text is matched by substring against eight columns, using the same %text% parameter as
    /// the other searches.
    /// </summary>
    public static List<Project> GetProjects(string searchText = "")
    {
        Initialize();
        var projects = new List<Project>();

        using var connection = new SqliteConnection(ConnectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        // --- Normal Query ohne Suche ---
        if (string.IsNullOrWhiteSpace(searchText))
        {
            command.CommandText = @"SELECT Id, ProjectNumber, CustomerName, Title, ServiceType, Status, DueDate, Location, ContactName, Notes, FolderPath
                                        FROM Projects
                                        ORDER BY Id DESC;";
        }
        // --- Query mit Suchmaske ---
        else
        {
            command.CommandText = @"SELECT Id, ProjectNumber, CustomerName, Title, ServiceType, Status, DueDate, Location, ContactName, Notes, FolderPath
                                        FROM Projects
                                        WHERE ProjectNumber LIKE $Search
                                           OR CustomerName LIKE $Search
                                           OR Title LIKE $Search
                                           OR ServiceType LIKE $Search
                                           OR Status LIKE $Search
                                           OR Location LIKE $Search
                                           OR ContactName LIKE $Search
                                           OR Notes LIKE $Search
                                        ORDER BY Id DESC;";

            command.Parameters.AddWithValue("$Search", $"%{searchText}%");
        }

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // All columns except Id fall back to "" when NULL. DueDate comes back as the stored
            // string and is not parsed.
            projects.Add(new Project
            {
                Id = reader.GetInt32(0),
                ProjectNumber =
                    reader.IsDBNull(1)
                    ? ""
                    : reader.GetString(1),
                CustomerName =
                    reader.IsDBNull(2)
                    ? ""
                    : reader.GetString(2),
                Title =
                    reader.IsDBNull(3)
                    ? ""
                    : reader.GetString(3),
                ServiceType =
                    reader.IsDBNull(4)
                    ? ""
                    : reader.GetString(4),
                Status =
                    reader.IsDBNull(5)
                    ? ""
                    : reader.GetString(5),
                DueDate =
                    reader.IsDBNull(6)
                    ? ""
                    : reader.GetString(6),
                Location =
                    reader.IsDBNull(7)
                    ? ""
                    : reader.GetString(7),
                ContactName =
                    reader.IsDBNull(8)
                    ? ""
                    : reader.GetString(8),
                Notes =
                    reader.IsDBNull(9)
                    ? ""
                    : reader.GetString(9),
                FolderPath =
                    reader.IsDBNull(10)
                        ? ""
                        : reader.GetString(10)
            });
        }

        return projects;
    }

    /// <summary>
    /// Creates a folder for the project, then inserts the row with that folder path and writes the
    /// new id into project.Id.
    /// </summary>
    public static void AddProject(Project project)
    {
        Initialize();
        // The folder is created and FolderPath is set on the object before the insert runs. If the
        // insert then throws, the folder already exists and FolderPath is already changed on the
        // object.
        project.FolderPath = ProjectFolderService.CreateProjectFolder(project.Title);

        using var connection = new SqliteConnection(ConnectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        // The INSERT and SELECT last_insert_rowid() run as one command, so ExecuteScalar returns
        // the new project's id.
        command.CommandText =
        @"INSERT INTO Projects
                (ProjectNumber, CustomerName, Title, ServiceType, Status, DueDate, Location, ContactName, Notes, FolderPath, CreatedAt)
                VALUES ($ProjectNumber, $CustomerName, $Title, $ServiceType, $Status, $DueDate, $Location, $ContactName, $Notes, $FolderPath, $CreatedAt);
                SELECT last_insert_rowid();";

        // Unlike UpdateProject, these values are bound without ?? "" fallbacks.
        command.Parameters.AddWithValue(
            "$ProjectNumber",
            project.ProjectNumber);

        command.Parameters.AddWithValue(
            "$CustomerName",
            project.CustomerName);

        command.Parameters.AddWithValue(
            "$Title",
            project.Title);

        command.Parameters.AddWithValue(
            "$ServiceType",
            project.ServiceType);

        command.Parameters.AddWithValue(
            "$Status",
            project.Status);

        command.Parameters.AddWithValue(
            "$DueDate",
            project.DueDate);

        command.Parameters.AddWithValue(
            "$Location",
            project.Location);

        command.Parameters.AddWithValue(
            "$ContactName",
            project.ContactName);

        command.Parameters.AddWithValue(
            "$Notes",
            project.Notes);

        command.Parameters.AddWithValue(
            "$FolderPath",
            project.FolderPath);

        // Uses the same local "yyyy-MM-dd HH:mm:ss" timestamp format as AddCustomer.
        command.Parameters.AddWithValue(
            "$CreatedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        // project.Id is set only after the insert succeeds. If the insert fails, the object keeps
        // its earlier Id.
        project.Id = Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Overwrites the listed columns of the row with project.Id. ProjectNumber and CreatedAt are
    /// not in the SET list and keep their stored values.
    /// </summary>
    public static void UpdateProject(
        Project project)
    {
        Initialize();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // If no row has this Id, the UPDATE affects zero rows. That count is ignored, so no error
        // is raised.
        command.CommandText =
        @"UPDATE Projects SET
                CustomerName = $CustomerName,
                Title = $Title,
                ServiceType = $ServiceType,
                Status = $Status,
                DueDate = $DueDate,
                Location = $Location,
                ContactName = $ContactName,
                Notes = $Notes,
                FolderPath = $FolderPath
              WHERE Id = $Id;";

        command.Parameters.AddWithValue(
            "$Id",
            project.Id);

        // A null property is stored as "" rather than NULL. GetProjects reads either one back as
        // "".
        command.Parameters.AddWithValue(
            "$CustomerName",
            project.CustomerName ?? "");

        command.Parameters.AddWithValue(
            "$Title",
            project.Title ?? "");

        command.Parameters.AddWithValue(
            "$ServiceType",
            project.ServiceType ?? "");

        command.Parameters.AddWithValue(
            "$Status",
            project.Status ?? "");

        command.Parameters.AddWithValue(
            "$DueDate",
            project.DueDate ?? "");

        command.Parameters.AddWithValue(
            "$Location",
            project.Location ?? "");

        command.Parameters.AddWithValue(
            "$ContactName",
            project.ContactName ?? "");

        command.Parameters.AddWithValue(
            "$Notes",
            project.Notes ?? "");

        // FolderPath is written exactly as given. No folder is created or moved here, unlike in
        // AddProject.
        command.Parameters.AddWithValue(
            "$FolderPath",
            project.FolderPath ?? "");

        command.ExecuteNonQuery();
    }
}
