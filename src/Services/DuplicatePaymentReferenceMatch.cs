/*
 * Holds one sale payment's date, mode, amount, reference and cashier, compared by value across all
 * seven fields.
 */
using System;

namespace Mon_Gestionnaire_Pro.Services;

public sealed record DuplicatePaymentReferenceMatch(
    int SaleId,
    string SaleNumero,
    DateTime SaleDate,
    string Mode,
    decimal Amount,
    string Reference,
    string CashierName);
