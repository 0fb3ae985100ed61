/*
 * One line of an offer template, linked to its template and a catalog item by id, with a position
 * number. It defaults to one piece ("Stk.") at a 19 percent tax rate.
 */
namespace ZalriTia.Models;

public class OfferTemplateItem
{
    public int Id { get; set; }
    public int TemplateId { get; set; }
    public int Position { get; set; }
    public int CatalogItemId { get; set; }
    public string ProductName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "Stk.";
    public decimal Quantity { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; } = 19;
}
