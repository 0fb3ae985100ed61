using Microsoft.Data.Sqlite;
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Each call opens its own connection and ensures the table exists first, so callers need no setup
/// order.
/// </summary>
public static class CustomerContactRepository
{
    private static string ConnectionString =>
        DatabaseConfiguration.ConnectionString;

    public static void Initialize()
    {
        using var conn =
            new SqliteConnection(ConnectionString);

        conn.Open();

        using var cmd =
            conn.CreateCommand();

        // The cascade only takes effect when SQLite foreign-key enforcement is switched on for the
        // connection, and it requires CustomersV11 to exist.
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

        // Main contacts are listed first, then by surname and first name.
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

        using var r =
            cmd.ExecuteReader();

        while(r.Read())
        {
            // NULL text columns are read as "" and a NULL IsMainContact as false, so callers never
            // get null strings.
            list.Add(
                new CustomerContact
                {
                    Id =
                        r.GetInt32(
                        r.GetOrdinal(
                        "Id")),

                    CustomerId =
                        r.GetInt32(
                        r.GetOrdinal(
                        "CustomerId")),

                    FirstName =
                        GetString(
                        r,
                        "FirstName"),

                    LastName =
                        GetString(
                        r,
                        "LastName"),

                    Position =
                        GetString(
                        r,
                        "Position"),

                    Phone =
                        GetString(
                        r,
                        "Phone"),

                    Mobile =
                        GetString(
                        r,
                        "Mobile"),

                    Email =
                        GetString(
                        r,
                        "Email"),

                    IsMainContact =
                        GetInt(
                        r,
                        "IsMainContact")==1,

                    Notes =
                        GetString(
                        r,
                        "Notes"),

                    CreatedAt =
                        GetString(
                        r,
                        "CreatedAt"),

                    UpdatedAt =
                        GetString(
                        r,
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
        CustomerContact c)
    {
        using var conn =
            new SqliteConnection(
                ConnectionString);

        conn.Open();

        using var cmd =
            conn.CreateCommand();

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
            c,
            true);

        c.Id =
            Convert.ToInt32(
                cmd.ExecuteScalar());
    }

    private static
    void Update(
        CustomerContact c)
    {
        using var conn =
            new SqliteConnection(
                ConnectionString);

        conn.Open();

        using var cmd =
            conn.CreateCommand();

        // CustomerId and CreatedAt are not updated, so a contact cannot be moved to another
        // customer and keeps its creation time.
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
            c.Id);

        // AddParameters also binds $CustomerId and $CreatedAt, which this statement does not use.
        AddParameters(
            cmd,
            c,
            false);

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

        // An unknown id deletes nothing and raises no error.
        cmd.ExecuteNonQuery();
    }

    private static
    void AddParameters(
        SqliteCommand cmd,
        CustomerContact c,
        bool isNew)
    {
        // Local time is used as sortable text, for example "2024-03-05 14:07:09" style; CreatedAt
        // and UpdatedAt share one value on insert.
        string now =
            DateTime.Now.ToString(
                "yyyy-MM-dd HH:mm:ss");

        cmd.Parameters.AddWithValue(
            "$CustomerId",
            c.CustomerId);

        // Null fields are stored as "", so rows written here never hold NULL text.
        cmd.Parameters.AddWithValue(
            "$FirstName",
            c.FirstName??"");

        cmd.Parameters.AddWithValue(
            "$LastName",
            c.LastName??"");

        cmd.Parameters.AddWithValue(
            "$Position",
            c.Position??"");

        cmd.Parameters.AddWithValue(
            "$Phone",
            c.Phone??"");

        cmd.Parameters.AddWithValue(
            "$Mobile",
            c.Mobile??"");

        cmd.Parameters.AddWithValue(
            "$Email",
            c.Email??"");

        cmd.Parameters.AddWithValue(
            "$IsMainContact",
            c.IsMainContact==true?1:0);

        cmd.Parameters.AddWithValue(
            "$Notes",
            c.Notes??"");

        cmd.Parameters.AddWithValue(
            "$CreatedAt",
            isNew
                ? now
                : c.CreatedAt);

        cmd.Parameters.AddWithValue(
            "$UpdatedAt",
            now);
    }

    private static
    string GetString(
        SqliteDataReader r,
        string name)
    {
        int ordinal =
            r.GetOrdinal(name);

        return
            r.IsDBNull(ordinal)
                ? ""
                : r.GetString(
                  ordinal);
    }

    private static
    int GetInt(
        SqliteDataReader r,
        string name)
    {
        int ordinal =
            r.GetOrdinal(name);

        return
            r.IsDBNull(ordinal)
                ? 0
                : r.GetInt32(
                  ordinal);
    }
}
