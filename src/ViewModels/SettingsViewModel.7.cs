using System;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase
    {
        /// <summary>Étiquettes des 11 sous-onglets, dans l'ordre de leur index.</summary>
        private static readonly string[] TabLabels =
        {
            "Général", "Entreprise", "Utilisateurs", "Modules", "Documents", "Sécurité",
            "Sauvegarde", "Données", "Journal d'audit", "Cloud", "Certification fiscale"
        };

        /// <summary>Marque l'onglet Documents comme modifié.</summary>
        private void OnDocumentsSaved() => MarkDirty(4);

        /// <summary>Notifie les droits d'affichage, puis initialise l'audit, recharge les réglages,
        /// les utilisateurs et l'onglet précédent.</summary>
        private void OnSettingsLoaded()
        {
            // Raised before any reload so that every binding tied to the current role is
            // re-evaluated together.
            OnPropertyChanged(nameof(IsAdminUser));
            OnPropertyChanged(nameof(CanEditSettings));
            OnPropertyChanged(nameof(IsReadOnlyView));
            OnPropertyChanged(nameof(ShowSaveBar));
            OnPropertyChanged(nameof(CanViewAuditLog));
            OnPropertyChanged(nameof(CanViewSystemHealth));
            OnPropertyChanged(nameof(IsAdminOrComptable));
            // Audit categories are set up first, then settings, users and finally the last open
            // tab, so the tab is restored only after its data is loaded.
            Audit.InitializeCategories();
            ReloadAll();
            LoadUsers();
            RestoreLastTab();
        }

        /// <summary>Portée de chargement : augmente la profondeur de chargement pendant sa durée de vie.</summary>
        private sealed class LoadScope : IDisposable
        {
            private readonly SettingsViewModel _owner;
            /// <summary>
            /// A depth counter rather than a flag allows nested scopes; each scope must be disposed
            /// exactly once, or the depth stays raised.
            /// </summary>
            public LoadScope(SettingsViewModel owner) { _owner = owner; owner._loadDepth++; }
            public void Dispose() => _owner._loadDepth--;
        }
    }
}
