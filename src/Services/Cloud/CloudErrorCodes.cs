namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Codes d'erreur stables de l'API cloud lus par le moteur d'envoi.</summary>
public static class CloudErrorCodes
{
    public const string RequeteInvalide = "REQUETE_INVALIDE";
    public const string EvenementConflit = "EVENEMENT_CONFLIT";
    public const string SequenceConflit = "SEQUENCE_CONFLIT";
}
