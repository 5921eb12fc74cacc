using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Comparaison quotidienne des chiffres du logiciel avec ceux relevés
    /// dans l'ancien outil de gestion (phase de go-live).
    /// </summary>
    public class ParallelCheck
    {
        public int Id { get; set; }

        public DateTime Date { get; set; }

        /// <summary>CA, EspecesCaisse, Stock, ChequesEnAttente, ...</summary>
        public string Indicateur { get; set; } = string.Empty;

        public decimal ValeurExterne { get; set; }
        public decimal ValeurLogiciel { get; set; }

        /// <summary>Valeur logiciel - valeur externe (persistée pour exploitation directe des rapports).</summary>
        public decimal Ecart { get; set; }

        public string? Commentaire { get; set; }

        public int? UserId { get; set; }
        public User? User { get; set; }

        public DateTime DateSaisie { get; set; } = DateTime.Now;

        #region Métadonnées UI (non mappées)

        /// <summary>
        /// Exact equality, so any difference, even 0.01, makes the line non-compliant.
        /// </summary>
        [NotMapped] public bool IsConforme => Ecart == 0;
        [NotMapped] public string FormattedDate => AppConfig.FormatDate(Date);
        [NotMapped] public string FormattedExterne => AppConfig.FormatAmount(ValeurExterne);
        [NotMapped] public string FormattedLogiciel => AppConfig.FormatAmount(ValeurLogiciel);
        /// <summary>
        /// Non-zero gaps are shown by amount, with the sign given by the formatter.
        /// </summary>
        [NotMapped] public string FormattedEcart => Ecart == 0 ? "Aucun écart" : AppConfig.FormatAmount(Ecart);
        [NotMapped] public string EcartColor => IsConforme ? "#15803D" : "#DC2626";
        [NotMapped] public string UserName => User?.Nom ?? "—";
        [NotMapped] public string CommentaireDisplay => string.IsNullOrWhiteSpace(Commentaire) ? "—" : Commentaire!;

        #endregion
    }

    /// <summary>
    /// Item de la checklist de validation avant bascule (phase de parallélisme).
    /// </summary>
    public class GoLiveChecklistItem
    {
        public int Id { get; set; }

        /// <summary>
        /// Matches a Code in Defaults; the six steps are identified by code, not by Id.
        /// </summary>
        public string Code { get; set; } = string.Empty;

        /// <summary>Libellé de l'action : ce qu'il reste à faire.</summary>
        public string Libelle { get; set; } = string.Empty;

        /// <summary>
        /// Les 6 actions de la feuille de route, dans l'ordre, avec leur libellé
        /// par défaut.
        /// </summary>
        public static readonly (string Code, string Libelle)[] Defaults =
        {
            ("SAISIE_PARALLELE", "Saisir chaque jour les opérations dans le logiciel et dans l'ancien outil pendant 1 à 2 semaines"),
            ("ESPECES", "Comparer chaque soir les espèces en caisse (clôture de caisse)"),
            ("STOCK", "Comparer le stock sur un échantillon de produits"),
            ("COHERENCE", "Lancer « Vérifier la cohérence »"),
            ("BILAN", "Vérifier le bilan d'ouverture avec l'expert-comptable"),
            ("ABANDON", "Valider l'abandon de l'ancien outil")
        };

        public bool Fait { get; set; }
        public DateTime? DateFait { get; set; }

        public int? UserId { get; set; }
        public User? User { get; set; }

        #region Métadonnées UI (non mappées)

        /// <summary>
        /// "À faire" unless both Fait is true and DateFait is set; the user's name appears only if
        /// User was loaded.
        /// </summary>
        [NotMapped]
        public string Suivi => !Fait || DateFait == null
            ? "À faire"
            : "Fait le " + AppConfig.FormatDateTime(DateFait.Value) + (User != null ? " par " + User.Nom : string.Empty);

        #endregion
    }
}
