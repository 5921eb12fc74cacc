using System;
using System.Globalization;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// Les familles d'états : chaque état appartient à une famille.
/// </summary>
public static class ReportFamily
{
    public const string Ventes = "Ventes";
    public const string Stock = "Stock";
    public const string Achats = "Achats";
    public const string Finance = "Finance";
    public const string Controles = "Contrôles";
    public const string Comptabilite = "Comptabilité";

    /// <summary>Couleurs de la famille : teinte de fond et couleur d'accent.</summary>
    public static (string Tint, string Accent) Colors(string family) => family switch
    {
        Ventes => ("#F3E8FF", "#7C3AED"),              // violet
        Stock => ("#E0EDFE", "#0066FF"),               // bleu
        Achats => ("#CCFBF1", "#0D9488"),              // teal
        Finance => ("#FEF3C7", "#D97706"),             // ambre
        Controles => ("#FEE2E2", "#DC2626"),           // rouge
        _ => ("#DCFCE7", "#15803D")                    // vert
    };

    /// <summary>
    /// Order used wherever families are listed; Comptabilite has no case in Colors and falls
    /// through to the green default.
    /// </summary>
    public static readonly string[] All = { Ventes, Stock, Achats, Finance, Controles, Comptabilite };
}

public enum ReportColumnType
{
    Text,
    Integer,
    Amount,
    Percent,
    Number,
    Date,
    DateTime,
    Period
}

/// <summary>
/// Colonne d'un état : un en-tête, une largeur, un calcul de total pour la ligne « Total »,
/// et un format d'affichage.
/// </summary>
public sealed class ReportColumn
{
    public string Key { get; init; } = string.Empty;
    public string Header { get; init; } = string.Empty;
    public ReportColumnType Type { get; init; }

    /// <summary>Largeur relative de la colonne.</summary>
    public double Weight { get; init; } = 1.0;

    /// <summary>Colonne dont on veut le total automatique.</summary>
    public bool Total { get; init; }

    /// <summary>Formule de total personnalisée (ratios, moyennes, expressions).</summary>
    public string? TotalSql { get; init; }

    /// <summary>Période d'une colonne de regroupement (« jour », « semaine » ou « mois »).</summary>
    public string? Grouping { get; init; }

    /// <summary>
    /// Period, Date and Text values are never numeric, so totals and right alignment apply only to
    /// these four types.
    /// </summary>
    public bool IsNumeric => Type is ReportColumnType.Integer or ReportColumnType.Amount or ReportColumnType.Percent or ReportColumnType.Number;
    /// <summary>
    /// A custom SQL formula counts as a total even when Total is false, which is how Pct columns
    /// get a total row.
    /// </summary>
    public bool HasTotal => Total || TotalSql != null;

    public static ReportColumn Text(string key, string header, double weight = 1.6) =>
        new() { Key = key, Header = header, Weight = weight };

    public static ReportColumn Amount(string key, string header, bool total = true, string? totalSql = null) =>
        new() { Key = key, Header = header, Type = ReportColumnType.Amount, Total = total && totalSql == null, TotalSql = totalSql, Weight = 1.1 };

    public static ReportColumn Int(string key, string header, bool total = true) =>
        new() { Key = key, Header = header, Type = ReportColumnType.Integer, Total = total, Weight = 0.8 };

    /// <summary>Pourcentage : pas de total automatique — passez une formule
    /// personnalisée si le total a un sens.</summary>
    public static ReportColumn Pct(string key, string header, string? totalSql = null) =>
        new() { Key = key, Header = header, Type = ReportColumnType.Percent, TotalSql = totalSql, Weight = 0.8 };

    public static ReportColumn Number(string key, string header) =>
        new() { Key = key, Header = header, Type = ReportColumnType.Number, Weight = 0.8 };

    public static ReportColumn Date(string key, string header) =>
        new() { Key = key, Header = header, Type = ReportColumnType.Date, Weight = 0.9 };

    public static ReportColumn DateTime(string key, string header) =>
        new() { Key = key, Header = header, Type = ReportColumnType.DateTime, Weight = 1.2 };

    /// <summary>La période d'un regroupement (colonne « Période »).</summary>
    public static ReportColumn Period(string key, string header, string grouping) =>
        new() { Key = key, Header = header, Type = ReportColumnType.Period, Grouping = grouping, Weight = 1.3 };

    /// <summary>Valeur affichée : formats métier communs (montants, quantités, pourcentages, dates).</summary>
    public string Format(object? value)
    {
        // Null and DBNull show a dash rather than zero, so an empty cell differs from a real 0
        // amount.
        if (value == null || value is DBNull) return "—";
        return Type switch
        {
            ReportColumnType.Integer => ReportValue.ToDouble(value).ToString("#,0.###", ReportValue.Culture),
            ReportColumnType.Amount => ReportValue.FormatNumber(ReportValue.ToDouble(value)),
            ReportColumnType.Percent => ReportValue.ToDouble(value).ToString("0.0", ReportValue.Culture) + " %",
            ReportColumnType.Number => ReportValue.ToDouble(value).ToString("0.##", ReportValue.Culture),
            ReportColumnType.Date => ReportValue.ToDate(value) is { } d ? AppConfig.FormatDate(d) : "—",
            ReportColumnType.DateTime => ReportValue.ToDate(value) is { } dt ? $"{AppConfig.FormatDate(dt)} {dt:HH:mm}" : "—",
            ReportColumnType.Period => ReportValue.FormatPeriod(value.ToString() ?? string.Empty, Grouping),
            _ => string.IsNullOrWhiteSpace(value.ToString()) ? "—" : value.ToString()!
        };
    }
}

/// <summary>Conversions des valeurs ADO.NET (null, <see cref="DBNull"/>) avec formats communs.</summary>
public static class ReportValue
{
    /// <summary>
    /// Display culture is fixed to French whatever the machine culture is, while parsing below uses
    /// the invariant culture.
    /// </summary>
    public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Missing values count as 0 so that sums and totals never fail on null cells; unparsable
    /// strings also give 0.
    /// </summary>
    public static double ToDouble(object? value) => value is null or DBNull ? 0 :
        value switch
        {
            double d => d,
            long l => l,
            int i => i,
            decimal m => (double)m,
            string s => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0,
            _ => Convert.ToDouble(value, CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Rounds to cents after going through double, so 10.005 can come back as 10 or 10.01 depending
    /// on the double value.
    /// </summary>
    public static decimal ToDecimal(object? value) => Math.Round((decimal)ToDouble(value), 2);

    public static DateTime? ToDate(object? value) => value switch
    {
        null or DBNull => null,
        DateTime d => d,
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var p) => p,
        _ => null
    };

    /// <summary>Nombre formaté : en FCFA les valeurs sont arrondies à l'entier, sinon avec
    /// 2 décimales.</summary>
    public static string FormatNumber(double value)
    {
        // In FCFA there are no decimals: 1234.6 shows "1 235", while other currencies show "1
        // 234,60".
        var v = AppConfig.Currency == "FCFA" ? Math.Round(value) : value;
        return v.ToString(AppConfig.Currency == "FCFA" ? "N0" : "N2", Culture);
    }

    public static string FormatAmount(double value) => AppConfig.FormatAmount((decimal)Math.Round(value, 2));

    /// <summary>Libellé de période d'une clé de regroupement SQL : « 14/06/2027 » pour un jour,
    /// « Avril 2026 » pour un mois, « Sem. du 14/06/2027 » pour une semaine.</summary>
    public static string FormatPeriod(string key, string? grouping)
    {
        if (string.IsNullOrEmpty(key)) return "—";
        // A seven-character key is taken as a month "yyyy-MM"; appending "-01" lets it parse as
        // the first day of that month.
        if (key.Length == 7 && DateTime.TryParseExact(key + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
        {
            var m = month.ToString("MMMM yyyy", Culture);
            // The French month name starts with a lower-case letter, so the first letter is
            // capitalised by hand.
            return char.ToUpper(m[0], Culture) + m[1..]; // « Avril 2026 »
        }
        if (DateTime.TryParseExact(key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return grouping == ReportGrouping.Semaine ? "Sem. du " + AppConfig.FormatDate(day) : AppConfig.FormatDate(day);
        // A key in no known format is shown unchanged instead of being dropped.
        return key;
    }
}

/// <summary>
/// Regroupements temporels des états à périodes. L'expression SQL
/// transforme une colonne de date/date-heure en une CLÉ TRIABLE propre : la date SEULE (jour), le
/// LUNDI de la semaine, ou le mois <c>yyyy-MM</c>. La clé est reconvertie
/// en libellé à l'affichage par <see cref="ReportValue.FormatPeriod"/>.
/// </summary>
public static class ReportGrouping
{
    public const string Jour = "jour";
    public const string Semaine = "semaine";
    public const string Mois = "mois";

    /// <summary>
    /// dateExpr is pasted into the SQL text, so it must be a column expression, never user input.
    /// </summary>
    public static string Key(string grouping, string dateExpr) => grouping switch
    {
        Semaine => "date(" + dateExpr + ", 'weekday 0', '-6 days')",
        Mois => "strftime('%Y-%m', " + dateExpr + ")",
        _ => "date(" + dateExpr + ")"
    };
}
