namespace ZalriTia.Models;

/// <summary>
/// Ein vordefinierter KI-Prompt.
/// </summary>
public class AiTemplate
{
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Prompt { get; set; } = "";
}
