/*
 * Stores one import run: its file, mode, status, row counters, file paths and an optional user
 * link. Unmapped properties turn these stored values into display text without needing columns.
 * The display number pads Id to at least four digits, so Id 7 gives IMP-0007 and 12345 stays
 * IMP-12345. The Statut string alone decides the cancelled state, and the status label and badge
 * colors follow from it.
 */
using Mon_Gestionnaire_Pro.Common;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

public class ImportBatch
{
    public int Id { get; set; }

    public DateTime DateImport { get; set; } = DateTime.Now;

    public int? UserId { get; set; }
    public User? User { get; set; }

    public string Type { get; set; } = "Produits";
    public string NomFichier { get; set; } = string.Empty;
    public string CheminCopie { get; set; } = string.Empty;
    public string Mode { get; set; } = "Creation";
    public string Statut { get; set; } = "Valide";

    public int NbLues { get; set; }
    public int NbCreees { get; set; }
    public int NbMisesAJour { get; set; }
    public int NbIgnorees { get; set; }
    public int NbErreurs { get; set; }
    public int NbAvertissements { get; set; }

    public string CheminRapport { get; set; } = string.Empty;
    public string CheminSauvegarde { get; set; } = string.Empty;
    public string Empreinte { get; set; } = string.Empty;

    public int DernierMouvementId { get; set; }
    public DateTime? DateAnnulation { get; set; }

    // ── Display helpers ──
    [NotMapped] public string Numero => $"IMP-{Id:D4}";
    [NotMapped] public string TypeLabel => ImportType.Label(Type);
    [NotMapped] public string ModeLabel => ImportMode.Label(Mode);
    [NotMapped] public string FormattedDate => AppConfig.FormatDateTime(DateImport);
    /// <summary>
    /// Falls back to a dash when no user is set or the User navigation was not loaded, so views
    /// need no null check.
    /// </summary>
    [NotMapped] public string UserName => User?.Nom ?? "—";

    /// <summary>
    /// Only the exact value "Annule" counts as cancelled; any other Statut, including an unknown or
    /// misspelled one, reads as valid.
    /// </summary>
    [NotMapped] public bool IsCancelled => Statut == "Annule";
    [NotMapped] public bool IsValid => !IsCancelled;

    [NotMapped] public string StatutLabel => IsCancelled ? "Annulé" : "Validé";
    [NotMapped] public string StatutBadgeBg => IsCancelled ? "#F1F5F9" : "#DCFCE7";
    [NotMapped] public string StatutBadgeFg => IsCancelled ? "#64748B" : "#15803D";

    /// <summary>Compact summary of the import counters.</summary>
    [NotMapped] public string Compteurs =>
        $"{NbLues:N0} lue(s) · {NbCreees:N0} créée(s) · {NbMisesAJour:N0} mise(s) à jour · {NbIgnorees:N0} ignorée(s) · {NbErreurs:N0} erreur(s)";

    /// <summary>
    /// Both checks hit the file system on every read, so a path still stored in the record yields
    /// false once the file is deleted or moved.
    /// </summary>
    [NotMapped] public bool HasReport => !string.IsNullOrWhiteSpace(CheminRapport) && System.IO.File.Exists(CheminRapport);
    [NotMapped] public bool HasSourceCopy => !string.IsNullOrWhiteSpace(CheminCopie) && System.IO.File.Exists(CheminCopie);
}
