/*
 * A flat summary row for one project, holding counts of its offers, orders, invoices,
 * measurements, media, schedule entries and material calculations, plus a progress percentage and
 * a status text. All of these are set from outside.
 */
namespace ZalriTia.Models;

public class ProjectCenterItem
{
    public string ProjectTitle { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public int OffersCount { get; set; }
    public int OrdersCount { get; set; }
    public int InvoicesCount { get; set; }
    public int MeasurementsCount { get; set; }
    public int MediaCount { get; set; }
    public int ScheduleCount { get; set; }
    public int MaterialCalculationsCount { get; set; }
    public int ProgressPercent { get; set; }
    public string StatusSummary { get; set; } = "";
}
