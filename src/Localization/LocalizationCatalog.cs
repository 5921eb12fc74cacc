using System;

namespace Mon_Gestionnaire_Pro.Localization
{
    /// <summary>
    /// Points d'entrée des exports de documents (lus par <c>using static</c> dans les générateurs PDF).
    /// </summary>
    public static class LocalizationCatalog
    {
        /// <summary>Nature du fichier exporté.</summary>
        public enum ExportKind
        {
            Pdf,
            Excel
        }

        public static class Hooks
        {
            /// <summary>Exécute l'export <paramref name="write"/> du fichier <paramref name="fileName"/>.</summary>
            public static void ExecuteExport(ExportKind kind, string fileName, Action write) => write();
        }
    }
}
