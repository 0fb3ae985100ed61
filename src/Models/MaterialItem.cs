/*
 * Describes a stocked material with prices and stock, plus a list of roll-width variants that each
 * carry their own per-metre prices, stock levels and default flag. The item's own RollWidthCm is
 * shown only when that list is empty.
 */
namespace ZalriTia.Models;

public class MaterialItem
{
    public int Id { get; set; }
    public string Manufacturer { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string ArticleNumber { get; set; } = "";
    public string SupplierSku { get; set; } = "";
    public string SourceProfile { get; set; } = "";
    public decimal RollWidthCm { get; set; }
    public decimal RollLengthM { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SellingPrice { get; set; }
    public decimal StockMeters { get; set; }
    public decimal MinimumStockMeters { get; set; }
    /// <summary>
    /// Sorts variant widths in ascending order and joins them with slashes, so 100 and 61 become
    /// "61 cm / 100 cm". With no variants, a positive RollWidthCm is shown alone; otherwise the
    /// result is empty.
    /// </summary>
    public string RollWidthsDisplay =>
        RollWidths.Count > 0
            ? string.Join(" / ", RollWidths.OrderBy(width => width.WidthCm).Select(width => $"{width.WidthCm:N0} cm"))
            : RollWidthCm > 0 ? $"{RollWidthCm:N0} cm" : "";
    public string Category { get; set; } = "Folie";
    public string Color { get; set; } = "";
    public string Supplier { get; set; } = "";
    public string StorageLocation { get; set; } = "";
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";

    public List<MaterialRollWidth> RollWidths { get; set; } = new();
}

public class MaterialRollWidth
{
    public int Id { get; set; }
    public int MaterialId { get; set; }
    public decimal WidthCm { get; set; }
    public decimal PurchasePricePerM { get; set; }
    public decimal SellingPricePerM { get; set; }
    public decimal StockMeters { get; set; }
    public decimal MinimumStockMeters { get; set; }
    public bool IsDefault { get; set; }
    public string CreatedAt { get; set; } = "";
}
