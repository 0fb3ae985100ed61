namespace ZalriTia.Models;

/// <summary>
/// A customer CSV file as read by CustomerCsvService: the header row and the data rows. A row may
/// have fewer cells than the header.
/// </summary>
public sealed class CustomerCsvDocument(IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows)
{
    public IReadOnlyList<string> Headers { get; } = headers;
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; } = rows;
}

public sealed class CustomerImportField
{
    public string Code { get; init; } = "";
    /// <summary>
    /// Resource key of the field's label.
    /// </summary>
    public string LabelKey { get; init; } = "";
    public bool Required { get; init; }
}

/// <summary>
/// A CSV column to map a field to; the default Index -1 is the "not mapped" entry.
/// </summary>
public sealed class CustomerCsvColumnOption
{
    public int Index { get; set; } = -1;
    public string Header { get; set; } = "";
}

public sealed class CustomerImportResult
{
    public int TotalRows { get; set; }
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
}

public sealed class MaterialImportResult
{
    public int TotalRows { get; set; }
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
}

/// <summary>
/// A supplier price-list profile; GroupKey is the resource key of the group the view lists it in.
/// </summary>
public sealed record CsvImportProfile(string Code, string GroupKey, string Name, string DefaultManufacturer);
