/*
 * Holds a project's core data and builds two display strings: the number and title joined by a
 * middle dot, and a status label with a coloured marker.
 */
namespace ZalriTia.Models;
public class Project
{
    public int Id { get; set; }
    public string ProjectNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Title { get; set; } = "";
    public string ServiceType { get; set; } = "";
    public string Status { get; set; } = "Anfrage";
    public string DueDate { get; set; } = "";
    public string Location { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string Notes { get; set; } = "";
    public string FolderPath { get; set; } = "";
    /// <summary>
    /// Trim only strips outer spaces, so with both number and title empty the result is still "·".
    /// </summary>
    public string DisplayName => (ProjectNumber + " · " + Title).Trim();
    /// <summary>
    /// Any status not listed, including an empty string, falls back to the white "Offen" label.
    /// </summary>
    public string StatusDisplay =>
        Status switch
        {
            "Anfrage" => "🔵 Anfrage",
            "Aktiv" => "🟢 Aktiv",
            "Angebot" => "🟡 Angebot",
            "In Arbeit" => "🟠 In Arbeit",
            "Montage" => "🟣 Montage",
            "Abgeschlossen" => "✅ Abgeschlossen",
            "Storniert" => "🔴 Storniert",
            _ => "⚪ Offen"
        };
}
