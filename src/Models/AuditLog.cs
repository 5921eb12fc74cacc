/*
 * Defines the category names used to tag audit entries and the audit entry model, which records
 * who acted, when, on which machine and what was done, along with display helpers. AuditCategory
 * supplies the strings stored in AuditLog.Categorie, and the badge color switches in AuditLog key
 * on those same constants. The category, action and summary labels go through the localization
 * singleton on every read, so no translated text is stored.
 */
using System;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Models
{
    public static class AuditCategory
    {
        public const string Connexion = "Connexion";
        public const string Ventes = "Ventes";
        public const string Caisse = "Caisse";
        public const string Stock = "Stock";
        public const string Achats = "Achats";
        public const string Comptabilite = "Comptabilite";
        public const string Parametres = "Parametres";
        public const string Donnees = "Donnees";
        public const string Securite = "Securite";

        /// <summary>
        /// All holds the nine constants in declaration order, and AccountantAllowed is a four-item
        /// subset of them.
        /// </summary>
        public static readonly string[] All = { Connexion, Ventes, Caisse, Stock, Achats, Comptabilite, Parametres, Donnees, Securite };

        public static readonly string[] AccountantAllowed = { Comptabilite, Achats, Ventes, Caisse };
    }

    public class AuditLog
    {
        public int Id { get; set; }
        /// <summary>
        /// Both timestamps default to the clock at construction and are read separately, so they
        /// describe the same moment in UTC and in local time.
        /// </summary>
        public DateTime DateUtc { get; set; } = DateTime.UtcNow;
        public DateTime DateLocale { get; set; } = DateTime.Now;
        public int? UserId { get; set; }
        public string UserNom { get; set; } = "Système";
        public string Categorie { get; set; } = AuditCategory.Donnees;
        public string Action { get; set; } = string.Empty;
        public string Resume { get; set; } = string.Empty;
        public string? EntityType { get; set; }
        public string? EntityId { get; set; }
        public string? DetailsJson { get; set; }
        public string Machine { get; set; } = Environment.MachineName;
        public string VersionApp { get; set; } = "1.0.0";
        /// <summary>
        /// PrevHash and Hash start empty and are only displayed here, and TruncatedHash shows a
        /// dash while Hash is empty.
        /// </summary>
        public string PrevHash { get; set; } = string.Empty;
        public string Hash { get; set; } = string.Empty;

        public string FormattedDate => DateLocale.ToString("dd/MM/yyyy HH:mm:ss");

        public string FormattedDateLocale => FormattedDate;

        public string CategorieBadgeLabel => LocalizationService.Instance.TranslateDbValue(Categorie, null);

        public string ActionBadgeLabel => LocalizationService.Instance.TranslateText(Action);

        public string ResumeDisplay => LocalizationService.Instance.TranslateText(Resume);

        /// <summary>
        /// With type Vente and id 42 this gives Vente #42, and a type with no id gives the type
        /// alone. With no type it shows a dash, even when an id is set.
        /// </summary>
        public string EntitySummary => !string.IsNullOrEmpty(EntityType)
            ? (!string.IsNullOrEmpty(EntityId) ? $"{EntityType} #{EntityId}" : EntityType!)
            : "—";

        /// <summary>
        /// A hash longer than ten characters keeps its first eight plus an ellipsis, and one of
        /// nine or ten characters is shown whole.
        /// </summary>
        public string TruncatedHash => !string.IsNullOrEmpty(Hash)
            ? (Hash.Length > 10 ? Hash.Substring(0, 8) + "…" : Hash)
            : "—";

        /// <summary>
        /// Matching is exact and case-sensitive on the constants. An unknown category falls back to
        /// the same colors as Parametres, here and in the foreground switch below.
        /// </summary>
        public string CategorieBadgeBg => Categorie switch
        {
            AuditCategory.Connexion => "#EFF6FF",
            AuditCategory.Ventes => "#DCFCE7",
            AuditCategory.Caisse => "#FEF3C7",
            AuditCategory.Stock => "#F3E8FF",
            AuditCategory.Achats => "#E0E7FF",
            AuditCategory.Comptabilite => "#CCFBF1",
            AuditCategory.Parametres => "#F1F5F9",
            AuditCategory.Donnees => "#FCE7F3",
            AuditCategory.Securite => "#FEE2E2",
            _ => "#F1F5F9"
        };

        public string CategorieBadgeFg => Categorie switch
        {
            AuditCategory.Connexion => "#1D4ED8",
            AuditCategory.Ventes => "#15803D",
            AuditCategory.Caisse => "#B45309",
            AuditCategory.Stock => "#7E22CE",
            AuditCategory.Achats => "#4338CA",
            AuditCategory.Comptabilite => "#0F766E",
            AuditCategory.Parametres => "#334155",
            AuditCategory.Donnees => "#BE185D",
            AuditCategory.Securite => "#B91C1C",
            _ => "#334155"
        };
    }
}
