namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>Parcours choisi sur l'écran de premier démarrage.</summary>
    public enum StartRoute
    {
        NouvelleInstallation,
        CompteExistant,
        Consultation,
        RestaurationFichier
    }
}
