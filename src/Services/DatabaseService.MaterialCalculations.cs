/*
 * Stores and loads material calculation records in a SQLite database, and draws down material
 * stock. UpdateMaterialCalculation overwrites one stored row by Id. It binds most values itself
 * and hands the production-cost values to AddProductionCostParameters, which must add them to the
 * same command before it runs. GetMaterialCalculations reads rows back, newest first, optionally
 * filtered by a substring search, and replaces NULL columns with fixed defaults.
 * ReduceMaterialStock lowers a material's stock without letting it go below zero. Each public
 * method calls Initialize first and opens its own connection, which is disposed on return, so no
 * connection is shared between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using ZalriTia.Models;
using System.Text.Json;


namespace ZalriTia.Services
{
    public static partial class DatabaseService
    {
        /// <summary>
        /// Overwrites the row whose Id equals item.Id with the item's values. CalculationNumber and
        /// CreatedAt are not in the SET list, so they keep their stored values. If no row has that
        /// Id, nothing is written and the method still returns normally.
        /// </summary>
        public static void UpdateMaterialCalculation(MaterialCalculation item)
        {
            // Initialize is called before any connection is opened, as in every public method in
            // this class.
            Initialize();

            // The connection lives only for this call; the using declaration disposes it when the
            // method returns.
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            // Every $name in this statement needs a matching parameter on the command before it
            // runs. A column added here needs its value added below or in
            // AddProductionCostParameters. Parameters bind by name, so the order in which they are
            // added does not matter.
            command.CommandText = @"UPDATE MaterialCalculations SET
                ProjectId=$ProjectId,
                CustomerName=$CustomerName,
                ProjectTitle=$ProjectTitle,
                MaterialName=$MaterialName,
                RollWidthCm=$RollWidthCm,
                WidthMm=$WidthMm,
                HeightMm=$HeightMm,
                Quantity=$Quantity,
                AreaSqm=$AreaSqm,
                GrossAreaSqm=$GrossAreaSqm,
                MaterialRollWidthId=$MaterialRollWidthId,
                IsRotated=$IsRotated,
                UseTransferFilm=$UseTransferFilm,
                TransferFilmPricePerSqm=$TransferFilmPricePerSqm,
                TransferFilmCost=$TransferFilmCost,
                WeedingLevel=$WeedingLevel,
                WeedingMinutesPerSqm=$WeedingMinutesPerSqm,
                WeedingTimeMinutes=$WeedingTimeMinutes,
                TotalWorkHours=$TotalWorkHours,
                MachineMinutesPerMeter=$MachineMinutesPerMeter,
                MachineCostPerMinute=$MachineCostPerMinute,
                MachineRuntimeMinutes=$MachineRuntimeMinutes,
                MachineCost=$MachineCost,
                WorkshopSurchargePercent=$WorkshopSurchargePercent,
                WorkshopSurchargeCost=$WorkshopSurchargeCost,
                UseAssembly=$UseAssembly,
                CleaningFlatFee=$CleaningFlatFee,
                CleaningCost=$CleaningCost,
                CleaningWorkMinutes=$CleaningWorkMinutes,
                AppliedCleaningWorkMinutes=$AppliedCleaningWorkMinutes,
                RequiredLengthM=$RequiredLengthM,
                WasteSqm=$WasteSqm,
                PurchasePricePerM=$PurchasePricePerM,
                SellingPricePerM=$SellingPricePerM,
                MaterialCost=$MaterialCost,
                SellingPrice=$SellingPrice,
                WorkHours=$WorkHours,
                HourlyRate=$HourlyRate,
                TravelCost=$TravelCost,
                TotalCost=$TotalCost,
                TotalSelling=$TotalSelling,
                Profit=$Profit,
                MarginPercent=$MarginPercent,
                StockWarning=$StockWarning,
                Notes=$Notes
                WHERE Id=$Id;";

            // $Id is used only in the WHERE clause and picks the row; it is never written.
            command.Parameters.AddWithValue("$Id", item.Id);
            command.Parameters.AddWithValue("$ProjectId", item.ProjectId);

            command.Parameters.AddWithValue("$CustomerName", item.CustomerName);
            command.Parameters.AddWithValue("$ProjectTitle", item.ProjectTitle);

            command.Parameters.AddWithValue("$MaterialName", item.MaterialName);
            command.Parameters.AddWithValue("$RollWidthCm", item.RollWidthCm);

            command.Parameters.AddWithValue("$WidthMm", item.WidthMm);
            command.Parameters.AddWithValue("$HeightMm", item.HeightMm);
            command.Parameters.AddWithValue("$Quantity", item.Quantity);

            command.Parameters.AddWithValue("$AreaSqm", item.AreaSqm);
            command.Parameters.AddWithValue("$GrossAreaSqm", item.GrossAreaSqm);
            command.Parameters.AddWithValue("$MaterialRollWidthId", item.MaterialRollWidthId);
            // Booleans are stored as the integers 1 and 0. GetMaterialCalculations treats only 1
            // as true.
            command.Parameters.AddWithValue("$IsRotated", item.IsRotated ? 1 : 0);

            // Adds the transfer film, weeding, machine, workshop, assembly and cleaning values,
            // which this statement's SET list also names.
            AddProductionCostParameters(command, item);
            
            command.Parameters.AddWithValue("$RequiredLengthM", item.RequiredLengthM);
            command.Parameters.AddWithValue("$WasteSqm", item.WasteSqm);

            command.Parameters.AddWithValue("$PurchasePricePerM", item.PurchasePricePerM);
            command.Parameters.AddWithValue("$SellingPricePerM", item.SellingPricePerM);

            command.Parameters.AddWithValue("$MaterialCost", item.MaterialCost);
            command.Parameters.AddWithValue("$SellingPrice", item.SellingPrice);

            command.Parameters.AddWithValue("$WorkHours", item.WorkHours);
            command.Parameters.AddWithValue("$HourlyRate", item.HourlyRate);
            command.Parameters.AddWithValue("$TravelCost", item.TravelCost);

            command.Parameters.AddWithValue("$TotalCost", item.TotalCost);
            command.Parameters.AddWithValue("$TotalSelling", item.TotalSelling);
            command.Parameters.AddWithValue("$Profit", item.Profit);
            command.Parameters.AddWithValue("$MarginPercent", item.MarginPercent);
            command.Parameters.AddWithValue("$StockWarning", item.StockWarning);
            command.Parameters.AddWithValue("$Notes", item.Notes);

            // The count of affected rows is ignored, so a missing Id goes unreported.
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Subtracts usedMeters from the StockMeters of the material with the given Id and clamps
        /// the result at zero. For example, stock 10 and usage 3 leave 7, while stock 5 and usage
        /// 7.5 give -2.5, which becomes 0. A negative usedMeters raises the stock, since nothing
        /// checks its sign. An unknown Id changes no row.
        /// </summary>
        public static void ReduceMaterialStock(int materialId, decimal usedMeters)
        {
            Initialize();

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            // The zero clamp is done by the CASE in SQL, so the read and the write happen in one
            // statement rather than as a separate read and then a write.
            command.CommandText = @"UPDATE Materials
                                    SET StockMeters = CASE
                                        WHEN StockMeters - $UsedMeters < 0 THEN 0
                                        ELSE StockMeters - $UsedMeters
                                    END
                                    WHERE Id = $Id;";

            // The same $UsedMeters value is used in both the WHEN test and the ELSE branch.
            command.Parameters.AddWithValue("$UsedMeters", usedMeters);
            command.Parameters.AddWithValue("$Id", materialId);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns calculation records ordered by Id descending, so the highest Id comes first. A
        /// blank search returns every row. Otherwise a row is kept if any of six text columns
        /// contains the search text.
        /// </summary>
        public static List<MaterialCalculation> GetMaterialCalculations(string searchText = "")
        {
            Initialize();

            var items = new List<MaterialCalculation>();

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            // IsNullOrWhiteSpace also covers null and whitespace-only input, so those act like the
            // default "" and return all rows.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                // The reader below maps fields by position, not by name. Both SELECTs must list
                // the same columns in the same order, or values end up in the wrong properties.
                command.CommandText = @"SELECT Id, ProjectId, CalculationNumber, CustomerName, ProjectTitle, MaterialName, RollWidthCm, WidthMm, HeightMm, Quantity, AreaSqm, RequiredLengthM, WasteSqm, PurchasePricePerM, SellingPricePerM, MaterialCost, SellingPrice, WorkHours, HourlyRate, TravelCost, TotalCost, TotalSelling, Profit, MarginPercent, StockWarning, Notes, CreatedAt, GrossAreaSqm, MaterialRollWidthId, IsRotated, UseTransferFilm, TransferFilmPricePerSqm, TransferFilmCost, WeedingLevel, WeedingMinutesPerSqm, WeedingTimeMinutes, TotalWorkHours, MachineMinutesPerMeter, MachineCostPerMinute, MachineRuntimeMinutes, MachineCost, WorkshopSurchargePercent, WorkshopSurchargeCost, UseAssembly, CleaningFlatFee, CleaningCost, CleaningWorkMinutes, AppliedCleaningWorkMinutes
                                        FROM MaterialCalculations
                                        ORDER BY Id DESC;";
            }
            else
            {
                // SQLite's LIKE ignores case for ASCII letters by default. A % or _ typed into the
                // search is not escaped, so it acts as a wildcard too.
                command.CommandText = @"SELECT Id, ProjectId, CalculationNumber, CustomerName, ProjectTitle, MaterialName, RollWidthCm, WidthMm, HeightMm, Quantity, AreaSqm, RequiredLengthM, WasteSqm, PurchasePricePerM, SellingPricePerM, MaterialCost, SellingPrice, WorkHours, HourlyRate, TravelCost, TotalCost, TotalSelling, Profit, MarginPercent, StockWarning, Notes, CreatedAt, GrossAreaSqm, MaterialRollWidthId, IsRotated, UseTransferFilm, TransferFilmPricePerSqm, TransferFilmCost, WeedingLevel, WeedingMinutesPerSqm, WeedingTimeMinutes, TotalWorkHours, MachineMinutesPerMeter, MachineCostPerMinute, MachineRuntimeMinutes, MachineCost, WorkshopSurchargePercent, WorkshopSurchargeCost, UseAssembly, CleaningFlatFee, CleaningCost, CleaningWorkMinutes, AppliedCleaningWorkMinutes
                                        FROM MaterialCalculations
                                        WHERE CalculationNumber LIKE $Search OR CustomerName LIKE $Search OR ProjectTitle LIKE $Search OR MaterialName LIKE $Search OR StockWarning LIKE $Search OR Notes LIKE $Search
                                        ORDER BY Id DESC;";
                // Wrapping the text in % makes it a substring match: "foil" becomes "%foil%" and
                // matches any value that contains "foil".
                command.Parameters.AddWithValue("$Search", $"%{searchText}%");
            }

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // NULL columns become defaults. Numbers become 0, and text becomes "". Quantity
                // becomes 1 and WeedingLevel becomes "Simple". The flags become false, and only a
                // stored 1 counts as true. Decimal properties are read with GetDouble and then
                // converted, so their values pass through double precision on the way back.
                // CreatedAt is read as plain text.
                items.Add(new MaterialCalculation
                {
                    Id = reader.GetInt32(0),
                    ProjectId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    CalculationNumber = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    CustomerName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    ProjectTitle = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    MaterialName = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    RollWidthCm = reader.IsDBNull(6) ? 0m : Convert.ToDecimal(reader.GetDouble(6)),
                    WidthMm = reader.IsDBNull(7) ? 0m : Convert.ToDecimal(reader.GetDouble(7)),
                    HeightMm = reader.IsDBNull(8) ? 0m : Convert.ToDecimal(reader.GetDouble(8)),
                    Quantity = reader.IsDBNull(9) ? 1 : reader.GetInt32(9),
                    AreaSqm = reader.IsDBNull(10) ? 0m : Convert.ToDecimal(reader.GetDouble(10)),
                    RequiredLengthM = reader.IsDBNull(11) ? 0m : Convert.ToDecimal(reader.GetDouble(11)),
                    WasteSqm = reader.IsDBNull(12) ? 0m : Convert.ToDecimal(reader.GetDouble(12)),
                    PurchasePricePerM = reader.IsDBNull(13) ? 0m : Convert.ToDecimal(reader.GetDouble(13)),
                    SellingPricePerM = reader.IsDBNull(14) ? 0m : Convert.ToDecimal(reader.GetDouble(14)),
                    MaterialCost = reader.IsDBNull(15) ? 0m : Convert.ToDecimal(reader.GetDouble(15)),
                    SellingPrice = reader.IsDBNull(16) ? 0m : Convert.ToDecimal(reader.GetDouble(16)),
                    WorkHours = reader.IsDBNull(17) ? 0m : Convert.ToDecimal(reader.GetDouble(17)),
                    HourlyRate = reader.IsDBNull(18) ? 0m : Convert.ToDecimal(reader.GetDouble(18)),
                    TravelCost = reader.IsDBNull(19) ? 0m : Convert.ToDecimal(reader.GetDouble(19)),
                    TotalCost = reader.IsDBNull(20) ? 0m : Convert.ToDecimal(reader.GetDouble(20)),
                    TotalSelling = reader.IsDBNull(21) ? 0m : Convert.ToDecimal(reader.GetDouble(21)),
                    Profit = reader.IsDBNull(22) ? 0m : Convert.ToDecimal(reader.GetDouble(22)),
                    MarginPercent = reader.IsDBNull(23) ? 0m : Convert.ToDecimal(reader.GetDouble(23)),
                    StockWarning = reader.IsDBNull(24) ? "" : reader.GetString(24),
                    Notes = reader.IsDBNull(25) ? "" : reader.GetString(25),
                    CreatedAt = reader.IsDBNull(26) ? "" : reader.GetString(26),
                    GrossAreaSqm = reader.IsDBNull(27) ? 0m : Convert.ToDecimal(reader.GetDouble(27)),
                    MaterialRollWidthId = reader.IsDBNull(28) ? 0 : reader.GetInt32(28),
                    IsRotated = !reader.IsDBNull(29) && reader.GetInt32(29) == 1,
                    UseTransferFilm = !reader.IsDBNull(30) && reader.GetInt32(30) == 1,
                    TransferFilmPricePerSqm = reader.IsDBNull(31) ? 0m : Convert.ToDecimal(reader.GetDouble(31)),
                    TransferFilmCost = reader.IsDBNull(32) ? 0m : Convert.ToDecimal(reader.GetDouble(32)),
                    WeedingLevel = reader.IsDBNull(33) ? "Simple" : reader.GetString(33),
                    WeedingMinutesPerSqm = reader.IsDBNull(34) ? 0m : Convert.ToDecimal(reader.GetDouble(34)),
                    WeedingTimeMinutes = reader.IsDBNull(35) ? 0m : Convert.ToDecimal(reader.GetDouble(35)),
                    TotalWorkHours = reader.IsDBNull(36) ? 0m : Convert.ToDecimal(reader.GetDouble(36)),
                    MachineMinutesPerMeter = reader.IsDBNull(37) ? 0m : Convert.ToDecimal(reader.GetDouble(37)),
                    MachineCostPerMinute = reader.IsDBNull(38) ? 0m : Convert.ToDecimal(reader.GetDouble(38)),
                    MachineRuntimeMinutes = reader.IsDBNull(39) ? 0m : Convert.ToDecimal(reader.GetDouble(39)),
                    MachineCost = reader.IsDBNull(40) ? 0m : Convert.ToDecimal(reader.GetDouble(40)),
                    WorkshopSurchargePercent = reader.IsDBNull(41) ? 0m : Convert.ToDecimal(reader.GetDouble(41)),
                    WorkshopSurchargeCost = reader.IsDBNull(42) ? 0m : Convert.ToDecimal(reader.GetDouble(42)),
                    UseAssembly = !reader.IsDBNull(43) && reader.GetInt32(43) == 1,
                    CleaningFlatFee = reader.IsDBNull(44) ? 0m : Convert.ToDecimal(reader.GetDouble(44)),
                    CleaningCost = reader.IsDBNull(45) ? 0m : Convert.ToDecimal(reader.GetDouble(45)),
                    CleaningWorkMinutes = reader.IsDBNull(46) ? 0m : Convert.ToDecimal(reader.GetDouble(46)),
                    AppliedCleaningWorkMinutes = reader.IsDBNull(47) ? 0m : Convert.ToDecimal(reader.GetDouble(47))
                });
            }

            // If no row matches, an empty list is returned, not null.
            return items;
        }

        /// <summary>
        /// Adds the 18 production-cost parameters to a command that the caller builds and runs;
        /// this method executes nothing. Each name here must appear in the caller's SQL with the
        /// same spelling. UpdateMaterialCalculation is the only caller shown.
        /// </summary>
        private static void AddProductionCostParameters(SqliteCommand command, MaterialCalculation item)
        {
            // Like IsRotated, this flag is stored as 1 or 0 and read back as true only for 1.
            command.Parameters.AddWithValue("$UseTransferFilm", item.UseTransferFilm ? 1 : 0);
            command.Parameters.AddWithValue("$TransferFilmPricePerSqm", item.TransferFilmPricePerSqm);
            command.Parameters.AddWithValue("$TransferFilmCost", item.TransferFilmCost);
            // A null WeedingLevel is stored as "Simple". That is the same default the reader uses
            // for a NULL column, so a missing level always comes back as "Simple".
            command.Parameters.AddWithValue("$WeedingLevel", item.WeedingLevel ?? "Simple");
            command.Parameters.AddWithValue("$WeedingMinutesPerSqm", item.WeedingMinutesPerSqm);
            command.Parameters.AddWithValue("$WeedingTimeMinutes", item.WeedingTimeMinutes);
            command.Parameters.AddWithValue("$TotalWorkHours", item.TotalWorkHours);
            command.Parameters.AddWithValue("$MachineMinutesPerMeter", item.MachineMinutesPerMeter);
            command.Parameters.AddWithValue("$MachineCostPerMinute", item.MachineCostPerMinute);
            command.Parameters.AddWithValue("$MachineRuntimeMinutes", item.MachineRuntimeMinutes);
            command.Parameters.AddWithValue("$MachineCost", item.MachineCost);
            command.Parameters.AddWithValue("$WorkshopSurchargePercent", item.WorkshopSurchargePercent);
            command.Parameters.AddWithValue("$WorkshopSurchargeCost", item.WorkshopSurchargeCost);
            // UseAssembly follows the same 1/0 encoding as the other flags.
            command.Parameters.AddWithValue("$UseAssembly", item.UseAssembly ? 1 : 0);
            command.Parameters.AddWithValue("$CleaningFlatFee", item.CleaningFlatFee);
            command.Parameters.AddWithValue("$CleaningCost", item.CleaningCost);
            command.Parameters.AddWithValue("$CleaningWorkMinutes", item.CleaningWorkMinutes);
            // CleaningWorkMinutes and AppliedCleaningWorkMinutes are stored as two separate
            // columns, and each is read back into its own property.
            command.Parameters.AddWithValue("$AppliedCleaningWorkMinutes", item.AppliedCleaningWorkMinutes);
        }
    }
}
