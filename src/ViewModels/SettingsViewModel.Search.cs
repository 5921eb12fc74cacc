/*
 * Implements the settings search and a few load helpers for SettingsViewModel. A static table
 * links each named view block to a tab index, a title and a comma-joined string of its setting
 * labels. Each change to the search text refilters that table into SearchResults and updates
 * HasSearchResults. Opening a result switches the tab, clears the search and raises
 * RequestHighlightCard with the block name. On load, access-related properties are re-announced
 * and the data is reloaded. LoadScope keeps a nesting counter of loading phases in _loadDepth.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;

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

        /// <summary>Recherche des paramètres : un bloc nommé de la vue, son titre, son onglet et les libellés de ses réglages.</summary>
        private static readonly SettingsSearchEntry[] SearchEntries =
        {
            Entry(TabGeneral, "CardAffichage", "Affichage", "Thème, Clair, Sombre, Automatique, Langue, Taille du texte, Format de date"),
            Entry(TabGeneral, "CardNotifications", "Notifications", "Nouvelles ventes, Nouveaux achats, Stock faible, Rappels d'échéances, Sauvegarde trop ancienne, Mise à jour disponible, Produits proches de la péremption"),
            Entry(TabGeneral, "CardSysteme", "Système et version", "Version, Environnement, Base de données, Centre d'aide, Conditions d'utilisation, Contacter le support"),
            Entry(TabGeneral, "CardMisesAJour", "Mises à jour et entretien", "Rechercher automatiquement les mises à jour, Installer automatiquement au démarrage, Lenteurs et entretien de la base, Optimiser la base, Créer un dossier de support, Jeu de données volumineux (formation)"),
            Entry(TabEntreprise, "CardIdentite", "Identité de l'entreprise", "Raison sociale, Forme juridique, Secteur d'activité, Adresse, Téléphone, Email, Site web"),
            Entry(TabEntreprise, "CardFiscal", "Informations légales et fiscales", "RCCM, NCC, Capital social, Régime d'imposition, Centre des impôts, Devise"),
            Entry(TabEntreprise, "CardLogo", "Logo", "Choisir un logo, Retirer le logo"),
            Entry(TabUtilisateurs, "CardUtilisateurs", "Utilisateurs", "Ajouter un utilisateur, Changer mon mot de passe, Modifier, Mot de passe, Accès caisse, Débloquer, Inviter au cloud"),
            Entry(TabModules, "CardVentes", "Vendeurs et clients", "Remise maximale d'un vendeur (%), Délai de paiement client par défaut (jours), Bloquer le crédit d'un client en retard, Tolérance de retard (jours), Informations de paiement des relances, Les vendeurs peuvent encaisser les règlements"),
            Entry(TabModules, "CardFidelite", "Fidélité", "Programme de fidélité actif, Montant d'achat pour un point, Valeur d'un point (FCFA), Prix et promotions"),
            Entry(TabModules, "CardCaisse", "Caisse", "Session de caisse ouverte obligatoire pour vendre, Fond de caisse par défaut, Imprimer le ticket automatiquement, Imprimer un ticket de préparation, Mode caisse en plein écran, Mode tactile, Seuil d'alerte du tiroir-caisse, Compte du coffre, Arrondi des espèces, Délai de retour (jours), Remboursement maximal sans autorisation"),
            Entry(TabModules, "CardStockRapports", "Contrôles de stock et rapports", "Ajustement maximal sans autorisation, Écart d'inventaire à justifier, Écart de prix d'entrée maximal (%), Dossier des rapports, Conservation des rapports (jours, 0 = illimitée)"),
            Entry(TabDocuments, "CardModeles", "Modèle et couleurs", "Type de document, Modèle, Format, Couleur principale, Couleur secondaire, Secondaire calculée automatiquement, Suivre les couleurs du logo"),
            Entry(TabDocuments, "CardMiseEnPage", "Mise en page", "Police, Taille, Position du logo, Taille du logo, Marges, Style des tableaux, Référence, Unité, Prix unitaire, Remise, Taux de TVA, Nom du vendeur, NCC du client, Conditions de paiement, Montant en lettres"),
            Entry(TabDocuments, "CardApercu", "Aperçu", "Données d'exemple, Dernier document réel, Précédente, Suivante, Ajuster"),
            Entry(TabDocuments, "CardMentions", "Mentions et signature", "Coordonnées bancaires, Paiement mobile, Mentions légales, Mention des devis, Message de remerciement (ticket), Texte des duplicatas, Langue des documents, Signature"),
            Entry(TabDocuments, "CardImpression", "Impression et archivage", "Imprimante A4, Imprimante ticket, Largeur du ticket, Page de test A4, Page de test ticket, Dossier d'archivage, Aperçu"),
            Entry(TabSecurite, "CardSession", "Session et mots de passe", "Déconnexion automatique, Validité d'un mot de passe (jours, 0 = illimitée), Changer mon mot de passe"),
            Entry(TabSecurite, "CardCleRecuperation", "Clé de récupération administrateur", "Votre mot de passe actuel, Générer une nouvelle clé"),
            Entry(TabSauvegarde, "CardSauvegarde", "Sauvegarde", "Dernière sauvegarde, Sauvegarde automatique, Sauvegarder maintenant, Tester la dernière sauvegarde, Restaurer un fichier, Ouvrir le dossier des données"),
            Entry(TabSauvegarde, "CardSauvegardeReglages", "Conservation, copie et chiffrement", "Quotidiennes gardées, Hebdomadaires gardées, Mensuelles gardées, Avant opération gardées, Dossier de copie externe, Copie externe obligatoire, Sauvegarder à la fermeture, Sauvegarder à la clôture de caisse, Chiffrer les sauvegardes, Mot de passe de chiffrement, Rappel de test de restauration (jours), Vérification hebdomadaire automatique de l'intégrité"),
            Entry(TabSauvegarde, "CardListeSauvegardes", "Sauvegardes enregistrées", "Tester, Restaurer, Supprimer"),
            Entry(TabDonnees, "CardImports", "Import Excel / CSV", "Télécharger le modèle, Importer, Historique des imports, Annuler l'import"),
            Entry(TabDonnees, "CardMiseEnService", "Mise en service", "Contrôle en parallèle, Rapport d'ouverture, Entrer en formation, Quitter la formation, Données d'exemple, Réinitialiser les données"),
            Entry(TabDonnees, "CardSanteSysteme", "Santé du système", "Taille de la base, Espace disque libre, Lancer le contrôle général, Rapport PDF"),
            Entry(TabJournal, "CardJournal", "Journal d'audit", "Filtrer, Vérifier l'intégrité de la chaîne, Exporter en PDF, Exporter en Excel"),
            Entry(TabCloud, "CardCloud", "Cloud", "Adresse du serveur, Inscrire l'entreprise au cloud, Rattacher ce poste à l'entreprise, Code d'invitation, Nom de ce poste, Synchronisation, Ordinateurs liés, Utilisateurs invités, Sauvegarde cloud chiffrée, Phrase secrète, Clé de récupération, Restaurer depuis le cloud, Diagnostic"),
            Entry(TabFiscal, "CardCertification", "Certification fiscale", "Pays, Mode, Adresse de l'API, Clé d'API, Tester la connexion, Point de vente, Établissement, Exonération de TVA, Client comptant, File de certification"),
        };

        /// <summary>
        /// Looks up the tab label when the entry is built, so every tab constant must fall within
        /// 0..10; otherwise the static initialisation of SearchEntries throws. TabLabels is
        /// declared above SearchEntries in this file, and static initialisers in one file run in
        /// textual order, so the array is already filled when this runs. If the two declarations
        /// were swapped, TabLabels would still be null here.
        /// </summary>
        private static SettingsSearchEntry Entry(int tab, string card, string title, string keywords)
            => new() { Tab = tab, TabLabel = TabLabels[tab], Card = card, Title = title, Keywords = keywords };

        /// <summary>Les blocs dont le titre ou les libellés contiennent le texte, sans tenir compte
        /// de la casse ni des accents ; moins de deux caractères ne donnent rien.</summary>
        partial void OnSettingsSearchTextChanged(string value)
        {
            // A null value counts as empty, and surrounding spaces are dropped, so "  logo "
            // searches for "logo".
            var search = (value ?? string.Empty).Trim();
            // The list is cleared before the length test, so shortening the text to one character
            // also empties the shown results.
            SearchResults.Clear();
            // One-character searches return nothing. "lo" already matches "Logo" and every entry
            // whose labels contain "lo".
            if (search.Length >= 2)
                foreach (var entry in SearchEntries)
                    if (Matches(entry.Title, search) || Matches(entry.Keywords, search))
                        SearchResults.Add(entry);
            // Recomputed after every change, so it is false for short text or when nothing
            // matches.
            HasSearchResults = SearchResults.Count > 0;
        }

        /// <summary>
        /// Substring match that ignores case and diacritics, so "identite" finds "Identité de
        /// l'entreprise". Keywords are tested as one joined string, so a search may span a comma,
        /// for example "Clair, Sombre".
        /// </summary>
        private static bool Matches(string text, string search)
            => CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, search, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

        /// <summary>Ouvre l'onglet du résultat choisi, vide la recherche et met son bloc en évidence.</summary>
        [RelayCommand]
        private void OpenSearchResult(SettingsSearchEntry? entry)
        {
            // A command fired without a parameter does nothing.
            if (entry == null) return;
            // The tab changes first. Clearing the text on the next line calls
            // OnSettingsSearchTextChanged again through the generated property, which empties
            // SearchResults. The entry stays usable because this parameter still holds it.
            SelectedTabIndex = entry.Tab;
            SettingsSearchText = string.Empty;
            // The card name, such as "CardLogo", is passed to the subscriber. With no subscriber,
            // nothing is highlighted.
            RequestHighlightCard?.Invoke(entry.Card);
        }

        /// <summary>Marque l'onglet Documents comme modifié.</summary>
        private void OnDocumentsSaved() => MarkDirty(4);

        /// <summary>Notifie les droits d'affichage, puis initialise l'audit, recharge les réglages,
        /// les utilisateurs et l'onglet précédent.</summary>
        private void OnSettingsLoaded()
        {
            // Raises change notifications for these access-related properties so that any bound
            // view reads them again after loading.
            OnPropertyChanged(nameof(IsAdminUser));
            OnPropertyChanged(nameof(CanEditSettings));
            OnPropertyChanged(nameof(IsReadOnlyView));
            OnPropertyChanged(nameof(ShowSaveBar));
            OnPropertyChanged(nameof(CanViewAuditLog));
            OnPropertyChanged(nameof(CanViewSystemHealth));
            OnPropertyChanged(nameof(IsAdminOrComptable));
            // Audit categories are set up first. Then settings and users are reloaded, and the
            // previous tab is restored last, once the data is in place.
            Audit.InitializeCategories();
            ReloadAll();
            LoadUsers();
            RestoreLastTab();
        }

        /// <summary>Portée de chargement : augmente la profondeur de chargement pendant sa durée de vie.</summary>
        private sealed class LoadScope : IDisposable
        {
            /// <summary>
            /// The view model whose loading depth this scope changes.
            /// </summary>
            private readonly SettingsViewModel _owner;
            /// <summary>
            /// Meant for a using block. The constructor increments and Dispose decrements, even
            /// when an exception leaves the block. Nested scopes stack, so the depth goes
            /// 0→1→2→1→0.
            /// </summary>
            public LoadScope(SettingsViewModel owner) { _owner = owner; owner._loadDepth++; }
            /// <summary>
            /// Decrements the same counter the constructor raised, ending this scope's share of the
            /// loading phase.
            /// </summary>
            public void Dispose() => _owner._loadDepth--;
        }
    }
}
