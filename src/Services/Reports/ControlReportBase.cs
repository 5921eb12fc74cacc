/*
 * Groups derived control reports under the Contrôles family.
 */
namespace Mon_Gestionnaire_Pro.Services.Reports;

public abstract class ControlReportBase : ReportDefinition
{
    public override string Family => "Contrôles";
}
