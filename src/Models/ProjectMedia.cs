/*
 * Records one media entry for a project: its file path, an optional linked measurement and
 * signature fields. New entries default to type "Foto" in category "Vorher".
 */
namespace ZalriTia.Models;

public class ProjectMedia
{
    public int Id { get; set; }
    public string MediaNumber { get; set; } = "";
    public int ProjectId { get; set; }
    public string CustomerName { get; set; } = "";
    public string ProjectTitle { get; set; } = "";
    public string MediaType { get; set; } = "Foto";
    public string Category { get; set; } = "Vorher";
    public string FilePath { get; set; } = "";
    public string LinkedMeasurement { get; set; } = "";
    public string SignatureName { get; set; } = "";
    public string SignatureText { get; set; } = "";
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string DisplayName => MediaType + " - " + Category;
}
