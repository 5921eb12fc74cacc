/*
 * Models for a list-and-detail view of miscellaneous operations. MiscOperationRow holds one
 * operation's data in init-only properties and derives everything the view shows from it: labels,
 * signs, colours and which actions are allowed. Its only settable state is the observable
 * selection flag. MiscOperationFilter carries the list criteria, and MiscOperationListResult
 * carries the rows plus totals. MiscOperationDetail pairs a row with its fields, attachments,
 * entry lines and history.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.MiscOperations;

public partial class MiscOperationRow : ObservableObject
{
    public int Id { get; init; }
    public bool IsLegacy { get; init; }
    public DateTime Date { get; init; }
    public string Numero { get; init; } = string.Empty;
    /// <summary>
    /// Type and Statut are matched as exact, case-sensitive strings throughout the class. Any value
    /// other than the named ones falls to the default switch arms.
    /// </summary>
    public string Type { get; init; } = "Depense";
    public string Statut { get; init; } = "Validee";
    public string Libelle { get; init; } = string.Empty;
    public string? NatureLibelle { get; init; }
    public int? NatureId { get; init; }
    public string? TiersNom { get; init; }
    public string? ModePaiement { get; init; }
    public int? TreasuryAccountId { get; init; }
    public string? TreasuryLibelle { get; init; }
    public string? DestinationLibelle { get; init; }
    public string? References { get; init; }
    public decimal Montant { get; init; }
    public bool HasAttachment { get; init; }
    public int? RecurrenceId { get; init; }
    public bool IsRecurringDraft { get; init; }

    /// <summary>
    /// The prefix keeps keys distinct when a legacy row and a non-legacy row share an Id. For
    /// example, Id 42 gives "DEP:42" for a legacy row and "OP:42" otherwise. Invariant culture
    /// keeps the digits free of culture formatting.
    /// </summary>
    public string Key => (IsLegacy ? "DEP:" : "OP:") + Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string DateDisplay => AppConfig.FormatDate(Date);
    public string TypeDisplay => MiscOperationType.Display(Type);
    public string StatutDisplay => MiscOperationStatus.Display(Statut);
    public bool IsDraft => Statut == "Brouillon";
    public bool IsValidated => Statut == "Validee";
    public bool IsCancelled => Statut == "Annulee";
    /// <summary>
    /// Editing needs both a draft status and a non-legacy row. A cancelled operation can still
    /// print a voucher if it is a Depense or Recette, because only drafts are excluded.
    /// </summary>
    public bool CanEdit => IsDraft && !IsLegacy;                  // legacy = lecture seule
    public bool CanCancel => IsValidated;
    public bool CanPrintVoucher => !IsDraft && (Type == "Depense" || Type == "Recette");
    public bool CanDuplicate => !IsLegacy;

    /// <summary>
    /// When the nature label is null or whitespace, the type's display text is shown in its place.
    /// </summary>
    public string NatureDisplay => string.IsNullOrWhiteSpace(NatureLibelle) ? TypeDisplay : NatureLibelle!;
    public string SubLine => IsLegacy ? NatureDisplay + " · ancienne saisie" : NatureDisplay;
    public string TiersDisplay => string.IsNullOrWhiteSpace(TiersNom) ? "—" : TiersNom!;

    /// <summary>
    /// Transfers show source → destination, and Ecriture shows a fixed journal label. Other types
    /// show the mode and account. For example, ModePaiement "Chèque" with no TreasuryLibelle gives
    /// "Chèque · —".
    /// </summary>
    public string MoyenDisplay => Type switch
    {
        "Virement" => (TreasuryLibelle ?? "—") + " → " + (DestinationLibelle ?? "—"),
        "Ecriture" => "Journal OD",
        _ => string.IsNullOrWhiteSpace(ModePaiement) ? (TreasuryLibelle ?? "—") : ModePaiement + " · " + (TreasuryLibelle ?? "—")
    };

    /// <summary>Montant signé (+ entrée · − sortie) pour la net.</summary>
    public decimal SignedAmount => Type switch
    {
        "Depense" => -Montant,
        "Recette" => Montant,
        _ => Montant
    };

    /// <summary>
    /// The sign is added as text and Montant itself is formatted unsigned. Types other than Depense
    /// and Recette get no sign.
    /// </summary>
    public string MontantDisplay => Type switch
    {
        "Depense" => "− " + AppConfig.FormatAmount(Montant),
        "Recette" => "+ " + AppConfig.FormatAmount(Montant),
        _ => AppConfig.FormatAmount(Montant)
    };

    /// <summary>
    /// Cancellation takes priority over type, so every cancelled row gets the same colour whatever
    /// its type.
    /// </summary>
    public string MontantColor => IsCancelled ? "#94A3B8" : Type switch
    {
        "Depense" => "#DC2626",
        "Recette" => "#16A34A",
        _ => "#64748B"
    };

    public bool MontantStrike => IsCancelled;

    /// <summary>
    /// Any status other than Brouillon or Validee, including Annulee, gets the fallback background
    /// and foreground pair.
    /// </summary>
    public string StatutBg => Statut switch
    {
        "Brouillon" => "#FEF3C7",
        "Validee" => "#DCFCE7",
        _ => "#F1F5F9"
    };
    public string StatutFg => Statut switch
    {
        "Brouillon" => "#B45309",
        "Validee" => "#15803D",
        _ => "#64748B"
    };
    public string TypeBg => Type switch
    {
        "Depense" => "#FEE2E2",
        "Recette" => "#DCFCE7",
        "Virement" => "#E0EDFE",
        _ => "#F3E8FF"
    };
    public string TypeFg => Type switch
    {
        "Depense" => "#B91C1C",
        "Recette" => "#15803D",
        "Virement" => "#1D4ED8",
        _ => "#7E22CE"
    };
    /// <summary>
    /// Ecriture and any unrecognised type both get "É".
    /// </summary>
    public string TypeInitial => Type switch
    {
        "Depense" => "D",
        "Recette" => "R",
        "Virement" => "V",
        _ => "É"
    };

    /// <summary>
    /// The generated IsSelected property raises change notification. It is the only member that
    /// changes after construction.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}

public sealed class MiscOperationFilter
{
    public const string TabAll = "Toutes";
    public const string TabDrafts = "Brouillons";
    /// <summary>
    /// Tab starts at TabAll. The nullable criteria are left null when unset.
    /// </summary>
    public string Tab { get; set; } = TabAll;
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    public string? Statut { get; set; }
    public int? TreasuryAccountId { get; set; }
    public int? NatureId { get; set; }
    public bool? WithAttachment { get; set; }
    public string? Search { get; set; }
}

public sealed class MiscOperationListResult
{
    public List<MiscOperationRow> Rows { get; set; } = new();
    public decimal Sorties { get; set; }
    public decimal Entrees { get; set; }
    public int SortiesCount { get; set; }
    public int EntreesCount { get; set; }
    public int Brouillons { get; set; }
    public int SansPiece { get; set; }
    /// <summary>
    /// Net subtracts outgoing from incoming totals, for example Entrees 300 and Sorties 120 give
    /// 180. ATraiter adds Brouillons and SansPiece, so 2 and 3 give 5.
    /// </summary>
    public decimal Net => Entrees - Sorties;
    public int ATraiter => Brouillons + SansPiece;
    public Dictionary<string, int> TabCounts { get; set; } = new();
}

public sealed class MiscDetailField
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

public sealed class MiscDetailAttachment
{
    public int Id { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string Info { get; init; } = string.Empty;
    public string? LegacyPath { get; init; }
}

public sealed class MiscDetailEntryLine
{
    public string Entry { get; init; } = string.Empty;
    public string Journal { get; init; } = string.Empty;
    public string Compte { get; init; } = string.Empty;
    public string Libelle { get; init; } = string.Empty;
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
    /// <summary>
    /// A zero or negative amount shows "—" instead of a formatted figure.
    /// </summary>
    public string FormattedDebit => Debit > 0 ? AppConfig.FormatAmount(Debit) : "—";
    public string FormattedCredit => Credit > 0 ? AppConfig.FormatAmount(Credit) : "—";
}

public sealed class MiscDetailAudit
{
    public string Date { get; init; } = string.Empty;
    public string User { get; init; } = string.Empty;
    public string Resume { get; init; } = string.Empty;
}

public sealed class MiscOperationDetail
{
    /// <summary>
    /// Row must be supplied at initialisation. The collections are get-only, so callers fill them
    /// rather than replacing them.
    /// </summary>
    public MiscOperationRow Row { get; init; } = null!;
    public List<MiscDetailField> Fields { get; } = new();
    public string? Description { get; set; }
    public List<MiscDetailAttachment> Attachments { get; } = new();
    public string? ReversalText { get; set; }
    public string? CancellationText { get; set; }
    public List<MiscDetailEntryLine> EntryLines { get; } = new();
    public List<MiscDetailAudit> History { get; } = new();
}
