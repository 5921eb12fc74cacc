namespace Mon_Gestionnaire_Pro.Common
{
    /// <summary>Emplacements du poste : dossier de stockage des fichiers produits par le logiciel.</summary>
    public static class AppPaths
    {
        /// <summary>Dossier de stockage (dossier de données) ; les chemins relatifs s'y rapportent.</summary>
        public static string StorageFolder => AppConfig.DataDirectory;

        /// <summary>
        /// Poste installé chez un client par son revendeur : les messages renvoient alors vers le
        /// revendeur plutôt que vers le fichier de données.
        /// </summary>
        public static bool IsClientSite { get; set; }
    }
}
