/*
 * A snapshot of one project: identity, status, total value, counts of contacts, measurements,
 * media, offers and invoices, and the last change time as text.
 */
namespace ZalriTia.Models;

public class ProjectWorkspace
{
    public int ProjectId { get; set; }
    public string ProjectNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string ProjectTitle { get; set; } = "";
    public string Status { get; set; } = "";
    public decimal ProjectValue { get; set; }
    public int ContactCount { get; set; }
    public int MeasurementCount { get; set; }
    public int MediaCount { get; set; }
    public int OfferCount { get; set; }
    public int InvoiceCount { get; set; }
    public string LastModified { get; set; } = "";
}
