using System;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Fiscal;

/// <summary>
/// Les modèles de facture normalisée : B2C = particulier, B2B = entreprise avec NCC,
/// B2G = administration, B2F = international. Tout autre code : choix automatique
/// (B2B si NCC, sinon B2C).
/// </summary>
public static class FiscalTemplates
{
    public const string B2C = "B2C";
    public const string B2B = "B2B";
    public const string B2G = "B2G";
    public const string B2F = "B2F";

    /// <summary>
    /// Any unknown code, including an empty string, is labelled as the automatic choice.
    /// </summary>
    public static string Label(string code) => code switch
    {
        B2B => "Entreprise avec NCC (B2B)",
        B2G => "Administration publique (B2G)",
        B2F => "Client à l'international (B2F)",
        B2C => "Particulier (B2C)",
        _ => "Automatique (B2B si NCC, sinon B2C)",
    };

    /// <summary>
    /// Lists only the explicit templates; the automatic choice has no code here.
    /// </summary>
    public static readonly string[] All = [B2C, B2B, B2G, B2F];
}

/// <summary>
/// Une ligne de facture. Les prix sont en TTC ; le HT est recalculé d'après le taux de
/// TVA et le total TTC est arrondi à l'unité.
/// </summary>
public sealed record FiscalInvoiceLine(
    string Reference,
    string Description,
    decimal Quantity,
    decimal UnitPriceTtc,
    decimal VatRate,
    decimal DiscountPercent = 0,
    // Lien interne vers la ligne de vente.
    int? SaleLineId = null,
    // Unité de mesure de l'article ; null = unité habituelle.
    string? MeasurementUnit = null)
{
    /// <summary>
    /// Rounded to 2 decimals; example: 1180 TTC at 18 % gives 1180 / 1.18 = 1000.00 HT. A zero or
    /// negative rate leaves the price unchanged.
    /// </summary>
    public decimal UnitPriceHt => VatRate > 0
        ? Math.Round(UnitPriceTtc / (1 + VatRate / 100m), 2) : UnitPriceTtc;

    /// <summary>
    /// Rounded to the whole unit with halves away from zero; example: 3 × 333.5 with 10 % discount
    /// = 900.45, which becomes 900.
    /// </summary>
    public decimal TotalTtc => Math.Round(Quantity * UnitPriceTtc * (1 - DiscountPercent / 100m),
        0, MidpointRounding.AwayFromZero);
}

/// <summary>La facture à normaliser.</summary>
public sealed class FiscalInvoice
{
    public string Numero { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to local time at creation, not at certification.
    /// </summary>
    public DateTime Date { get; init; } = DateTime.Now;
    public string TaxpayerId { get; init; } = string.Empty;   // NCC de l'entreprise
    public string? PointOfSale { get; init; }
    public string? Establishment { get; init; }
    public string? SellerId { get; init; }
    public string SellerName { get; init; } = string.Empty;
    public string Template { get; init; } = FiscalTemplates.B2C;
    public string? ClientTaxId { get; init; }
    public string? ClientName { get; init; }
    public string? ClientPhone { get; init; }
    public string? ClientEmail { get; init; }
    public string? ClientAddress { get; init; }
    public string PaymentMode { get; init; } = "Espèces";
    public decimal GlobalDiscountPercent { get; init; }
    public string? CommercialMessage { get; init; }
    public string? Footer { get; init; }
    /// <summary>TVAD = exonéré de TVA, TVAC = TVA comprise.</summary>
    public string ExemptionCode { get; init; } = "TVAD";
    /// <summary>
    /// Set by the caller; it is not derived from Lines or GlobalDiscountPercent here.
    /// </summary>
    public decimal TotalTtc { get; init; }
    public List<FiscalInvoiceLine> Lines { get; init; } = new();
}

/// <summary>
/// Un article certifié par le système fiscal, rapproché de sa ligne de vente.
/// </summary>
public sealed record FiscalCertifiedItem(int? SaleLineId, string ItemId, decimal Quantity);
