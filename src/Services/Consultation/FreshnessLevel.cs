namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>Fraîcheur des données affichées : aucune date, récentes, anciennes (&gt; 30 min), très anciennes (&gt; 24 h).</summary>
public enum FreshnessLevel
{
    None,
    Fresh,
    Stale,
    Old,
}
