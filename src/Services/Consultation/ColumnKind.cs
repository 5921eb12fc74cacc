namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>Nature d'une colonne d'un tableau de consultation (mise en forme et tri).</summary>
public enum ColumnKind
{
    Text,
    Amount,
    Integer,
    Count,
    Date,
    DateTime,
}
