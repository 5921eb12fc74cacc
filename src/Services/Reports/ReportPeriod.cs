/*
 * Turns a period choice into inclusive start and end bounds, a previous window for comparison and
 * a display label, returned as ReportParameters for the report queries. It can also look up the
 * fiscal year that covers today. Passing now fixes the reference day, so the results can be
 * reproduced.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>Période de rapport résolue (bornes + libellé affiché dans l'aperçu et l'export).</summary>
public static class ReportPeriod
{
    /// <summary>
    /// Each constant is the position of its label in Options, so the two lists must stay in the
    /// same order.
    /// </summary>
    public const int Aujourdhui = 0;
    public const int Hier = 1;
    public const int CetteSemaine = 2;
    public const int CeMois = 3;
    public const int MoisDernier = 4;
    public const int CeTrimestre = 5;
    public const int CetteAnnee = 6;
    public const int Exercice = 7;
    public const int Personnalisee = 8;

    public static readonly string[] Options =
    {
        "Aujourd'hui", "Hier", "Cette semaine", "Ce mois-ci", "Mois dernier", "Ce trimestre", "Cette année", "Exercice en cours", "Personnalisée"
    };

    /// <summary>
    /// Returns the last tick of the day, so a &lt;= comparison on End includes times up to
    /// 23:59:59.9999999.
    /// </summary>
    private static DateTime EndOfDay(DateTime day) => day.Date.AddDays(1).AddTicks(-1);

    /// <summary>
    /// Formats month and year in ReportValue.Culture and capitalizes only the first character, for
    /// cultures that write month names in lower case.
    /// </summary>
    private static string MonthLabel(DateTime month)
        => char.ToUpper(month.ToString("MMMM yyyy", ReportValue.Culture)[0], ReportValue.Culture) + month.ToString("MMMM yyyy", ReportValue.Culture)[1..];

    /// <summary>Résout une période prédéfinie en bornes (fin de journée incluse) et calcule la
    /// <see cref="ReportParameters.PrevStart"/>/<see cref="ReportParameters.PrevEnd"/> comparative.</summary>
    public static ReportParameters Resolve(int index, DateTime? customStart = null, DateTime? customEnd = null, FiscalYear? fiscalYear = null, DateTime? now = null)
    {
        DateTime today = (now ?? DateTime.Now).Date;
        DateTime start, end, prevStart, prevEnd;
        string label;
        // CeMois has no case of its own: it falls to default along with any unknown index, and
        // default rewrites index to CeMois. Every previous window ends the day before start,
        // except in the week case.
        switch (index)
        {
            case Aujourdhui:
                start = today; end = EndOfDay(today);
                prevStart = today.AddDays(-1); prevEnd = EndOfDay(prevStart);
                label = AppConfig.FormatDate(today);
                break;
            case Hier:
                start = today.AddDays(-1); end = EndOfDay(start);
                prevStart = today.AddDays(-2); prevEnd = EndOfDay(prevStart);
                label = AppConfig.FormatDate(start);
                break;
            case CetteSemaine:
                // Shifts DayOfWeek so that Monday is 0. Wednesday gives (3+6)%7 = 2 and Sunday
                // gives 6, so weeks start on Monday. The previous window covers the same weekdays
                // one week earlier.
                int offset = ((int)today.DayOfWeek + 6) % 7;
                start = today.AddDays(-offset); end = EndOfDay(today);
                prevStart = start.AddDays(-7); prevEnd = EndOfDay(prevStart.AddDays(offset));
                label = "Semaine du " + AppConfig.FormatDate(start);
                break;
            case MoisDernier:
                start = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                end = EndOfDay(start.AddMonths(1).AddDays(-1));
                prevStart = start.AddMonths(-1); prevEnd = EndOfDay(start.AddDays(-1));
                label = MonthLabel(start);
                break;
            case CeTrimestre:
                // Month 5 gives quarter 1: start on 1 April, end on 30 June, previous window
                // January to March, and label T2.
                int quarter = (today.Month - 1) / 3;
                start = new DateTime(today.Year, quarter * 3 + 1, 1);
                end = EndOfDay(start.AddMonths(3).AddDays(-1));
                prevStart = start.AddMonths(-3); prevEnd = EndOfDay(start.AddDays(-1));
                label = $"T{start.Month / 3 + 1} {start.Year}";
                break;
            case CetteAnnee:
                // The year runs through 31 December, even when those days have not come yet.
                start = new DateTime(today.Year, 1, 1);
                end = EndOfDay(new DateTime(today.Year, 12, 31));
                prevStart = start.AddYears(-1); prevEnd = EndOfDay(start.AddDays(-1));
                label = today.Year.ToString();
                break;
            case Exercice:
                // Without a fiscal year, the calendar year is used. The previous window runs from
                // one year before start to the day before start.
                start = fiscalYear?.DateDebut.Date ?? new DateTime(today.Year, 1, 1);
                end = EndOfDay(fiscalYear?.DateFin.Date ?? new DateTime(today.Year, 12, 31));
                prevStart = start.AddYears(-1); prevEnd = EndOfDay(start.AddDays(-1));
                label = fiscalYear?.Libelle ?? $"Exercice {today.Year}";
                break;
            case Personnalisee:
                // Defaults to the 30 days before today through today, and an end earlier than
                // start is moved to the end of the start day. The previous window has the same
                // length: a 10-day range starting on the 11th gives a previous range from the 1st
                // to the 10th.
                start = (customStart ?? today.AddDays(-30)).Date;
                end = EndOfDay(customEnd ?? today);
                if (end < start) end = EndOfDay(start);
                int span = (end.Date - start).Days + 1;
                prevStart = start.AddDays(-span); prevEnd = EndOfDay(start.AddDays(-1));
                label = start == end.Date ? AppConfig.FormatDate(start) : AppConfig.FormatDate(start) + " au " + AppConfig.FormatDate(end);
                break;
            default:
                index = CeMois;
                start = new DateTime(today.Year, today.Month, 1);
                end = EndOfDay(start.AddMonths(1).AddDays(-1));
                prevStart = start.AddMonths(-1); prevEnd = EndOfDay(start.AddDays(-1));
                label = MonthLabel(start);
                break;
        }
        return new ReportParameters { Start = start, End = end, PrevStart = prevStart, PrevEnd = prevEnd, PeriodLabel = label, PeriodIndex = index };
    }

    /// <summary>L'exercice couvrant la date du jour, les exercices ouverts en priorité puis le plus récent.</summary>
    public static async Task<FiscalYear?> CurrentFiscalYearAsync(AppDbContext db, DateTime? now = null)
    {
        DateTime today = (now ?? DateTime.Now).Date;
        // Sorting a boolean descending puts open years first, then the latest start; the result is
        // null when no year spans today.
        return await db.FiscalYears.AsNoTracking()
            .Where(f => f.DateDebut <= today && f.DateFin >= today)
            .OrderByDescending(f => f.Statut == "Ouvert")
            .ThenByDescending(f => f.DateDebut)
            .FirstOrDefaultAsync();
    }
}
