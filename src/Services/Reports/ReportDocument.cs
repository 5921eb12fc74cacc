using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>Document interne d'un rapport : en-tête, cartes de synthèse, blocs, colonnes, lignes, totaux.</summary>
public sealed class ReportDocument
{
    /// <summary>
    /// Documents are built through initialisers, hence init-only properties with empty defaults
    /// instead of nulls.
    /// </summary>
    public ReportCheck Check { get; init; }
    public string ReportId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string PeriodText { get; init; } = string.Empty;
    public string FiltersText { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    /// <summary>
    /// Local time, not UTC, because it is printed as-is in the edition line.
    /// </summary>
    public DateTime GeneratedAt { get; init; } = DateTime.Now;
    public string EditionLine =>
        PdfExportService.Rep("Édité le {0} à {1:HH:mm} par {2}", AppConfig.FormatDate(GeneratedAt), GeneratedAt, UserName);
    public IReadOnlyList<ReportColumn> Columns { get; init; } = Array.Empty<ReportColumn>();
    public IReadOnlyList<ReportCard> Cards { get; init; } = Array.Empty<ReportCard>();
    public IReadOnlyList<ReportBlock> Blocks { get; init; } = Array.Empty<ReportBlock>();
    public ReportTotals Totals { get; init; } = new();
    /// <summary>
    /// True as soon as one column is an amount column.
    /// </summary>
    public bool HasAmounts => Columns.Any(c => c.Type == ReportColumnType.Amount);
    /// <summary>Message affiché quand aucune ligne ne correspond aux critères.</summary>
    public string EmptyMessage { get; init; } = "Aucune donnée sur cette période";
    /// <summary>Lignes du document : chaque ligne correspond à l'ordre des colonnes.</summary>
    public IEnumerable<object?[]> Rows { get; init; } = Array.Empty<object?[]>();
}
