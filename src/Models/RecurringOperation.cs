/*
 * Template for a periodic miscellaneous operation: amount and VAT settings, payment and treasury
 * accounts, third party, and the schedule fields Frequence, JourDuMois, DateDebut, DateFin and
 * ProchaineEcheance. The class only stores these values and formats them for display. It does not
 * generate operations or move the due date itself; DerniereGeneration holds the time of the last
 * run.
 */
using System;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Modèle d'opération diverse périodique : à chaque échéance (ProchaineEcheance), une opération
/// reprenant ces valeurs est générée, puis l'échéance avance selon Frequence
/// (<see cref="RecurrenceFrequency"/>) au jour JourDuMois.
/// </summary>
public class RecurringOperation
{
    public int Id { get; set; }
    /// <summary>
    /// Defaults to the expense type. The value is a plain string constant, and TypeDisplay gets its
    /// label from MiscOperationType.Display.
    /// </summary>
    public string Type { get; set; } = MiscOperationType.Depense;
    public string Libelle { get; set; } = string.Empty;
    public string? Description { get; set; }

    public int? NatureId { get; set; }
    public OperationNature? Nature { get; set; }
    public int? AccountId { get; set; }

    public decimal MontantTTC { get; set; }
    public decimal TauxTVA { get; set; }
    public bool Exonere { get; set; }
    public bool TvaApplicable { get; set; }

    public string? ModePaiement { get; set; }
    public int? TreasuryAccountId { get; set; }
    public Account? TreasuryAccount { get; set; }
    public int? DestinationAccountId { get; set; }

    public string? TiersType { get; set; }
    public int? TiersId { get; set; }
    public string? TiersNom { get; set; }

    public string Frequence { get; set; } = RecurrenceFrequency.Mensuelle;
    /// <summary>
    /// Defaults to the first of the month. No range check is made here, so a value such as 31 is
    /// stored as given.
    /// </summary>
    public int JourDuMois { get; set; } = 1;
    public DateTime DateDebut { get; set; } = DateTime.Today;
    public DateTime? DateFin { get; set; }
    public DateTime ProchaineEcheance { get; set; } = DateTime.Today;
    public bool Actif { get; set; } = true;
    public DateTime? DerniereGeneration { get; set; }

    public int? CreeParUserId { get; set; }
    public DateTime DateCreation { get; set; } = DateTime.Now;

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string DateFinDisplay => DateFin.HasValue ? Common.AppConfig.FormatDate(DateFin.Value) : "sans fin";

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string TypeDisplay => MiscOperationType.Display(Type);

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string FormattedMontant => Common.AppConfig.FormatAmount(MontantTTC);

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string ProchaineEcheanceDisplay => Common.AppConfig.FormatDate(ProchaineEcheance);

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string EtatDisplay => Actif ? "Active" : "Arrêtée";
}
