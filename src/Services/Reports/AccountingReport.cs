namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// Rapport comptable : il ne s'exécute pas à travers le moteur — il s'ouvre dans
/// la page Comptabilité sur l'onglet qui l'expose.
/// </summary>
public sealed class AccountingReport : ReportDefinition
{
    private readonly int _tab;

    public AccountingReport(string id, string name, string description, int tab)
    {
        Id = id;
        Name = name;
        Description = description;
        _tab = tab;
    }

    public override string Id { get; }
    public override string Name { get; }
    public override string Description { get; }
    public override string Family => "Comptabilité";
    /// <summary>
    /// This is the index of the Accounting tab that opens for this report.
    /// </summary>
    public override int? AccountingTab => _tab;
    /// <summary>
    /// Only K1 uses an as-of date, and every report except K4 exports directly. The behaviour
    /// depends on the id string.
    /// </summary>
    public override bool IsAsOfDate => Id == "K1";
    public override bool IsDirectExport => Id != "K4";

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => [];

    public override ReportQuery Query(ReportContext c) =>
        throw new NotSupportedException("Ce rapport s'ouvre dans la page Comptabilité.");
}
