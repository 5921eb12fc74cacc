/*
 * Describes one backup run: its kind, where the file was written, its checksum, size and outcome,
 * plus read-only properties that turn those values into French labels and badge colors. BackupType
 * provides the strings expected in BackupRecord.Type. The Type switches map each of them to a
 * label and colors, and an unknown value passes through unchanged as the label with neutral
 * colors. Success is judged from two separate values, Statut and IntegriteOk, which several
 * properties combine.
 */
using System;

namespace Mon_Gestionnaire_Pro.Models
{
    public static class BackupType
    {
        public const string Auto = "Auto";
        public const string Manuelle = "Manuelle";
        public const string AvantOperation = "AvantOperation";
        public const string AvantRestauration = "AvantRestauration";
        public const string AvantMigration = "AvantMigration";

        public static readonly string[] All = { Auto, Manuelle, AvantOperation, AvantRestauration, AvantMigration };
    }

    public class BackupRecord
    {
        public int Id { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
        public string Type { get; set; } = BackupType.Manuelle;
        public string Operation { get; set; } = string.Empty;
        public string CheminLocal { get; set; } = string.Empty;
        public string? CheminExterne { get; set; }
        public string Sha256 { get; set; } = string.Empty;
        public long Taille { get; set; }
        public bool Chiffree { get; set; }
        public bool IntegriteOk { get; set; } = true;
        public string VersionApp { get; set; } = "1.0.0";
        /// <summary>
        /// Like VersionApp, this is a fixed default until the creator overwrites it.
        /// </summary>
        public int VersionSchema { get; set; } = 21;
        /// <summary>
        /// Only the exact string Ok counts as success in the properties below. Any other value,
        /// including a different case, is shown as a failure.
        /// </summary>
        public string Statut { get; set; } = "Ok";
        public string? Message { get; set; }

        public string FormattedDate => Date.ToString("dd/MM/yyyy HH:mm:ss");

        /// <summary>
        /// Uses binary units: 1023 gives 1023 o, 1536 gives 1.5 Ko and 2621440 gives 2.50 Mo. The
        /// decimal separator comes from the current culture.
        /// </summary>
        public string FormattedTaille => Taille >= 1024 * 1024 ? $"{((double)Taille / (1024 * 1024)):F2} Mo"
                                       : Taille >= 1024 ? $"{((double)Taille / 1024):F1} Ko"
                                       : $"{Taille} o";

        public string IntegriteDisplay => IntegriteOk ? "✓ Valide" : "✗ Erreur";

        public string IntegriteBadgeBg => IntegriteOk ? "#DCFCE7" : "#FEE2E2";

        public string IntegriteBadgeFg => IntegriteOk ? "#15803D" : "#991B1B";

        public string IntegriteBadgeLabel => IntegriteDisplay;

        /// <summary>
        /// An external copy is reported whenever CheminExterne holds non-whitespace text. The path
        /// itself is not checked.
        /// </summary>
        public string CopieExterneDisplay => string.IsNullOrWhiteSpace(CheminExterne) ? "—" : "✓ Copiée";

        public string CopieExterneBadgeBg => string.IsNullOrWhiteSpace(CheminExterne) ? "#F1F5F9" : "#EFF6FF";

        public string CopieExterneBadgeFg => string.IsNullOrWhiteSpace(CheminExterne) ? "#64748B" : "#0066FF";

        public string StatutDisplay => Statut == "Ok" ? "✓ Réussie" : "✗ Échec";

        public string StatutBadgeBg => Statut == "Ok" ? "#DCFCE7" : "#FEE2E2";

        public string StatutBadgeFg => Statut == "Ok" ? "#15803D" : "#991B1B";

        public string StatutBadgeLabel => StatutDisplay;

        public string ChiffreeDisplay => Chiffree ? "Chiffrée" : "Standard";

        public string ChiffreeBadgeLabel => ChiffreeDisplay;

        public string TypeBadgeLabel => Type switch
        {
            "Auto" => "Automatique",
            "Manuelle" => "Manuelle",
            "AvantOperation" => "Avant opération",
            "AvantRestauration" => "Avant restauration",
            "AvantMigration" => "Avant migration",
            _ => Type
        };

        public string TypeBadgeBg => Type switch
        {
            "Auto" => "#F1F5F9",
            "Manuelle" => "#EFF6FF",
            "AvantOperation" => "#FEF3C7",
            "AvantRestauration" => "#FEE2E2",
            "AvantMigration" => "#F3E8FF",
            _ => "#F1F5F9"
        };

        public string TypeBadgeFg => Type switch
        {
            "Auto" => "#475569",
            "Manuelle" => "#0066FF",
            "AvantOperation" => "#B45309",
            "AvantRestauration" => "#B91C1C",
            "AvantMigration" => "#7E22CE",
            _ => "#475569"
        };

        public string ShortDate => Date.ToString("dd/MM/yyyy HH:mm");

        /// <summary>
        /// Drives CheckBadgeBg, so the green background appears only in the Vérifiée case of
        /// CheckLabel.
        /// </summary>
        public bool IsVerified => Statut == "Ok" && IntegriteOk;

        /// <summary>
        /// There are three outcomes: Ok and intact gives Vérifiée, Ok with failed integrity gives
        /// Altérée, and any other status gives Échec whatever the integrity flag says.
        /// </summary>
        public string CheckLabel => Statut == "Ok" ? (IntegriteOk ? "✓ Vérifiée" : "✗ Altérée") : "✗ Échec";

        public string CheckBadgeBg => IsVerified ? "#DCFCE7" : "#FEE2E2";

        public string ChiffreeShort => Chiffree ? "Oui" : "Non";

        public string EmplacementShort => string.IsNullOrWhiteSpace(CheminExterne) ? "Local" : "Local + externe";

        public string FormattedEmplacement => string.IsNullOrWhiteSpace(CheminExterne) ? "Local uniquement" : "Local + Externe";
    }
}
