/*
 * Records each emailed document in a SQLite table and reads that history back, per document or per
 * customer. Every method first creates the table and its two indexes if they are missing, so no
 * separate setup step is needed. Recording an offer email also moves that offer from a draft-like
 * status to Sent in the same transaction. Stored times are UTC round-trip strings, shown in local
 * time and the current UI culture.
 */
using System;
using System.Collections.Generic;
using ZalriTia.Models;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

public static class DocumentEmailHistoryService
{
    /// <summary>
    /// The insert and the optional status update share one transaction, so either both are stored
    /// or neither is.
    /// </summary>
    public static void Record(string documentType, int documentId, int customerId, string documentNumber,
        EmailDeliveryResult result, string subject)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open(); EnsureTable(connection);
        using var transaction = connection.BeginTransaction();
        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO DocumentEmailHistory
                    (DocumentType,DocumentId,CustomerId,DocumentNumber,Recipient,Subject,SentAtUtc)
                    VALUES ($Type,$DocumentId,$CustomerId,$Number,$Recipient,$Subject,$SentAt);
                """;
            insert.Parameters.AddWithValue("$Type", documentType);
            insert.Parameters.AddWithValue("$DocumentId", documentId);
            insert.Parameters.AddWithValue("$CustomerId", customerId);
            insert.Parameters.AddWithValue("$Number", documentNumber);
            insert.Parameters.AddWithValue("$Recipient", result.Recipient);
            insert.Parameters.AddWithValue("$Subject", subject);
            // The "O" format keeps the UTC kind, so the RoundtripKind parse in the readers gets
            // the same instant back.
            insert.Parameters.AddWithValue("$SentAt", result.SentAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            insert.ExecuteNonQuery();
        }
        // Only the type check here ignores case; the stored DocumentType keeps the caller's
        // spelling, and the readers match it exactly.
        if (string.Equals(documentType, "Offer", StringComparison.OrdinalIgnoreCase))
        {
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // An empty, NULL or draft-like status (trimmed, lowercased) becomes Sent; any other
            // status, such as an accepted offer, is kept.
            update.CommandText = """
                UPDATE Offers SET Status=CASE
                    WHEN LOWER(TRIM(COALESCE(Status,''))) IN ('','entwurf','erstellt','draft','created')
                    THEN 'Sent' ELSE Status END WHERE Id=$Id;
                """;
            update.Parameters.AddWithValue("$Id", documentId);
            update.ExecuteNonQuery();
        }
        transaction.Commit();
    }
    /// <summary>
    /// Returns the newest send time as local short date and time, or an empty string when there is
    /// no row or the value cannot be parsed.
    /// </summary>
    public static string LatestSentAt(string documentType, int documentId)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open(); EnsureTable(connection);
        using var command = connection.CreateCommand();
        // Ordering by Id DESC takes the row inserted last, not the largest SentAtUtc.
        command.CommandText = """
            SELECT SentAtUtc FROM DocumentEmailHistory
                WHERE DocumentType=$Type AND DocumentId=$Id ORDER BY Id DESC LIMIT 1;
            """;
        command.Parameters.AddWithValue("$Type", documentType);
        command.Parameters.AddWithValue("$Id", documentId);
        return DateTime.TryParse(Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? "",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var sentAt)
            ? sentAt.ToLocalTime().ToString("g", LanguageManager.CurrentCulture) : "";
    }

    /// <summary>
    /// Rows come newest first; a SentAtUtc value that does not parse is shown as its raw stored
    /// text.
    /// </summary>
    public static IReadOnlyList<DocumentEmailHistoryItem> GetForCustomer(int customerId)
    {
        var rows = new List<DocumentEmailHistoryItem>();
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open(); EnsureTable(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT DocumentType,DocumentId,CustomerId,DocumentNumber,Recipient,Subject,SentAtUtc
                FROM DocumentEmailHistory WHERE CustomerId=$CustomerId ORDER BY Id DESC;
            """;
        command.Parameters.AddWithValue("$CustomerId", customerId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string value = reader.GetString(6);
            rows.Add(new DocumentEmailHistoryItem
            {
                DocumentType = reader.GetString(0), DocumentId = reader.GetInt32(1),
                CustomerId = reader.GetInt32(2), DocumentNumber = reader.GetString(3),
                Recipient = reader.GetString(4), Subject = reader.GetString(5),
                SentAt = DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                    ? parsed.ToLocalTime().ToString("g", LanguageManager.CurrentCulture) : value
            });
        }
        return rows;
    }
    /// <summary>
    /// Safe to run repeatedly because every statement uses IF NOT EXISTS. The two indexes fit the
    /// per-document and per-customer queries, both sorted by Id descending.
    /// </summary>
    private static void EnsureTable(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS DocumentEmailHistory (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, DocumentType TEXT NOT NULL,
                DocumentId INTEGER NOT NULL, CustomerId INTEGER NOT NULL DEFAULT 0,
                DocumentNumber TEXT NOT NULL, Recipient TEXT NOT NULL, Subject TEXT NOT NULL,
                SentAtUtc TEXT NOT NULL);
                CREATE INDEX IF NOT EXISTS IX_DocumentEmailHistory_Document
                    ON DocumentEmailHistory(DocumentType,DocumentId,Id DESC);
                CREATE INDEX IF NOT EXISTS IX_DocumentEmailHistory_Customer
                    ON DocumentEmailHistory(CustomerId,Id DESC);
            """;
        command.ExecuteNonQuery();
    }
}
