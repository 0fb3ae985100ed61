/*
 * Imports customer rows from a CSV file into the CustomersV11 SQLite table. SuggestMappings
 * proposes a column for each field code by comparing normalized headers with the localized label,
 * the code itself and a list of aliases. Import validates such a mapping and then runs every row
 * in one transaction, updating a matched customer or inserting a new one. Matching tries the
 * supplied customer number first and a company-plus-email key second. The in-memory lookups are
 * updated after each row, so later rows in the same file see earlier inserts and renumberings.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using ZalriTia.Models;
namespace ZalriTia.Services
{
    public static class CustomerImportService
    {
        /// <summary>
        /// Field codes known to the import; companyName is the only one flagged Required.
        /// ValidateMapping accepts only these codes, and SuggestMappings visits them in this order.
        /// </summary>
        public static IReadOnlyList<CustomerImportField> Fields { get; } = new[]
        {
            Field("customerNumber","CustomerImportFieldNumber"), Field("companyName","CustomerImportFieldCompany",true),
            Field("salutation","CustomerImportFieldSalutation"), Field("contactPerson","CustomerImportFieldContact"),
            Field("street","CustomerImportFieldStreet"), Field("zipCode","CustomerImportFieldZip"),
            Field("city","CustomerImportFieldCity"), Field("country","CustomerImportFieldCountry"),
            Field("email","CustomerImportFieldEmail"), Field("phone","CustomerImportFieldPhone"),
            Field("mobile","CustomerImportFieldMobile"), Field("website","CustomerImportFieldWebsite"),
            Field("vatId","CustomerImportFieldVatId"), Field("taxNumber","CustomerImportFieldTaxNumber"),
            Field("customerType","CustomerImportFieldType"), Field("customerGroup","CustomerImportFieldGroup"),
            Field("priceGroup","CustomerImportFieldPriceGroup"), Field("paymentTerm","CustomerImportFieldPaymentTerm"),
            Field("status","CustomerImportFieldStatus"), Field("notes","CustomerImportFieldNotes")
        };

        /// <summary>
        /// Keyed by field code: SuggestMappings indexes Aliases[field.Code] directly, so every code
        /// in Fields needs an entry or a KeyNotFoundException is thrown. Aliases are compared after
        /// Normalize, which keeps ß as it is, so "strasse" and "straße" are both listed.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string[]> Aliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["customerNumber"] = A("kundennummer","kundenummer","kundennr","kdnr","customerid","customernumber","clientnumber","debitor","debitorennummer"),
            ["companyName"] = A("firma","firmenname","unternehmen","name","kunde","kundenname","company","companyname","customer","customername","organization"),
            ["salutation"] = A("anrede","salutation","title","geschlecht","gender"),
            ["contactPerson"] = A("ansprechpartner","kontakt","kontaktperson","contact","contactperson","contactname"),
            ["street"] = A("strasse","straße","anschrift","adresse","street","streetaddress","address","address1"),
            ["zipCode"] = A("plz","postleitzahl","zip","zipcode","postalcode","postcode"), ["city"] = A("ort","stadt","city","town"), ["country"] = A("land","staat","country","countryname"),
            ["email"] = A("email","emailadresse","e-mail","mail","mailadresse"), ["phone"] = A("telefon","telefonnummer","phone","phonenumber","tel"),
            ["mobile"] = A("mobil","mobiltelefon","handy","mobile","cellphone"), ["website"] = A("webseite","website","homepage","url","internet"),
            ["vatId"] = A("ustid","ustidnr","umsatzsteuerid","umsatzsteueridentnummer","vatid","vatnumber"), ["taxNumber"] = A("steuernummer","taxnumber","taxid"),
            ["customerType"] = A("kundentyp","kundenart","customertype","clienttype"), ["customerGroup"] = A("kundengruppe","customergruppe","customergroup","clientgroup"),
            ["priceGroup"] = A("preisgruppe","pricegroup"), ["paymentTerm"] = A("zahlungsziel","zahlungsbedingung","paymentterm","paymentterms"),
            ["status"] = A("status","kundenstatus","customerstatus"), ["notes"] = A("notizen","notiz","bemerkung","bemerkungen","hinweise","notes","comment","comments")
        };
        /// <summary>
        /// Update looks up DatabaseColumns[field] for each mapped code, so every code in Fields
        /// needs an entry here; only these fixed column names are joined into the SQL text.
        /// </summary>
        private static readonly IReadOnlyDictionary<string,string> DatabaseColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["customerNumber"]="CustomerNumber",["companyName"]="CompanyName",["salutation"]="Salutation",["contactPerson"]="ContactPerson",
            ["street"]="Street",["zipCode"]="ZipCode",["city"]="City",["country"]="Country",["email"]="Email",["phone"]="Phone",
            ["mobile"]="Mobile",["website"]="Website",["vatId"]="VatId",["taxNumber"]="TaxNumber",["customerType"]="CustomerType",
            ["customerGroup"]="CustomerGroup",["priceGroup"]="PriceGroup",["paymentTerm"]="PaymentTerm",["status"]="Status",["notes"]="Notes"
        };

        /// <summary>
        /// Returns field code to header index only for fields that found a match; unmatched fields
        /// are left out. Several fields may claim the same column. For example, a header " E-Mail "
        /// normalizes to "email" and maps to the email field.
        /// </summary>
        public static IReadOnlyDictionary<string, int> SuggestMappings(CustomerCsvDocument document)
        {
            var normalizedHeaders = document.Headers.Select(Normalize).ToList();
            var mapping = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in Fields)
            {
                // The label in the current UI language is also accepted, so headers that carry the
                // translated field names map back to their fields.
                var localizedLabel = Normalize(LanguageManager.GetString(field.LabelKey));
                var stableCode = Normalize(field.Code);
                // FindIndex returns the lowest matching header index, or -1 when nothing matches.
                var index = normalizedHeaders.FindIndex(header =>
                    header == localizedLabel || header == stableCode || Aliases[field.Code].Any(alias => Normalize(alias) == header));
                if (index >= 0) mapping[field.Code] = index;
            }
            return mapping;
        }

        /// <summary>
        /// Reads the whole file and validates the mapping before any database work, so a bad
        /// mapping throws InvalidOperationException without writing anything. The result counts
        /// rows added, updated and skipped against the file's total rows.
        /// </summary>
        public static CustomerImportResult Import(string filePath, IReadOnlyDictionary<string, int> mapping)
        {
            var document = CustomerCsvService.Read(filePath);
            ValidateMapping(document, mapping);
            CustomerRepository.Initialize();
            var result = new CustomerImportResult { TotalRows = document.Rows.Count };
            using var connection = DatabaseConfiguration.CreateConnection();
            connection.Open();
            // Every read and write below shares this transaction. If any row throws, Commit is
            // never reached, and disposing the uncommitted transaction rolls back all rows written
            // so far.
            using var transaction = connection.BeginTransaction();
            var customerIdByNumber = LoadExistingNumbers(connection, transaction);
            var identities = LoadExistingIdentities(connection, transaction);
            // Reverse of customerIdByNumber: customer id to its first-loaded number. The lookup runs in
            // Id order and keeps the first row per number, so when one id holds several numbers,
            // First() takes the one inserted earliest.
            var numberByCustomerId = customerIdByNumber.GroupBy(pair => pair.Value).ToDictionary(group => group.Key, group => group.First().Key);
            // Case-insensitive, so an existing "kd-000005" also blocks generating "KD-000005".
            var usedNumbers = new HashSet<string>(customerIdByNumber.Keys, StringComparer.OrdinalIgnoreCase);
            var nextAutomaticNumber = NextAutomaticSeed(usedNumbers);
            foreach (var row in document.Rows)
            {
                var company = Value(row, mapping, "companyName");
                // A row without a company name is counted as skipped and never matched or written.
                if (string.IsNullOrWhiteSpace(company)) { result.Skipped++; continue; }
                var supplied = Value(row, mapping, "customerNumber").Trim();
                var hasSuppliedNumber = !string.IsNullOrWhiteSpace(supplied);
                var identity = IdentityKey(company, Value(row, mapping, "email"));
                var id = 0;
                // A supplied number takes precedence over the identity key. TryGetValue sets id to
                // 0 on a miss, which is why the identity lookup checks id == 0.
                if (hasSuppliedNumber) customerIdByNumber.TryGetValue(supplied, out id);
                if (id == 0 && !string.IsNullOrEmpty(identity)) identities.TryGetValue(identity, out id);
                if (id > 0)
                {
                    // The customer keeps its stored number unless the row supplies one. A customer
                    // matched by identity that has no number gets a generated one.
                    var number = hasSuppliedNumber ? supplied : numberByCustomerId.GetValueOrDefault(id, "");
                    if (string.IsNullOrWhiteSpace(number)) number = NextAutomaticNumber(usedNumbers, ref nextAutomaticNumber);
                    Update(connection, transaction, id, row, mapping, number);
                    // When the number changes, the old number is dropped from the lookup. For
                    // example, customer 7 stored with "A1" and given "B2" afterwards maps "B2" to
                    // 7, and a later row with "A1" no longer matches it. The old number stays in
                    // usedNumbers, so it is not generated again.
                    if (numberByCustomerId.TryGetValue(id, out var oldNumber) &&
                        !string.Equals(oldNumber, number, StringComparison.OrdinalIgnoreCase))
                        customerIdByNumber.Remove(oldNumber);
                    customerIdByNumber[number] = id; numberByCustomerId[id] = number; usedNumbers.Add(number);
                    if (!string.IsNullOrEmpty(identity)) identities[identity] = id;
                    result.Updated++;
                }
                else
                {
                    var number = hasSuppliedNumber ? supplied : NextAutomaticNumber(usedNumbers, ref nextAutomaticNumber);
                    var newId = Insert(connection, transaction, row, mapping, number);
                    customerIdByNumber[number] = newId; numberByCustomerId[newId] = number;
                    if (!string.IsNullOrEmpty(identity)) identities[identity] = newId;
                    usedNumbers.Add(number); result.Added++;
                }
            }
            transaction.Commit();
            return result;
        }

        /// <summary>
        /// Requires companyName mapped to a non-negative index. Every entry must name a known field
        /// code and point inside the header list. Rows shorter than the header list are still
        /// allowed, because Value bounds-checks each cell.
        /// </summary>
        private static void ValidateMapping(CustomerCsvDocument document, IReadOnlyDictionary<string, int> mapping)
        {
            if (!mapping.TryGetValue("companyName", out var company) || company < 0)
                throw new InvalidOperationException("CUSTOMER_IMPORT_COMPANY_MAPPING_REQUIRED");
            var fieldCodes = new HashSet<string>(Fields.Select(field => field.Code), StringComparer.OrdinalIgnoreCase);
            foreach (var (fieldCode, columnIndex) in mapping)
                if (!fieldCodes.Contains(fieldCode) || columnIndex < 0 || columnIndex >= document.Headers.Count)
                    throw new InvalidOperationException("CUSTOMER_IMPORT_MAPPING_INVALID");
        }

        /// <summary>
        /// Maps trimmed, non-empty customer numbers to ids. Rows are read in Id order and the first
        /// one wins, so numbers that differ only in case, such as "kd-1" and "KD-1", resolve to the
        /// lower Id.
        /// </summary>
        private static Dictionary<string,int> LoadExistingNumbers(SqliteConnection connection, SqliteTransaction transaction)
        {
            var result = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            using var cmd = connection.CreateCommand(); cmd.Transaction = transaction;
            cmd.CommandText = @"SELECT Id,TRIM(COALESCE(CustomerNumber,'')) FROM CustomersV11
                                    WHERE TRIM(COALESCE(CustomerNumber,''))<>'' ORDER BY Id;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var number = reader.GetString(1);
                if (!result.ContainsKey(number)) result[number] = reader.GetInt32(0);
            }
            return result;
        }

        /// <summary>
        /// Only rows with both a company name and an email can be matched by identity. For
        /// duplicate keys, the lowest Id wins.
        /// </summary>
        private static Dictionary<string, int> LoadExistingIdentities(SqliteConnection connection, SqliteTransaction transaction)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using var cmd = connection.CreateCommand(); cmd.Transaction = transaction;
            cmd.CommandText = @"SELECT Id,TRIM(COALESCE(CompanyName,'')),TRIM(COALESCE(Email,''))
                                    FROM CustomersV11
                                    WHERE TRIM(COALESCE(CompanyName,''))<>''
                                      AND TRIM(COALESCE(Email,''))<>''
                                    ORDER BY Id;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var key = IdentityKey(reader.GetString(1), reader.GetString(2));
                // A company name like "---" passes the SQL filter but normalizes to empty, giving
                // an empty key, so it is skipped here.
                if (!string.IsNullOrEmpty(key) && !result.ContainsKey(key)) result[key] = reader.GetInt32(0);
            }
            return result;
        }

        private static string IdentityKey(string companyName, string email)
        {
            var company = Normalize(companyName);
            var mail = (email ?? "").Trim().ToLowerInvariant();
            return string.IsNullOrEmpty(company) || string.IsNullOrEmpty(mail) ? "" : company + "\u001F" + mail;
        }

        /// <summary>
        /// Considers only numbers made of "KD-" followed by plain digits; NumberStyles.None rejects
        /// signs and spaces. "KD-000042" yields 42, giving a seed of 43. "KD-12A" and values too
        /// large for int are ignored. With no such numbers, the seed is 1.
        /// </summary>
        private static int NextAutomaticSeed(IEnumerable<string> usedNumbers)
        {
            int highest = 0;
            foreach (var number in usedNumbers)
                if (number.StartsWith("KD-", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(number[3..], NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                    highest = Math.Max(highest, value);
            return highest + 1;
        }

        /// <summary>
        /// Pads to six digits and grows beyond that past 999999. It skips numbers already used and
        /// records the returned one. For example, with next = 43 and "KD-000043" taken, it returns
        /// "KD-000044" and leaves next at 45.
        /// </summary>
        private static string NextAutomaticNumber(HashSet<string> usedNumbers, ref int next)
        {
            string number;
            do { number = "KD-" + next++.ToString("000000", CultureInfo.InvariantCulture); }
            while (usedNumbers.Contains(number));
            usedNumbers.Add(number);
            return number;
        }

        /// <summary>
        /// Writes every column. Unmapped fields become empty strings, while blank Country,
        /// CustomerType and Status fall back to localized defaults. PaymentStatus is always the
        /// default, IsActive is 1 and the counters are 0. last_insert_rowid returns the Id created
        /// on this connection.
        /// </summary>
        private static int Insert(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<string> row, IReadOnlyDictionary<string, int> mapping, string number)
        {
            // Local time; CreatedAt and UpdatedAt receive the same value.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            using var cmd = connection.CreateCommand(); cmd.Transaction = transaction;
            cmd.CommandText = @"INSERT INTO CustomersV11
                (CustomerNumber,CompanyName,Salutation,ContactPerson,Phone,Mobile,Email,Website,Street,ZipCode,City,Country,
                 VatId,TaxNumber,CustomerType,CustomerGroup,PriceGroup,Status,PaymentStatus,PaymentTerm,IsActive,
                 CreatedBy,LastEditedBy,LastContactDate,TotalProjects,TotalOffers,TotalInvoices,OpenAmount,Notes,CreatedAt,UpdatedAt)
                VALUES
                ($CustomerNumber,$CompanyName,$Salutation,$ContactPerson,$Phone,$Mobile,$Email,$Website,$Street,$ZipCode,$City,$Country,
                 $VatId,$TaxNumber,$CustomerType,$CustomerGroup,$PriceGroup,$Status,$PaymentStatus,$PaymentTerm,1,
                 '', '', '',0,0,0,0,$Notes,$Now,$Now);
                SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$CustomerNumber", number);
            cmd.Parameters.AddWithValue("$CompanyName", Value(row, mapping, "companyName"));
            cmd.Parameters.AddWithValue("$Salutation", DocumentEmailTemplateService.NormalizeSalutation(Value(row, mapping, "salutation")));
            cmd.Parameters.AddWithValue("$ContactPerson", Value(row, mapping, "contactPerson"));
            cmd.Parameters.AddWithValue("$Phone", Value(row, mapping, "phone"));
            cmd.Parameters.AddWithValue("$Mobile", Value(row, mapping, "mobile"));
            cmd.Parameters.AddWithValue("$Email", Value(row, mapping, "email"));
            cmd.Parameters.AddWithValue("$Website", Value(row, mapping, "website"));
            cmd.Parameters.AddWithValue("$Street", Value(row, mapping, "street"));
            cmd.Parameters.AddWithValue("$ZipCode", Value(row, mapping, "zipCode"));
            cmd.Parameters.AddWithValue("$City", Value(row, mapping, "city"));
            cmd.Parameters.AddWithValue("$Country", Default(Value(row, mapping, "country"), LanguageManager.GetString("CustomersDefaultCountry")));
            cmd.Parameters.AddWithValue("$VatId", Value(row, mapping, "vatId"));
            cmd.Parameters.AddWithValue("$TaxNumber", Value(row, mapping, "taxNumber"));
            cmd.Parameters.AddWithValue("$CustomerType", Default(Value(row, mapping, "customerType"), LanguageManager.GetString("CustomersDefaultType")));
            cmd.Parameters.AddWithValue("$CustomerGroup", Value(row, mapping, "customerGroup"));
            cmd.Parameters.AddWithValue("$PriceGroup", Value(row, mapping, "priceGroup"));
            cmd.Parameters.AddWithValue("$Status", Default(Value(row, mapping, "status"), LanguageManager.GetString("CustomersDefaultStatus")));
            cmd.Parameters.AddWithValue("$PaymentStatus", LanguageManager.GetString("CustomersDefaultPaymentStatus"));
            cmd.Parameters.AddWithValue("$PaymentTerm", Value(row, mapping, "paymentTerm"));
            cmd.Parameters.AddWithValue("$Notes", Value(row, mapping, "notes"));
            cmd.Parameters.AddWithValue("$Now", now);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Sets only mapped columns plus UpdatedAt, so unmapped columns keep their stored values. A
        /// mapped but blank cell overwrites with an empty string, since no defaults apply here,
        /// unlike Insert. The customerNumber column takes the resolved number, not the raw cell. A
        /// mapping of companyName and email yields "UPDATE CustomersV11 SET
        /// CompanyName=$companyName,Email=$email,UpdatedAt=$UpdatedAt WHERE Id=$Id;".
        /// </summary>
        private static void Update(SqliteConnection connection, SqliteTransaction transaction, int id, IReadOnlyList<string> row, IReadOnlyDictionary<string, int> mapping, string number)
        {
            var sets = new List<string>();
            using var cmd = connection.CreateCommand(); cmd.Transaction = transaction;
            foreach (var (field, _) in mapping)
            {
                var column = DatabaseColumns[field]; var parameterName = "$" + field; sets.Add(column + "=" + parameterName);
                cmd.Parameters.AddWithValue(parameterName, field.Equals("customerNumber", StringComparison.OrdinalIgnoreCase)
                    ? number : field.Equals("salutation", StringComparison.OrdinalIgnoreCase) ? DocumentEmailTemplateService.NormalizeSalutation(Value(row, mapping, field))
                    : Value(row, mapping, field));
            }
            sets.Add("UpdatedAt=$UpdatedAt");
            cmd.CommandText = "UPDATE CustomersV11 SET " + string.Join(',', sets) + " WHERE Id=$Id;";
            cmd.Parameters.AddWithValue("$UpdatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$Id", id); cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the trimmed cell. The result is "" when the field is unmapped, the index is
        /// negative, the row is too short, or the cell is null.
        /// </summary>
        private static string Value(IReadOnlyList<string> row, IReadOnlyDictionary<string, int> mapping, string code)
            => mapping.TryGetValue(code, out var i) && i >= 0 && i < row.Count ? (row[i] ?? "").Trim() : "";

        private static string Default(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

        private static CustomerImportField Field(string code, string labelKey, bool required = false)
            => new() { Code = code, LabelKey = labelKey, Required = required };

        private static string[] A(params string[] values) => values;

        /// <summary>
        /// Lowercases, decomposes accented letters and keeps only letters and digits. For example,
        /// "É-Mail" becomes "email" and "Straße-Nr." becomes "straßenr".
        /// </summary>
        private static string Normalize(string value)
        {
            var chars = (value ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();
            foreach (var ch in chars)
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                    builder.Append(ch);
            return builder.ToString();
        }
    }
}
