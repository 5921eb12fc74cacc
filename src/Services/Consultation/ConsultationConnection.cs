namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>État de la liaison avec le serveur de consultation.</summary>
public enum ConsultationConnection
{
    Online,
    Offline,
}
