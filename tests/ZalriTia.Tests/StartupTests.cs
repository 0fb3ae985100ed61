/*
 * Checks that preparing the app data creates the schema at user_version 15 with the expected
 * tables. It also checks that a second run leaves the version and the stored schema text
 * identical.
 */
using Microsoft.Data.Sqlite;
using ZalriTia.Services;

namespace ZalriTia.Tests;

public class StartupTests : TestEnvironment
{
    [Fact]
    public void DataStartCreatesSchemaVersion15AndRunsAgainUnchanged()
    {
        AppDataStartup.Prepare();
        var first = ReadSchema();

        AppDataStartup.Prepare();
        var second = ReadSchema();

        Assert.Equal(15L, first.Version);
        Assert.Subset(first.Tables, new HashSet<string> { "CustomersV11", "CustomerContacts", "CustomerProjects", "Projects", "Offers", "SalesOrders", "Invoices", "CrmActivities", "ScheduleItems", "Materials", "Measurements", "ProjectMedia", "MaterialCalculations", "CatalogItems", "OfferTemplates" });
        Assert.Equal((first.Version, first.Sql), (second.Version, second.Sql));
    }

    private static (long Version, HashSet<string> Tables, string Sql) ReadSchema()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        // The same command is reused: it first reads the version and then, after its text is
        // changed, lists the schema.
        command.CommandText = "PRAGMA user_version;";
        var version = (long)command.ExecuteScalar()!;
        // sqlite_master also lists indexes and other objects; IFNULL covers entries whose sql is
        // NULL.
        command.CommandText = "SELECT name, IFNULL(sql, '') FROM sqlite_master ORDER BY name;";
        var tables = new HashSet<string>();
        var sql = new System.Text.StringBuilder();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            tables.Add(reader.GetString(0));
            sql.AppendLine(reader.GetString(1));
        }

        return (version, tables, sql.ToString());
    }
}
