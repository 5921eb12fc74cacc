using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>Une colonne de tableau, en indiquant s'il s'agit de montants : Excel les aligne à droite et les garde numériques.</summary>
public sealed record PageColumn(string Header, ColumnKind Kind = ColumnKind.Text)
{
    /// <summary>
    /// Only amounts and counts are aligned right. Dates count as text for alignment.
    /// </summary>
    public bool IsNumeric => Kind is ColumnKind.Amount or ColumnKind.Count;
}

/// <summary>Un tableau de la page : des valeurs brutes, les mêmes qui seront rendues et exportées.</summary>
public sealed class PageTable
{
    public string Title { get; init; } = string.Empty;
    public string? Note { get; init; }
    public List<PageColumn> Columns { get; init; } = new();
    /// <summary>
    /// Each row is a raw array indexed like Columns. It may be shorter, but the exporters never
    /// read past the column count.
    /// </summary>
    public List<object[]> Rows { get; init; } = new();
    public bool Searchable { get; init; }
    /// <summary>
    /// The default text comes from the current language when the object is built.
    /// </summary>
    public string EmptyText { get; init; } = LocalizationService.Instance.Get("ConsultationPages.Aucune_donnee");
}

/// <summary>Une page du menu CONSULTATION : le KPI, le tableau, et ce qui la bloque le cas échéant.</summary>
public sealed class ConsultationPage
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// The code defaults to FCFA, which also gives amounts no decimals in Excel.
    /// </summary>
    public string Currency { get; init; } = "FCFA";
    public string? Blocking { get; init; }
    public ReportChart? Chart { get; set; }
    /// <summary>
    /// A null value means there is no situation yet. The mention and the file name handle that
    /// case.
    /// </summary>
    public DateTime? AsOfUtc { get; set; }
    public List<ReportCard> Cards { get; } = new();
    public List<PageTable> Tables { get; } = new();
    public List<string> Unavailable { get; } = new();
}

public sealed record PageOptions(int SalesDays = 30, string? TrialBalanceMonth = null);
