using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Option partagée des filtres de période.</summary>
public static class PeriodFilter
{
    /// <summary>
    /// Each label's position is the index that Range maps to its bounds; reordering one without the
    /// other mislabels periods.
    /// </summary>
    public static readonly string[] Labels = { "Ce mois-ci", "Mois précédent", "30 derniers jours", "Cette année", "Historique complet" };

    /// <summary>Borne basse (inclusive) et haute (exclusive) de la période ; null = sans borne.</summary>
    public static (DateTime? From, DateTime? To) Range(int index)
    {
        var today = DateTime.Today;
        var startOfMonth = new DateTime(today.Year, today.Month, 1);

        // Upper bounds are exclusive, so the day after today covers all of today; any unknown
        // index, including 4, yields no bounds.
        return index switch
        {
            0 => (startOfMonth, startOfMonth.AddMonths(1)),
            1 => (startOfMonth.AddMonths(-1), startOfMonth),
            2 => (today.AddDays(-30), today.AddDays(1)),
            3 => (new DateTime(today.Year, 1, 1), new DateTime(today.Year + 1, 1, 1)),
            _ => (null, null)
        };
    }
}

/// <summary>Élément de filtre (libellé + identifiant optionnel).</summary>
public class FilterOption
{
    public string Label { get; set; } = string.Empty;

    public int? Id { get; set; }

    public override string ToString() => Label;
}
