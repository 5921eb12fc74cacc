/*
 * Maps one row of the SQLite credit_notes table to settable properties. It adds unmapped read-only
 * properties that format the stored values for display and are recomputed on every read.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Table `credit_notes` — SQLite (ordre de colonnes aligné sur la migration manuelle).
/// </summary>
[Table("credit_notes")]
public class CreditNote
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [Column("numero_avoir")] 
    [Required]
    public string NumeroAvoir { get; set; } = "";

    [Column("facture_origine_id")]
    [Required]
    public int FactureOrigineId { get; set; }

    [Column("client_nom")] 
    [Required]
    public string ClientNom { get; set; } = "";

    /// <summary>
    /// The date is kept as text: the UTC time at which the object is constructed, in round-trip "o"
    /// format. Rows read from the database overwrite it.
    /// </summary>
    [Column("date_creation")]
    [Required]
    public string DateCreation { get; set; } = DateTime.UtcNow.ToString("o");

    [Column("montant_ttc")]
    [Required]
    public double MontantTTC { get; set; }

    [Column("solde_disponible")]
    [Required]
    public double SoldeDisponible { get; set; }

    [Column("motif_libre")]
    public string? MotifLibre { get; set; }

    [Column("saisi_par_id")]
    [Required]
    public int SaisiParId { get; set; }

    [Column("is_synced")]
    [Required]
    public int IsSynced { get; set; }

    /// <summary>
    /// Defaults to company 1 when the caller sets no other value.
    /// </summary>
    [Column("company_id")]
    [Required]
    public int CompanyId { get; set; } = 1;

    /// <summary>
    /// Only hyphens become spaces, for example "AV-0001" shows as "AV 0001".
    /// </summary>
    [NotMapped]
    public string NumeroDisplay => NumeroAvoir.Replace("-", " ");
    /// <summary>
    /// Only the exact value "Passage" is replaced; any other name, including an empty one, is shown
    /// unchanged.
    /// </summary>
    [NotMapped]
    public string ClientAffiche => ClientNom == "Passage" ? "Client de passage" : ClientNom;
    /// <summary>
    /// Zero or negative ids show a dash instead of "#id".
    /// </summary>
    [NotMapped]
    public string FactureOrigineDisplay => FactureOrigineId > 0 ? $"#{FactureOrigineId}" : "—";
    /// <summary>
    /// The balance is rounded to two places and then formatted with the current culture's decimal
    /// separator, so 12.5 shows as "12.50 €" or "12,50 €".
    /// </summary>
    [NotMapped]
    public string FormattedSoldeDisponible => $"{Math.Round(SoldeDisponible, 2):F2} €";

    public CreditNote() { }
}
