namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Issue d'une invitation de membre : envoyée, mise en attente (cloud injoignable) ou sans cloud.</summary>
public enum CloudInviteOutcome
{
    NotConnected,
    Sent,
    Queued,
}
