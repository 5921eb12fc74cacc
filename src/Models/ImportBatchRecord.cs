/*
 * Ties one entity touched by an import to its batch through BatchId, recording entity type and id,
 * the action (Create by default) and optional BeforeJson text.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

public class ImportBatchRecord
{
    public int Id { get; set; }
    public int BatchId { get; set; }
    public ImportBatch? Batch { get; set; }

    public string EntityType { get; set; } = string.Empty;
    public int EntityId { get; set; }
    public string Action { get; set; } = "Create";
    public string? BeforeJson { get; set; }
}
