/*
 * Keeps a table of foreign-currency-to-FCFA rates and turns a cash amount in a foreign currency
 * into an FCFA payment with change and balance due. LoadRates merges the built-in defaults with
 * rates stored as JSON in AppConfig, and SaveRate writes the merged table back. Compute uses
 * ConvertToLocalFcfa to settle a sale total against the converted amount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
namespace Mon_Gestionnaire_Pro.Services.Pos;

/// <summary>
/// Encaissement en devises étrangères — taux indicatifs + calcul du rendu FCFA.
/// Paramétrage dans Paramètres (JSON) ou clé ForeignCurrencyRates.
/// </summary>
public static class MultiCurrencyCashService
{
    /// <summary>
    /// Built-in rates, each giving how many FCFA one unit of the currency is worth; LoadRates
    /// starts from these before applying any stored override.
    /// </summary>
    public static readonly ForeignCurrencyRate[] DefaultRates =
    {
        new("EUR", "Euro", "€", 655.957m),
        new("USD", "Dollar US", "$", 605m),
        new("GHS", "Cedi ghanéen", "₵", 45m),
        new("NGN", "Naira nigérian", "₦", 0.40m)
    };

    public static Dictionary<string, decimal> LoadRates()
    {
        // Case-insensitive keys, so a lookup with "eur" finds "EUR".
        var dict = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        foreach (var d in DefaultRates)
            dict[d.Code] = d.RateToFcfa;

        var json = AppConfig.ForeignCurrencyRatesJson;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // Invalid JSON throws and ends up in the catch below, which leaves the defaults
                // untouched. Stored entries with a zero or negative rate are skipped, and valid
                // ones replace or add to the defaults under a trimmed upper-case code.
                var parsed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, decimal>>(json);
                if (parsed is not null)
                    foreach (var kv in parsed)
                    {
                        if (kv.Value > 0) dict[kv.Key.Trim().ToUpperInvariant()] = kv.Value;
                    }
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "MultiCurrencyCashService.LoadRates");
            }
        }

        return dict;
    }

    public static void SaveRate(string currencyCode, decimal rateToFcfa)
    {
        if (string.IsNullOrWhiteSpace(currencyCode) || rateToFcfa <= 0)
            return;
        var rates = LoadRates();
        rates[currencyCode.Trim().ToUpperInvariant()] = rateToFcfa;
        // The whole merged table, defaults included, is written back, so after the first save
        // every default is persisted as well.
        AppConfig.ForeignCurrencyRatesJson = System.Text.Json.JsonSerializer.Serialize(rates);
    }

    /// <summary>FCFA équivalent au montant reçu arrondi au FCFA.</summary>
    public static decimal ConvertToLocalFcfa(decimal foreignAmount, decimal rateToFcfa)
    {
        if (foreignAmount <= 0 || rateToFcfa <= 0) return 0;
        // Rounded to whole FCFA with Math.Round's default banker's rounding: 10 EUR at 655.957
        // gives 6559.57, which is stored as 6560.
        return Math.Round(foreignAmount * rateToFcfa);
    }

    /// <summary>Simule un encaissement multi-devises par rapport au total dû en FCFA.</summary>
    public static MultiCurrencyPaymentResult Compute(
        decimal totalDueFcfa,
        string currencyCode,
        decimal foreignAmountReceived,
        decimal rateToFcfa)
    {
        var code = string.IsNullOrWhiteSpace(currencyCode) ? "EUR" : currencyCode.Trim().ToUpperInvariant();
        decimal received = ConvertToLocalFcfa(foreignAmountReceived, rateToFcfa);
        // Change and remaining are each clamped at zero, so at most one of them is non-zero: a
        // total of 10000 paid with 10 EUR at 655.957 gives received 6560, change 0 and remaining
        // 3440.
        decimal change = Math.Max(0, received - totalDueFcfa);
        decimal remaining = Math.Max(0, totalDueFcfa - received);
        var detail = $"Devise {foreignAmountReceived.ToString("0.##", CultureInfo.GetCultureInfo("fr-FR"))} {code} × {rateToFcfa.ToString("0.###", CultureInfo.GetCultureInfo("fr-FR"))} = {AppConfig.FormatAmount(received)} (rendu {AppConfig.FormatAmount(change)})";

        return new MultiCurrencyPaymentResult(
            code,
            foreignAmountReceived,
            rateToFcfa,
            received,
            change,
            remaining,
            received >= totalDueFcfa && foreignAmountReceived > 0,
            detail);
    }
}
