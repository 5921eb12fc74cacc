using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports
{
    /// <summary>Famille Stock — accès à stock restreints aux profils Administrateur, Comptable et Stock.</summary>
    public abstract class StockReportBase : ReportDefinition
    {
        /// <summary>
        /// Every stock report inherits this family and role list unless it overrides them.
        /// </summary>
        public override string Family => "Stock";
        public override string[] Roles => ["Administrateur", "Comptable", "Stock"];
    }
}
