/*
 * Formats values as French-culture display text and grades how old the shown data is. Amount and
 * Cell return an empty string for null, and Freshness.Of compares a data timestamp to a supplied
 * current time.
 */
using System;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>Mise en forme et comparaisons purement logiques, sans toolkit UI, pour tests unitaires.</summary>
public static class ConsultationFormat
{
    /// <summary>
    /// Franc CFA codes get no decimals; euros get two decimals and the € sign; any other code gets
    /// two decimals followed by the code.
    /// </summary>
    public static string Amount(decimal? value, string currency) =>
        value is null ? "" : currency switch
        {
            "FCFA" or "XOF" or "XAF" => value.Value.ToString("N0", ConsultationPages.Fr) + " " + currency,
            "EUR" => value.Value.ToString("N2", ConsultationPages.Fr) + " €",
            _ => value.Value.ToString("N2", ConsultationPages.Fr) + " " + currency
        };

    /// <summary>
    /// Date columns show the date only; other DateTime values go through ConsultationPages.Local
    /// and add hours and minutes.
    /// </summary>
    public static string Cell(object? value, ColumnKind kind, string currency) =>
        value is null ? "" :
        value is decimal d ? kind == ColumnKind.Amount ? Amount(d, currency) : d.ToString("N2", ConsultationPages.Fr) :
        value is int i ? i.ToString("N0", ConsultationPages.Fr) :
        value is DateTime t ? kind == ColumnKind.Date
            ? t.ToString("dd/MM/yyyy", ConsultationPages.Fr)
            : ConsultationPages.Local(t).ToString("dd/MM/yyyy HH:mm", ConsultationPages.Fr) :
        value.ToString() ?? "";
}

public sealed record Freshness(FreshnessLevel Level, string? Message)
{
    public static Freshness Of(DateTime? dataAsOfUtc, DateTime nowUtc)
    {
        if (dataAsOfUtc is null) return new(FreshnessLevel.None, null);
        var age = nowUtc - dataAsOfUtc.Value;
        // Exactly 30 minutes still counts as Fresh; past 24 hours the level is Old, otherwise
        // Stale.
        if (age <= TimeSpan.FromMinutes(30)) return new(FreshnessLevel.Fresh, null);
        var message = $"Les données affichées datent de {Describe(age)}. Le poste principal est peut-être éteint ou hors ligne.";
        return new(age > TimeSpan.FromHours(24) ? FreshnessLevel.Old : FreshnessLevel.Stale, message);
    }

    public static string Describe(TimeSpan age)
    {
        if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes} minutes";
        if (age.TotalHours < 48)
        {
            var h = (int)age.TotalHours;
            // For example, 90 minutes gives "1 h 30", and exactly 2 hours gives "2 heures".
            return age.Minutes == 0 ? $"{h} heure{(h > 1 ? "s" : "")}" : $"{h} h {age.Minutes:D2}";
        }
        return $"{(int)age.TotalDays} jours";
    }
}
