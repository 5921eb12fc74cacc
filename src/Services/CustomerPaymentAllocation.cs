/*
 * Declares a positional record that groups a document's number, date, totals and an amount, with
 * no behaviour of its own.
 */
using System.Diagnostics.CodeAnalysis;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Equality compares all seven values; OpeningItemId may be null but SaleId cannot.
/// </summary>
public sealed record CustomerPaymentAllocation(
    int SaleId,
    int? OpeningItemId,
    string Numero,
    DateTime DateVente,
    decimal TotalTTC,
    decimal ResteAPayer,
    decimal Montant);
