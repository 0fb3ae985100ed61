/*
 * Describes one production work step linked to a sales order and a source position, with ordering,
 * scheduling, assignee, machine, priority and status. Status and priority default to codes from
 * ProductionTaskCodes and are stored as codes.
 */
using ZalriTia.Services;

namespace ZalriTia.Models;

public class ProductionTask
{
    public int Id { get; set; }
    public int SalesOrderId { get; set; }
    public int ProjectId { get; set; }
    public int SourcePosition { get; set; }
    public int SortOrder { get; set; }
    public string OrderNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string ProjectTitle { get; set; } = "";
    public string WorkStep { get; set; } = "";
    public string AssignedTo { get; set; } = "";
    public string Machine { get; set; } = "";
    public string PlannedDate { get; set; } = "";
    public string PlannedStart { get; set; } = "";
    public string PlannedEnd { get; set; } = "";
    public string Priority { get; set; } = ProductionTaskCodes.PriorityNormal;
    public string Status { get; set; } = ProductionTaskCodes.StatusPlanned;
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public string CompletedAt { get; set; } = "";
    /// <summary>
    /// Status and priority are translated only when read, each through a resource key that
    /// ProductionTaskCodes builds from the stored code.
    /// </summary>
    public string StatusDisplay => LanguageManager.GetString(
        ProductionTaskCodes.StatusResourceKey(Status));
    public string PriorityDisplay => LanguageManager.GetString(
        ProductionTaskCodes.PriorityResourceKey(Priority));
    public string DisplayName => OrderNumber + " - " + WorkStep;
}
