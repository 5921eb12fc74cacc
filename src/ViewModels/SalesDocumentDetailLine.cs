/*
 * Holds a sales document line's values for display, set once at initialization, and derives
 * formatted text from them on each read, with amounts going through AppConfig.FormatAmount.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

public sealed partial class SalesDocumentDetailLine
{
    public decimal Quantite { get; init; }
    public decimal PrixUnitaireHt { get; init; }
    public decimal RemiseDisplayValue { get; init; }
    public decimal TauxTva { get; init; }
    public decimal TotalLigneHt { get; init; }
    public decimal TotalLigneTtc { get; init; }

    public string FormattedPrixUnitaireHt => AppConfig.FormatAmount(PrixUnitaireHt);
    /// <summary>
    /// A zero or negative discount displays a dash instead of an amount.
    /// </summary>
    public string FormattedRemise => RemiseDisplayValue <= 0 ? "—" : AppConfig.FormatAmount(RemiseDisplayValue);
    /// <summary>
    /// The rate shows at most two decimals, so 20 displays as 20 %.
    /// </summary>
    public string FormattedTva => $"{TauxTva:0.##} %";
    public string FormattedTotalHt => AppConfig.FormatAmount(TotalLigneHt);
    public string FormattedTotalTtc => AppConfig.FormatAmount(TotalLigneTtc);
    public string Description { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
}
