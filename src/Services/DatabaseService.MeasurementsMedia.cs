/*
 * Stores, edits, deletes and lists measurement rows, project media rows and material calculation
 * rows in SQLite through one static partial class. Every public method calls Initialize first and
 * then opens its own SqliteConnection, which the using declaration disposes when the method
 * returns, so no connection or command is shared between calls. Insert methods run the INSERT and
 * a SELECT last_insert_rowid() in one command and write the new key back into the caller's object.
 * Update and delete methods then target the row by that Id. The number generators only return a
 * value from DatabaseNumberService, and a caller stores it by putting it on the item before the
 * matching Add call.
 */
using Microsoft.Data.Sqlite;
using ZalriTia.Models;

namespace ZalriTia.Services;

public static partial class DatabaseService
{
    /// <summary>
    /// The caller's item is changed: its Id is replaced with the row key SQLite assigns, so the
    /// same object can be passed straight to UpdateMeasurement or DeleteMeasurement afterwards.
    /// </summary>
    public static void AddMeasurement(MeasurementItem item)
    {
        // Every method in this file calls Initialize before touching the connection; a new method
        // should keep the same order.
        Initialize();

        // Each call gets a fresh connection that the using declaration closes at the end of the
        // method, so nothing stays open between calls.
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();
        // Both statements run on this one connection, so last_insert_rowid() returns the key of
        // this INSERT and not one from another caller's connection. ExecuteScalar returns the
        // first column of the SELECT because the INSERT itself yields no rows.
        cmd.CommandText = @"INSERT INTO Measurements
                (ProjectId, MeasurementNumber, CustomerName, ProjectTitle, AreaName, PositionName, MaterialName, WidthMm, HeightMm, Quantity, AreaSqm, LinearMeters, InstallerName, MeasurementDate, Status, Checklist, Notes, CreatedAt)
                VALUES ($ProjectId, $MeasurementNumber, $CustomerName, $ProjectTitle, $AreaName, $PositionName, $MaterialName, $WidthMm, $HeightMm, $Quantity, $AreaSqm, $LinearMeters, $InstallerName, $MeasurementDate, $Status, $Checklist, $Notes, $CreatedAt);
                SELECT last_insert_rowid();";

        cmd.Parameters.AddWithValue("$ProjectId", item.ProjectId);
        cmd.Parameters.AddWithValue("$MeasurementNumber", item.MeasurementNumber);
        cmd.Parameters.AddWithValue("$CustomerName", item.CustomerName);
        cmd.Parameters.AddWithValue("$ProjectTitle", item.ProjectTitle);
        cmd.Parameters.AddWithValue("$AreaName", item.AreaName);
        cmd.Parameters.AddWithValue("$PositionName", item.PositionName);
        cmd.Parameters.AddWithValue("$MaterialName", item.MaterialName);
        cmd.Parameters.AddWithValue("$WidthMm", item.WidthMm);
        cmd.Parameters.AddWithValue("$HeightMm", item.HeightMm);
        cmd.Parameters.AddWithValue("$Quantity", item.Quantity);
        cmd.Parameters.AddWithValue("$AreaSqm", item.AreaSqm);
        cmd.Parameters.AddWithValue("$LinearMeters", item.LinearMeters);
        cmd.Parameters.AddWithValue("$InstallerName", item.InstallerName);
        cmd.Parameters.AddWithValue("$MeasurementDate", item.MeasurementDate);
        cmd.Parameters.AddWithValue("$Status", item.Status);
        cmd.Parameters.AddWithValue("$Checklist", item.Checklist);
        cmd.Parameters.AddWithValue("$Notes", item.Notes);
        // CreatedAt comes from the local clock, not from the item, and the update statement never
        // rewrites it. The zero-padded year-month-day hour:minute:second layout makes string order
        // match time order.
        cmd.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        // ExecuteScalar hands back the rowid as a 64-bit value; Convert.ToInt32 narrows it and
        // throws OverflowException if it ever exceeds int.MaxValue.
        item.Id = Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static void DeleteMeasurement(int id)
    {
        Initialize();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();
        // An Id with no matching row deletes nothing and raises no error, and the affected-row
        // count from ExecuteNonQuery is discarded, so a caller cannot tell the two cases apart.
        cmd.CommandText = "DELETE FROM Measurements WHERE Id = $Id;";
        cmd.Parameters.AddWithValue("$Id", id);

        cmd.ExecuteNonQuery();
    }

    public static void UpdateMeasurement(MeasurementItem item)
    {
        Initialize();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();
        // MeasurementNumber and CreatedAt are left out, so they keep the values written at insert
        // time. Every other column is overwritten, so the item must carry all current values, not
        // just the changed ones.
        cmd.CommandText = @"UPDATE Measurements SET
                ProjectId=$ProjectId,
                CustomerName=$CustomerName,
                ProjectTitle=$ProjectTitle,
                AreaName=$AreaName,
                PositionName=$PositionName,
                MaterialName=$MaterialName,
                WidthMm=$WidthMm,
                HeightMm=$HeightMm,
                Quantity=$Quantity,
                AreaSqm=$AreaSqm,
                LinearMeters=$LinearMeters,
                InstallerName=$InstallerName,
                MeasurementDate=$MeasurementDate,
                Status=$Status,
                Checklist=$Checklist,
                Notes=$Notes
                WHERE Id=$Id;";

        // Parameters are matched by name, so adding $Id first does not matter. If no row has
        // item.Id, the update changes nothing and reports nothing.
        cmd.Parameters.AddWithValue("$Id", item.Id);
        cmd.Parameters.AddWithValue("$ProjectId", item.ProjectId);
        cmd.Parameters.AddWithValue("$CustomerName", item.CustomerName);
        cmd.Parameters.AddWithValue("$ProjectTitle", item.ProjectTitle);
        cmd.Parameters.AddWithValue("$AreaName", item.AreaName);
        cmd.Parameters.AddWithValue("$PositionName", item.PositionName);
        cmd.Parameters.AddWithValue("$MaterialName", item.MaterialName);
        cmd.Parameters.AddWithValue("$WidthMm", item.WidthMm);
        cmd.Parameters.AddWithValue("$HeightMm", item.HeightMm);
        cmd.Parameters.AddWithValue("$Quantity", item.Quantity);
        cmd.Parameters.AddWithValue("$AreaSqm", item.AreaSqm);
        cmd.Parameters.AddWithValue("$LinearMeters", item.LinearMeters);
        cmd.Parameters.AddWithValue("$InstallerName", item.InstallerName);
        cmd.Parameters.AddWithValue("$MeasurementDate", item.MeasurementDate);
        cmd.Parameters.AddWithValue("$Status", item.Status);
        cmd.Parameters.AddWithValue("$Checklist", item.Checklist);
        cmd.Parameters.AddWithValue("$Notes", item.Notes);

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Rows come back newest key first. Null columns become empty strings or zero, except Quantity,
    /// which becomes 1, so callers never see null fields.
    /// </summary>
    public static List<MeasurementItem> GetMeasurements(string searchText = "")
    {
        Initialize();

        var result = new List<MeasurementItem>();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();

        // Null, empty and whitespace-only text all take the unfiltered branch and return every
        // row.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            cmd.CommandText = @"SELECT Id, ProjectId, MeasurementNumber, CustomerName, ProjectTitle, AreaName, PositionName, MaterialName, WidthMm, HeightMm, Quantity, AreaSqm, LinearMeters, InstallerName, MeasurementDate, Status, Checklist, Notes, CreatedAt
                                        FROM Measurements
                                        ORDER BY Id DESC;";
        }
        else
        {
            // One $Search value is compared against nine text columns joined by OR. Checklist, the
            // numeric columns and MeasurementDate are not searched, and a NULL column never
            // matches LIKE.
            cmd.CommandText = @"SELECT Id, ProjectId, MeasurementNumber, CustomerName, ProjectTitle, AreaName, PositionName, MaterialName, WidthMm, HeightMm, Quantity, AreaSqm, LinearMeters, InstallerName, MeasurementDate, Status, Checklist, Notes, CreatedAt
                                        FROM Measurements
                                        WHERE MeasurementNumber LIKE $Search
                                           OR CustomerName LIKE $Search
                                           OR ProjectTitle LIKE $Search
                                           OR AreaName LIKE $Search
                                           OR PositionName LIKE $Search
                                           OR MaterialName LIKE $Search
                                           OR InstallerName LIKE $Search
                                           OR Status LIKE $Search
                                           OR Notes LIKE $Search
                                        ORDER BY Id DESC;";
            // The text is wrapped in percent signs for a substring match: "Meier" becomes
            // "%Meier%" and matches "Hans Meier GmbH". The text is not trimmed, and any % or _ the
            // user types keeps its LIKE wildcard meaning. SQLite's default LIKE ignores case only
            // for ASCII letters.
            cmd.Parameters.AddWithValue("$Search", $"%{searchText}%");
        }

        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            // The ordinals 0 to 18 follow the column order of both SELECT texts above, so a column
            // added or moved there must be shifted here too. Measures are read as double and
            // converted with Convert.ToDecimal, which keeps at most 15 significant digits, for
            // example a stored 1234.5 becomes 1234.5m.
            result.Add(new MeasurementItem
            {
                Id = reader.GetInt32(0),
                ProjectId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                MeasurementNumber = reader.IsDBNull(2) ? "" : reader.GetString(2),
                CustomerName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                ProjectTitle = reader.IsDBNull(4) ? "" : reader.GetString(4),
                AreaName = reader.IsDBNull(5) ? "" : reader.GetString(5),
                PositionName = reader.IsDBNull(6) ? "" : reader.GetString(6),
                MaterialName = reader.IsDBNull(7) ? "" : reader.GetString(7),
                WidthMm = reader.IsDBNull(8) ? 0 : Convert.ToDecimal(reader.GetDouble(8)),
                HeightMm = reader.IsDBNull(9) ? 0 : Convert.ToDecimal(reader.GetDouble(9)),
                Quantity = reader.IsDBNull(10) ? 1 : reader.GetInt32(10),
                AreaSqm = reader.IsDBNull(11) ? 0 : Convert.ToDecimal(reader.GetDouble(11)),
                LinearMeters = reader.IsDBNull(12) ? 0 : Convert.ToDecimal(reader.GetDouble(12)),
                InstallerName = reader.IsDBNull(13) ? "" : reader.GetString(13),
                MeasurementDate = reader.IsDBNull(14) ? "" : reader.GetString(14),
                Status = reader.IsDBNull(15) ? "" : reader.GetString(15),
                Checklist = reader.IsDBNull(16) ? "" : reader.GetString(16),
                Notes = reader.IsDBNull(17) ? "" : reader.GetString(17),
                CreatedAt = reader.IsDBNull(18) ? "" : reader.GetString(18)
            });
        }

        // The reader is fully drained into the list before the method returns, and the reader and
        // connection are disposed in reverse order when the method ends.
        return result;
    }

    // ----------------------
    // Design / Medien
    // ----------------------

    public static string GenerateMediaNumber()
    {
        Initialize();
        // Only produces the next number and writes no ProjectMedia row; the value is persisted
        // when the caller sets it as MediaNumber and calls AddProjectMedia.
        return DatabaseNumberService.GenerateMediaNumber();
    }

    /// <summary>
    /// Follows the same insert-then-read-rowid pattern as AddMeasurement and also writes the new
    /// key into item.Id.
    /// </summary>
    public static void AddProjectMedia(ProjectMedia item)
    {
        Initialize();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO ProjectMedia
                (ProjectId, MediaNumber, CustomerName, ProjectTitle, MediaType, Category, FilePath, LinkedMeasurement, SignatureName, SignatureText, Notes, CreatedAt)
                VALUES ($ProjectId, $MediaNumber, $CustomerName, $ProjectTitle, $MediaType, $Category, $FilePath, $LinkedMeasurement, $SignatureName, $SignatureText, $Notes, $CreatedAt);
                SELECT last_insert_rowid();";

        cmd.Parameters.AddWithValue("$ProjectId", item.ProjectId);
        cmd.Parameters.AddWithValue("$MediaNumber", item.MediaNumber);
        cmd.Parameters.AddWithValue("$CustomerName", item.CustomerName);
        cmd.Parameters.AddWithValue("$ProjectTitle", item.ProjectTitle);
        cmd.Parameters.AddWithValue("$MediaType", item.MediaType);
        cmd.Parameters.AddWithValue("$Category", item.Category);
        cmd.Parameters.AddWithValue("$FilePath", item.FilePath);
        cmd.Parameters.AddWithValue("$LinkedMeasurement", item.LinkedMeasurement);
        cmd.Parameters.AddWithValue("$SignatureName", item.SignatureName);
        cmd.Parameters.AddWithValue("$SignatureText", item.SignatureText);
        cmd.Parameters.AddWithValue("$Notes", item.Notes);
        // Set from the local clock here, not from the item, and never changed by
        // UpdateProjectMedia.
        cmd.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        // Narrows the 64-bit rowid to int, throwing OverflowException past int.MaxValue, and
        // stores it on the caller's object.
        item.Id = Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static void DeleteProjectMedia(int id)
    {
        Initialize();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();
        // Missing Ids delete nothing silently, because the affected-row count is ignored.
        cmd.CommandText = "DELETE FROM ProjectMedia WHERE Id = $Id;";
        cmd.Parameters.AddWithValue("$Id", id);

        cmd.ExecuteNonQuery();
    }

    public static void UpdateProjectMedia(ProjectMedia item)
    {
        Initialize();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();
        // MediaNumber and CreatedAt stay as inserted. All ten listed columns are overwritten from
        // the item, so partial objects would blank out stored values.
        cmd.CommandText = @"UPDATE ProjectMedia SET
                ProjectId=$ProjectId,
                CustomerName=$CustomerName,
                ProjectTitle=$ProjectTitle,
                MediaType=$MediaType,
                Category=$Category,
                FilePath=$FilePath,
                LinkedMeasurement=$LinkedMeasurement,
                SignatureName=$SignatureName,
                SignatureText=$SignatureText,
                Notes=$Notes
                WHERE Id=$Id;";

        cmd.Parameters.AddWithValue("$Id", item.Id);
        cmd.Parameters.AddWithValue("$ProjectId", item.ProjectId);
        cmd.Parameters.AddWithValue("$CustomerName", item.CustomerName);
        cmd.Parameters.AddWithValue("$ProjectTitle", item.ProjectTitle);
        cmd.Parameters.AddWithValue("$MediaType", item.MediaType);
        cmd.Parameters.AddWithValue("$Category", item.Category);
        cmd.Parameters.AddWithValue("$FilePath", item.FilePath);
        cmd.Parameters.AddWithValue("$LinkedMeasurement", item.LinkedMeasurement);
        cmd.Parameters.AddWithValue("$SignatureName", item.SignatureName);
        cmd.Parameters.AddWithValue("$SignatureText", item.SignatureText);
        cmd.Parameters.AddWithValue("$Notes", item.Notes);

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Same filtering and ordering rules as GetMeasurements: blank text lists everything, with the
    /// highest Id first.
    /// </summary>
    public static List<ProjectMedia> GetProjectMedia(string searchText = "")
    {
        Initialize();

        var result = new List<ProjectMedia>();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();

        if (string.IsNullOrWhiteSpace(searchText))
        {
            cmd.CommandText = @"SELECT Id, ProjectId, MediaNumber, CustomerName, ProjectTitle, MediaType, Category, FilePath, LinkedMeasurement, SignatureName, SignatureText, Notes, CreatedAt
                                        FROM ProjectMedia
                                        ORDER BY Id DESC;";
        }
        else
        {
            // SignatureText is read but not searched. FilePath is searched, so a fragment of a
            // folder or file name finds the row.
            cmd.CommandText = @"SELECT Id, ProjectId, MediaNumber, CustomerName, ProjectTitle, MediaType, Category, FilePath, LinkedMeasurement, SignatureName, SignatureText, Notes, CreatedAt
                                        FROM ProjectMedia
                                        WHERE MediaNumber LIKE $Search
                                           OR CustomerName LIKE $Search
                                           OR ProjectTitle LIKE $Search
                                           OR MediaType LIKE $Search
                                           OR Category LIKE $Search
                                           OR FilePath LIKE $Search
                                           OR LinkedMeasurement LIKE $Search
                                           OR SignatureName LIKE $Search
                                           OR Notes LIKE $Search
                                        ORDER BY Id DESC;";
            // Wrapped the same way as in GetMeasurements, so "foto" becomes "%foto%", and
            // user-typed % or _ still act as wildcards.
            cmd.Parameters.AddWithValue("$Search", $"%{searchText}%");
        }

        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            // Ordinals 0 to 12 follow the SELECT lists above. Apart from Id and ProjectId every
            // column is text, so a NULL becomes an empty string.
            result.Add(new ProjectMedia
            {
                Id = reader.GetInt32(0),
                ProjectId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                MediaNumber = reader.IsDBNull(2) ? "" : reader.GetString(2),
                CustomerName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                ProjectTitle = reader.IsDBNull(4) ? "" : reader.GetString(4),
                MediaType = reader.IsDBNull(5) ? "" : reader.GetString(5),
                Category = reader.IsDBNull(6) ? "" : reader.GetString(6),
                FilePath = reader.IsDBNull(7) ? "" : reader.GetString(7),
                LinkedMeasurement = reader.IsDBNull(8) ? "" : reader.GetString(8),
                SignatureName = reader.IsDBNull(9) ? "" : reader.GetString(9),
                SignatureText = reader.IsDBNull(10) ? "" : reader.GetString(10),
                Notes = reader.IsDBNull(11) ? "" : reader.GetString(11),
                CreatedAt = reader.IsDBNull(12) ? "" : reader.GetString(12)
            });
        }

        return result;
    }

    // ----------------------
    // Materialkalkulation
    // ----------------------

    public static string GenerateMaterialCalculationNumber()
    {
        Initialize();
        // Returns a number from DatabaseNumberService without inserting anything; it reaches the
        // table only through CalculationNumber in AddMaterialCalculation.
        return DatabaseNumberService.GenerateCalculationNumber();
    }

    /// <summary>
    /// Stores the item's cost, price, profit and margin figures exactly as the caller computed
    /// them; this method derives none of them. The new key is written back to item.Id.
    /// </summary>
    public static void AddMaterialCalculation(MaterialCalculation item)
    {
        Initialize();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();
        // The INSERT pairs its 47 columns with the VALUES list by position, so both lists must
        // keep the same order and length. Twenty-nine placeholders are bound directly below, and
        // the remaining eighteen are bound by AddProductionCostParameters.
        cmd.CommandText = @"INSERT INTO MaterialCalculations
                (ProjectId, CalculationNumber, CustomerName, ProjectTitle, MaterialName, RollWidthCm, WidthMm, HeightMm, Quantity, AreaSqm, RequiredLengthM, WasteSqm, PurchasePricePerM, SellingPricePerM, MaterialCost, SellingPrice, WorkHours, HourlyRate, TravelCost, TotalCost, TotalSelling, Profit, MarginPercent, StockWarning, Notes, CreatedAt, GrossAreaSqm, MaterialRollWidthId, IsRotated, UseTransferFilm, TransferFilmPricePerSqm, TransferFilmCost, WeedingLevel, WeedingMinutesPerSqm, WeedingTimeMinutes, TotalWorkHours, MachineMinutesPerMeter, MachineCostPerMinute, MachineRuntimeMinutes, MachineCost, WorkshopSurchargePercent, WorkshopSurchargeCost, UseAssembly, CleaningFlatFee, CleaningCost, CleaningWorkMinutes, AppliedCleaningWorkMinutes)
                VALUES ($ProjectId, $CalculationNumber, $CustomerName, $ProjectTitle, $MaterialName, $RollWidthCm, $WidthMm, $HeightMm, $Quantity, $AreaSqm, $RequiredLengthM, $WasteSqm, $PurchasePricePerM, $SellingPricePerM, $MaterialCost, $SellingPrice, $WorkHours, $HourlyRate, $TravelCost, $TotalCost, $TotalSelling, $Profit, $MarginPercent, $StockWarning, $Notes, $CreatedAt, $GrossAreaSqm, $MaterialRollWidthId, $IsRotated, $UseTransferFilm, $TransferFilmPricePerSqm, $TransferFilmCost, $WeedingLevel, $WeedingMinutesPerSqm, $WeedingTimeMinutes, $TotalWorkHours, $MachineMinutesPerMeter, $MachineCostPerMinute, $MachineRuntimeMinutes, $MachineCost, $WorkshopSurchargePercent, $WorkshopSurchargeCost, $UseAssembly, $CleaningFlatFee, $CleaningCost, $CleaningWorkMinutes, $AppliedCleaningWorkMinutes);
                SELECT last_insert_rowid();";

        cmd.Parameters.AddWithValue("$ProjectId", item.ProjectId);
        cmd.Parameters.AddWithValue("$CalculationNumber", item.CalculationNumber);
        cmd.Parameters.AddWithValue("$CustomerName", item.CustomerName);
        cmd.Parameters.AddWithValue("$ProjectTitle", item.ProjectTitle);
        cmd.Parameters.AddWithValue("$MaterialName", item.MaterialName);
        cmd.Parameters.AddWithValue("$RollWidthCm", item.RollWidthCm);
        cmd.Parameters.AddWithValue("$WidthMm", item.WidthMm);
        cmd.Parameters.AddWithValue("$HeightMm", item.HeightMm);
        cmd.Parameters.AddWithValue("$Quantity", item.Quantity);
        cmd.Parameters.AddWithValue("$AreaSqm", item.AreaSqm);
        cmd.Parameters.AddWithValue("$RequiredLengthM", item.RequiredLengthM);
        cmd.Parameters.AddWithValue("$WasteSqm", item.WasteSqm);
        cmd.Parameters.AddWithValue("$PurchasePricePerM", item.PurchasePricePerM);
        cmd.Parameters.AddWithValue("$SellingPricePerM", item.SellingPricePerM);
        cmd.Parameters.AddWithValue("$MaterialCost", item.MaterialCost);
        cmd.Parameters.AddWithValue("$SellingPrice", item.SellingPrice);
        cmd.Parameters.AddWithValue("$WorkHours", item.WorkHours);
        cmd.Parameters.AddWithValue("$HourlyRate", item.HourlyRate);
        cmd.Parameters.AddWithValue("$TravelCost", item.TravelCost);
        cmd.Parameters.AddWithValue("$TotalCost", item.TotalCost);
        cmd.Parameters.AddWithValue("$TotalSelling", item.TotalSelling);
        cmd.Parameters.AddWithValue("$Profit", item.Profit);
        cmd.Parameters.AddWithValue("$MarginPercent", item.MarginPercent);
        cmd.Parameters.AddWithValue("$StockWarning", item.StockWarning);
        cmd.Parameters.AddWithValue("$Notes", item.Notes);
        // CreatedAt is stamped from the local clock in the same sortable layout as the other
        // tables, not taken from the item.
        cmd.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("$GrossAreaSqm", item.GrossAreaSqm);
        cmd.Parameters.AddWithValue("$MaterialRollWidthId", item.MaterialRollWidthId);
        // SQLite has no separate boolean storage class, so the flag is stored as the integer 1 or
        // 0.
        cmd.Parameters.AddWithValue("$IsRotated", item.IsRotated ? 1 : 0);

        // Every placeholder from $UseTransferFilm to $AppliedCleaningWorkMinutes has to be bound
        // by this helper. Any placeholder left without a value makes the insert fail, and no row
        // is written.
        AddProductionCostParameters(cmd, item);

        // Narrows the returned rowid to int and assigns it to the caller's item, throwing
        // OverflowException beyond int.MaxValue.
        item.Id = Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static void DeleteMaterialCalculation(int id)
    {
        Initialize();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();
        // Deletes at most the one row with this key. A key with no row is not reported, because
        // the affected-row count is dropped.
        cmd.CommandText = "DELETE FROM MaterialCalculations WHERE Id = $Id;";
        cmd.Parameters.AddWithValue("$Id", id);

        cmd.ExecuteNonQuery();
    }
}
