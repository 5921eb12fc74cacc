using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>Statuts de la bascule opérationnelle (Go-Live).</summary>
    public static class GoLiveStatus
    {
        public const string NonDemarree = "NonDemarree";
        public const string EnPreparation = "EnPreparation";
        public const string Validee = "Validee";

        /// <summary>
        /// Any unknown or null status, including NonDemarree, falls into the default branch.
        /// </summary>
        public static string Label(string statut) => statut switch
        {
            EnPreparation => "En préparation",
            Validee => "Validée",
            _ => "Non démarrée"
        };

        public static string BadgeBg(string statut) => statut switch
        {
            EnPreparation => "#FEF3C7",
            Validee => "#DCFCE7",
            _ => "#F1F5F9"
        };

        public static string BadgeFg(string statut) => statut switch
        {
            EnPreparation => "#B45309",
            Validee => "#15803D",
            _ => "#64748B"
        };
    }

    /// <summary>
    /// État singleton de la bascule opérationnelle vers le logiciel (Table Go-Live).
    /// </summary>
    public class GoLive
    {
        /// <summary>
        /// Id defaults to 1 so the single row is always the same key; creating a second instance
        /// with this default would clash with it.
        /// </summary>
        public int Id { get; set; } = 1; // Singleton (une seule ligne)

        public string Statut { get; set; } = GoLiveStatus.NonDemarree;
        /// <summary>
        /// Starts at step 1, not 0.
        /// </summary>
        public int EtapeCourante { get; set; } = 1;
        public DateTime? DateBasculePrevue { get; set; }

        public DateTime? DateBascule { get; set; }
        public int? ValideeParId { get; set; }
        public User? ValideePar { get; set; }
        public DateTime? DateValidation { get; set; }

        /// <summary>
        /// Set once the opening entry exists; null until then.
        /// </summary>
        public int? OpeningEntryId { get; set; }

        /// <summary>Chemin du PDF de bilan d'ouverture généré à la validation.</summary>
        public string? CheminBilanOuverture { get; set; }

        /// <summary>Résumé JSON de la reprise (comptes, solde, nombres d'entités).</summary>
        public string? ResumeJson { get; set; }

        /// <summary>Valeurs explicitement confirmées à 0 FCFA pour les stocks sans coût.</summary>
        public bool StockSansCoutConfirme { get; set; }

        /// <summary>
        /// Exact, case-sensitive comparison with the stored constant.
        /// </summary>
        [NotMapped]
        public bool IsValidated => Statut == GoLiveStatus.Validee;

        [NotMapped]
        public string StatutLabel => GoLiveStatus.Label(Statut);

        [NotMapped]
        public string StatutBadgeBg => GoLiveStatus.BadgeBg(Statut);

        [NotMapped]
        public string StatutBadgeFg => GoLiveStatus.BadgeFg(Statut);
    }
}
