/*
 * Records one measured position for a project, with its size, area and running metres, the
 * installer, the date, a checklist and a status that starts as "Aufmaß". All figures are stored
 * values and are not calculated here.
 */
namespace ZalriTia.Models;

public class MeasurementItem
{
    public int Id { get; set; }
    public string MeasurementNumber { get; set; } = "";
    public int ProjectId { get; set; }
    public string CustomerName { get; set; } = "";
    public string ProjectTitle { get; set; } = "";
    public string AreaName { get; set; } = "";
    public string PositionName { get; set; } = "";
    public string MaterialName { get; set; } = "";
    public int Quantity { get; set; } = 1;
    public decimal WidthMm { get; set; }
    public decimal HeightMm { get; set; }
    public decimal AreaSqm { get; set; }
    public decimal LinearMeters { get; set; }
    public string InstallerName { get; set; } = "";
    public string MeasurementDate { get; set; } = "";
    public string Status { get; set; } = "Aufmaß";
    public string Checklist { get; set; } = "";
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";

    public string ProjectDisplay
    {
        get
        {
            // Uses the title when it has visible text, otherwise "Projekt-ID" followed by the
            // number, the same rule as in the material calculation.
            if (!string.IsNullOrWhiteSpace(ProjectTitle))
            {
                return ProjectTitle;
            }

            return $"Projekt-ID {ProjectId}";
        }
    }
}
