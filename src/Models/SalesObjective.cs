using System;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Objectif de vente mensuel par vendeur.
    /// </summary>
    public class SalesObjective
    {
        public int Id { get; set; }

        /// <summary>Clé stable identifiant le vendeur.</summary>
        public string SellerKey { get; set; } = string.Empty;

        /// <summary>Nom dénormalisé au moment du paramétrage (libellé stable).</summary>
        public string SellerName { get; set; } = string.Empty;

        public int Annee { get; set; }
        public int Mois { get; set; }

        /// <summary>Objectif CA TTC (FCFA).</summary>
        public decimal ObjectifCA { get; set; }

        /// <summary>Taux de commission en % appliqué au réalisé (saisi par objectif).</summary>
        public decimal TauxCommission { get; set; }

        /// <summary>Identifiant stable de l'objectif (voir BuildUid).</summary>
        public string ObjectiveUid { get; set; } = string.Empty;

        public DateTime DerniereModification { get; set; } = DateTime.Now;
        public string? ModifiePar { get; set; }

        /// <summary>
        /// Year is padded to four digits and month to two, e.g. seller "V01", 2024, 3 gives
        /// "V01|2024-03"; a seller key containing "|" would make uids ambiguous.
        /// </summary>
        public static string BuildUid(string sellerKey, int annee, int mois) =>
            $"{sellerKey}|{annee:0000}-{mois:00}";
    }
}
