namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Types d'événements émis par le moteur lui-même.</summary>
public static class CloudEventTypes
{
    public const string Baseline = "baseline.created";
    public const string CompanyDeclared = "company.declared";
}
