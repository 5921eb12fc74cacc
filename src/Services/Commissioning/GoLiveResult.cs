using System;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Commissioning;

/// <summary>Échec convivial de la bascule (pré-requis manquant, déjà basculée, etc.).</summary>
public sealed class GoLiveException : Exception
{
    /// <summary>
    /// The message is shown to the user as it stands, so it should be readable text.
    /// </summary>
    public GoLiveException(string message) : base(message) { }
}

/// <summary>Un pré-requis de la bascule : validé (✓) ou bloquant (!).</summary>
public sealed class GoLivePrerequisite
{
    public bool Ok { get; init; }
    public string Libelle { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    /// <summary>
    /// Icon and Color are derived from Ok alone, so a prerequisite cannot show a tick with the
    /// blocking colour.
    /// </summary>
    public string Icon => Ok ? "✓" : "!";
    public string Color => Ok ? "#15803D" : "#B45309";
}

/// <summary>État préparé sur la page « Mise en route ».</summary>
public sealed class GoLivePreparation
{
    public DateTime Today { get; init; }
    public DateTime? DateBasculePrevue { get; init; }
    public FiscalYear? FiscalYear { get; init; }
    public bool FiscalYearOk { get; init; }
    public string FiscalYearText { get; init; } = string.Empty;
    public List<GoLivePrerequisite> Prerequisites { get; init; } = new();
}

/// <summary>Résultat d'une bascule réussie.</summary>
public sealed class GoLiveValidationResult
{
    /// <summary>
    /// Defaults to new instances so a result is never null here; Entry and ReportPath stay nullable
    /// because they may be absent.
    /// </summary>
    public GoLive GoLive { get; init; } = new();
    public OpeningSummary Summary { get; init; } = new();
    public JournalEntry? Entry { get; init; }
    public string BackupPath { get; init; } = string.Empty;
    public string? ReportPath { get; init; }
}

/// <summary>Résumé de l'écriture d'ouverture.</summary>
public sealed class OpeningSummary
{
    public DateTime Date { get; set; }

    public decimal TotalActif { get; set; }
    public decimal TotalPassif { get; set; }
    /// <summary>+ = bénéfices accumulés (crédit 121), − = pertes accumulées (débit 129), 0 = rien.</summary>
    public decimal ReportANouveau { get; set; }
    /// <summary>True si le report à nouveau dépasse le seuil (élévation de capital à prévoir).</summary>
    public bool ReportEleve { get; set; }

    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }

    // Contrôles de cohérence (aperçu)
    public decimal Tresorerie { get; set; }
    public decimal TotalCreances { get; set; }
    public decimal TotalDettes { get; set; }
    public decimal Capital { get; set; }
    public decimal EspecesOuverture { get; set; }
    public OpeningStockSummary Stock { get; set; } = new();
    public List<OpeningAmountRow> Actif { get; set; } = new();
    public List<OpeningAmountRow> Passif { get; set; } = new();
    public List<OpeningEntryLine> Lines { get; set; } = new();

    /// <summary>Créances reprises (clients au 411) — le détail suit la créance dans le registre des tiers.</summary>
    public List<OpeningTiersRow> Creances { get; set; } = new();
    /// <summary>Dettes reprises (fournisseurs au 401) — le détail suit la dette dans le registre des tiers.</summary>
    public List<OpeningTiersRow> Dettes { get; set; } = new();

    /// <summary>
    /// Compares exact decimal totals, so a rounding difference of 0.01 makes the entry unbalanced.
    /// </summary>
    public bool IsBalanced => TotalDebit == TotalCredit;
    /// <summary>
    /// Zero counts as the profit case, so a nil carry-forward is still labelled as a credit to
    /// account 121 even though nothing is posted.
    /// </summary>
    public string ReportLabel => ReportANouveau >= 0
        ? "Report à nouveau (bénéfices accumulés) — crédit du compte 121"
        : "Report à nouveau (pertes accumulées) — débit du compte 129";
}

public sealed class OpeningAmountRow
{
    public string Libelle { get; set; } = string.Empty;
    public decimal Montant { get; set; }
    public string FormattedMontant => AppConfig.FormatAmount(Montant);
}

/// <summary>Ligne de tiers (créance ou dette) reprise à la bascule.</summary>
public sealed class OpeningTiersRow
{
    /// <summary>
    /// ItemId identifies the registry item, while TiersId is the customer or supplier it belongs
    /// to.
    /// </summary>
    public int ItemId { get; set; }
    public int TiersId { get; set; }
    public string Nom { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public DateTime DatePiece { get; set; }
    public DateTime? DateEcheance { get; set; }
    public decimal Montant { get; set; }
}

/// <summary>Un compte de trésorerie saisissable sur la page Bascule (saisie manuelle du solde).</summary>
public sealed class TreasuryOpeningRow
{
    public int AccountId { get; init; }
    public string Numero { get; init; } = string.Empty;
    public string Libelle { get; init; } = string.Empty;
    public string Type { get; init; } = "Banque";
    /// <summary>
    /// This is the only settable member, so the balance can be edited on the page while the account
    /// identity stays fixed.
    /// </summary>
    public decimal Solde { get; set; }
}

/// <summary>Une ligne d'une ventilation par catégorie.</summary>
public sealed class OpeningStockCategory
{
    public string Categorie { get; set; } = string.Empty;
    public int Produits { get; set; }
    public decimal Unites { get; set; }
    public decimal Valeur { get; set; }
    public string FormattedValeur => AppConfig.FormatAmount(Valeur);
}

/// <summary>Récapitulatif du stock de marchandises repris au compte 31.</summary>
public sealed class OpeningStockSummary
{
    /// <summary>Produits stockés repris.</summary>
    public int Produits { get; set; }
    /// <summary>Quantité totale en stock.</summary>
    public decimal Unites { get; set; }
    /// <summary>Valeur d'inventaire reprise (au compte 31).</summary>
    public decimal Valeur { get; set; }
    /// <summary>Produits sans coût connu.</summary>
    public int SansCout { get; set; }
    public List<OpeningStockCategory> Categories { get; set; } = new();
    /// <summary>
    /// Holds product names used as examples for the count in SansCout.
    /// </summary>
    public List<string> SansCoutExemples { get; set; } = new();
}

public sealed class OpeningEntryLine
{
    public int AccountId { get; set; }
    public string AccountNumero { get; set; } = string.Empty;
    public string AccountLibelle { get; set; } = string.Empty;
    public string? TiersType { get; set; }
    public int? TiersId { get; set; }
    public string? TiersNom { get; set; }
    public string Libelle { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>
    /// Used for display; the number and label are joined even when either is empty.
    /// </summary>
    public string Compte => AccountNumero + " — " + AccountLibelle;
    /// <summary>
    /// Both null and empty names show a dash, so a line without a tiers never shows a blank cell.
    /// </summary>
    public string TiersDisplay => string.IsNullOrEmpty(TiersNom) ? "—" : TiersNom;
    /// <summary>
    /// Zero or negative amounts show as a dash, so a line carries its amount on only one side in
    /// the display.
    /// </summary>
    public string FormattedDebit => Debit > 0 ? AppConfig.FormatAmount(Debit) : "—";
    public string FormattedCredit => Credit > 0 ? AppConfig.FormatAmount(Credit) : "—";
}

/// <summary>Créance client enregistrée sur le registre des tiers (détail de la ligne 411 reprise à la bascule).</summary>
public sealed class OpeningReceivable
{
    public int ItemId { get; init; }
    public int CustomerId { get; init; }
    /// <summary>Référence métier de la créance.</summary>
    public string Reference { get; init; } = string.Empty;
    /// <summary>Libellé affiché dans le registre des opérations.</summary>
    public string Numero => "Ouverture — " + Reference;
    public DateTime DatePiece { get; init; }
    public decimal Montant { get; init; }
    /// <summary>Montant déjà payé.</summary>
    public decimal Paye { get; init; }
    /// <summary>
    /// Clamped at zero, so an overpayment gives Reste = 0 rather than a negative balance. For
    /// example, Montant 500 and Paye 650 give 0, while Montant 500 and Paye 200 give 300.
    /// </summary>
    public decimal Reste => Math.Max(0, Montant - Paye);
}
