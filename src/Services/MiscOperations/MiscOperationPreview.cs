/*
 * Describes the entry lines an operation would produce before anything is written. A preview also
 * carries a sentence, an optional error, and totals computed from its lines.
 */
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.MiscOperations;

/// <summary>Ligne d'écriture prévue, avant toute écriture réelle en base.</summary>
public sealed class MiscPreviewLine
{
    public string Journal { get; set; } = string.Empty;

    public string Compte { get; set; } = string.Empty;

    public string Libelle { get; set; } = string.Empty;

    public decimal Debit { get; set; }

    public decimal Credit { get; set; }

    public string FormattedDebit => Debit > 0 ? AppConfig.FormatAmount(Debit) : "—";

    public string FormattedCredit => Credit > 0 ? AppConfig.FormatAmount(Credit) : "—";
}

public sealed class MiscPreview
{
    public List<MiscPreviewLine> Lines { get; } = new();

    public string Sentence { get; set; } = string.Empty;

    public string? Error { get; set; }

    public decimal TotalDebit => Lines.Sum(l => l.Debit);

    public decimal TotalCredit => Lines.Sum(l => l.Credit);

    /// <summary>
    /// A preview is balanced only with at least two lines, equal totals and a positive total. For
    /// example, one line with 100 debit and 100 credit still fails on the line count.
    /// </summary>
    public bool IsBalanced => Lines.Count >= 2 && TotalDebit == TotalCredit && TotalDebit > 0;
}
