/*
 * Stores customer contacts in a SQLite table and reads them back per customer. Each public method
 * first runs Initialize, which creates the table if needed, and every operation opens its own
 * short-lived connection. Save sends a contact to Insert or Update by its Id, and both share
 * AddParameters for field values and timestamps. Reads map NULL columns to empty strings or zero.
 */
using Microsoft.Data.Sqlite;
using ZalriTia.Models;

namespace ZalriTia.Services;

public static class CustomerContactRepository
{
    private static string ConnectionString =>
        DatabaseConfiguration.ConnectionString;

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS makes repeated calls harmless, which is why every public method
    /// can call it first. The foreign key ties each contact to a row in CustomersV11 with cascading
    /// delete.
    /// </summary>
    public static void Initialize()
    {
        using var conn =
            new SqliteConnection(ConnectionString);

        conn.Open();

        using var cmd =
            conn.CreateCommand();

        cmd.CommandText =
            @"CREATE TABLE IF NOT EXISTS CustomerContacts
            (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CustomerId INTEGER NOT NULL,

                FirstName TEXT,
                LastName TEXT,
                Position TEXT,

                Phone TEXT,
                Mobile TEXT,
                Email TEXT,

                IsMainContact INTEGER DEFAULT 0,

                Notes TEXT,

                CreatedAt TEXT,
                UpdatedAt TEXT,

                FOREIGN KEY(CustomerId)
                    REFERENCES CustomersV11(Id)
                    ON DELETE CASCADE
            );";

        cmd.ExecuteNonQuery();
    }

    public static
    List<CustomerContact>
    GetByCustomerId(
        int customerId)
    {
        Initialize();

        List<CustomerContact>
            list =
            new();

        using var conn =
            new SqliteConnection(
                ConnectionString);

        conn.Open();

        using var cmd =
            conn.CreateCommand();

        // Main contacts come first, then the rest sorted by last and first name; a customer
        // without contacts yields an empty list.
        cmd.CommandText =
@"SELECT *
  FROM CustomerContacts
  WHERE CustomerId=$CustomerId
  ORDER BY IsMainContact DESC,
           LastName,
           FirstName;";

        cmd.Parameters.AddWithValue(
            "$CustomerId",
            customerId);

        using var reader =
            cmd.ExecuteReader();

        while(reader.Read())
        {
            // Columns are looked up by name, so the column order of SELECT * does not matter. NULL
            // text becomes an empty string, and IsMainContact is true only for the stored value 1.
            list.Add(
                new CustomerContact
                {
                    Id =
                        reader.GetInt32(
                        reader.GetOrdinal(
                        "Id")),

                    CustomerId =
                        reader.GetInt32(
                        reader.GetOrdinal(
                        "CustomerId")),

                    FirstName =
                        GetString(
                        reader,
                        "FirstName"),

                    LastName =
                        GetString(
                        reader,
                        "LastName"),

                    Position =
                        GetString(
                        reader,
                        "Position"),

                    Phone =
                        GetString(
                        reader,
                        "Phone"),

                    Mobile =
                        GetString(
                        reader,
                        "Mobile"),

                    Email =
                        GetString(
                        reader,
                        "Email"),

                    IsMainContact =
                        GetInt(
                        reader,
                        "IsMainContact")==1,

                    Notes =
                        GetString(
                        reader,
                        "Notes"),

                    CreatedAt =
                        GetString(
                        reader,
                        "CreatedAt"),

                    UpdatedAt =
                        GetString(
                        reader,
                        "UpdatedAt")
                });
        }

        return list;
    }

    public static
    void Save(
        CustomerContact contact)
    {
        Initialize();

        // Id 0 marks a contact that has not been saved yet. Insert writes the new row id back
        // into the contact, so saving the same object again updates that row.
        if(contact.Id==0)
        {
            Insert(contact);
            return;
        }

        Update(contact);
    }

    private static
    void Insert(
        CustomerContact contact)
    {
        using var conn =
            new SqliteConnection(
                ConnectionString);

        conn.Open();

        using var cmd =
            conn.CreateCommand();

        // The trailing SELECT runs on the same connection right after the insert, so
        // last_insert_rowid returns the id of this new row.
        cmd.CommandText =
@"INSERT INTO CustomerContacts
(
    CustomerId,
    FirstName,
    LastName,
    Position,
    Phone,
    Mobile,
    Email,
    IsMainContact,
    Notes,
    CreatedAt,
    UpdatedAt
)
VALUES
(
    $CustomerId,
    $FirstName,
    $LastName,
    $Position,
    $Phone,
    $Mobile,
    $Email,
    $IsMainContact,
    $Notes,
    $CreatedAt,
    $UpdatedAt
);
SELECT last_insert_rowid();";

        AddParameters(
            cmd,
            contact,
            true);

        // ExecuteScalar yields the row id from the trailing SELECT as a 64-bit integer, and
        // Convert narrows it to the int Id.
        contact.Id =
            Convert.ToInt32(
                cmd.ExecuteScalar());
    }

    private static
    void Update(
        CustomerContact contact)
    {
        using var conn =
            new SqliteConnection(
                ConnectionString);

        conn.Open();

        using var cmd =
            conn.CreateCommand();

        // CustomerId and CreatedAt are not in the SET list, so an update never moves a contact to
        // another customer or changes its creation time; only UpdatedAt is refreshed.
        cmd.CommandText =
@"UPDATE CustomerContacts SET

    FirstName=$FirstName,
    LastName=$LastName,
    Position=$Position,
    Phone=$Phone,
    Mobile=$Mobile,
    Email=$Email,
    IsMainContact=$IsMainContact,
    Notes=$Notes,
    UpdatedAt=$UpdatedAt

WHERE Id=$Id;";

        cmd.Parameters.AddWithValue(
            "$Id",
            contact.Id);

        AddParameters(
            cmd,
            contact,
            false);

        // An Id with no matching row updates nothing and raises no error.
        cmd.ExecuteNonQuery();
    }

    public static
    void Delete(
        int id)
    {
        Initialize();

        using var conn =
            new SqliteConnection(
                ConnectionString);

        conn.Open();

        using var cmd =
            conn.CreateCommand();

        cmd.CommandText =
@"DELETE FROM CustomerContacts
  WHERE Id=$Id;";

        cmd.Parameters.AddWithValue(
            "$Id",
            id);

        // Deleting an id that does not exist affects no rows and does not throw.
        cmd.ExecuteNonQuery();
    }

    private static
    void AddParameters(
        SqliteCommand cmd,
        CustomerContact contact,
        bool isNew)
    {
        // One timestamp per call, in local time and sortable text form; an insert stores it in
        // both CreatedAt and UpdatedAt.
        string now =
            DateTime.Now.ToString(
                "yyyy-MM-dd HH:mm:ss");

        cmd.Parameters.AddWithValue(
            "$CustomerId",
            contact.CustomerId);

        // Null text fields are stored as empty strings rather than NULL.
        cmd.Parameters.AddWithValue(
            "$FirstName",
            contact.FirstName??"");

        cmd.Parameters.AddWithValue(
            "$LastName",
            contact.LastName??"");

        cmd.Parameters.AddWithValue(
            "$Position",
            contact.Position??"");

        cmd.Parameters.AddWithValue(
            "$Phone",
            contact.Phone??"");

        cmd.Parameters.AddWithValue(
            "$Mobile",
            contact.Mobile??"");

        cmd.Parameters.AddWithValue(
            "$Email",
            contact.Email??"");

        // Any value other than true is stored as 0, which matches the column default.
        cmd.Parameters.AddWithValue(
            "$IsMainContact",
            contact.IsMainContact==true?1:0);

        cmd.Parameters.AddWithValue(
            "$Notes",
            contact.Notes??"");

        // New rows get the current timestamp as their creation time.
        cmd.Parameters.AddWithValue(
            "$CreatedAt",
            isNew
                ? now
                : contact.CreatedAt);

        cmd.Parameters.AddWithValue(
            "$UpdatedAt",
            now);
    }

    private static
    string GetString(
        SqliteDataReader reader,
        string name)
    {
        int ordinal =
            reader.GetOrdinal(name);

        // A NULL column comes back as an empty string instead of making GetString throw.
        return
            reader.IsDBNull(ordinal)
                ? ""
                : reader.GetString(
                  ordinal);
    }

    private static
    int GetInt(
        SqliteDataReader reader,
        string name)
    {
        int ordinal =
            reader.GetOrdinal(name);

        // NULL reads as 0, which the IsMainContact mapping treats as not a main contact.
        return
            reader.IsDBNull(ordinal)
                ? 0
                : reader.GetInt32(
                  ordinal);
    }
}
