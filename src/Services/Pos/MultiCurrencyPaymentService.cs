/*
 * Declares two immutable records: one for a foreign currency with its FCFA rate, and one for the
 * result of a payment taken in such a currency.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Pos;

public sealed record ForeignCurrencyRate(
    string Code,
    string Name,
    string Symbol,
    decimal RateToFcfa);

/// <summary>
/// Positional record, so all eight members are init-only properties and two results are equal only
/// when every value matches.
/// </summary>
public sealed record MultiCurrencyPaymentResult(
    string CurrencyCode,
    decimal ForeignAmountReceived,
    decimal RateToFcfa,
    decimal EquivalentFcfa,
    decimal ChangeDueFcfa,
    decimal RemainingFcfa,
    bool IsSufficient,
    string PaymentNote);
