namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// One counted bill or coin line exported in the cash-session PDF report.
/// </summary>
public sealed class CashSessionCountingRow
{
    public int Denomination { get; init; }
    public int Quantity { get; init; }

    /// <summary>
    /// The cast makes the product decimal, so a large count times a denomination cannot overflow
    /// int; for example, 50 × 12 gives 600.
    /// </summary>
    public decimal Subtotal => (decimal)Denomination * Quantity;
    public string FormattedDenomination => Common.AppConfig.FormatAmount(Denomination);
    public string FormattedSubtotal => Common.AppConfig.FormatAmount(Subtotal);
}

/// <summary>
/// VAT totals for invoices attached to the closed cash session.
/// </summary>
public sealed class CashSessionVatRow
{
    public decimal Taux { get; init; }
    public decimal BaseHT { get; init; }
    public decimal MontantTVA { get; init; }
    public decimal TotalTTC => BaseHT + MontantTVA;

    /// <summary>
    /// A zero or negative rate is shown as exempt; G29 drops trailing zeros, so 20.00 displays as
    /// "TVA 20 %".
    /// </summary>
    public string RateDisplay =>
        Taux > 0m
            ? "TVA " + Taux.ToString("G29") + " %"
            : "Exonéré (0 %)";

    public string FormattedBaseHT => Common.AppConfig.FormatAmount(BaseHT);
    public string FormattedMontantTVA => Common.AppConfig.FormatAmount(MontantTVA);
    public string FormattedTotalTTC => Common.AppConfig.FormatAmount(TotalTTC);
}

/// <summary>
/// One non-cash expected amount compared against the declaration entered on the
/// closing form.
/// </summary>
public sealed class CashSessionNonCashReconciliationRow
{
    public string Mode { get; init; } = string.Empty;
    public int TransactionCount { get; init; }
    public decimal ExpectedAmount { get; init; }
    public decimal ObservedAmount { get; init; }
    /// <summary>
    /// A positive value means more was declared than expected: 480 declared against 500 expected
    /// gives -20, a shortfall.
    /// </summary>
    public decimal Discrepancy => ObservedAmount - ExpectedAmount;
    public string FormattedExpected => Common.AppConfig.FormatAmount(ExpectedAmount);
    public string FormattedObserved => Common.AppConfig.FormatAmount(ObservedAmount);
    public string FormattedDiscrepancy => Common.AppConfig.FormatAmount(Discrepancy);

    /// <summary>
    /// The shortfall branch adds no sign of its own, because the formatted negative amount already
    /// carries it.
    /// </summary>
    public string DiscrepancyStatusText =>
        Discrepancy == 0m
            ? "Équilibré"
            : Discrepancy > 0m
                ? "Excédent (+" + Common.AppConfig.FormatAmount(Discrepancy) + ")"
                : "Manquant (" + Common.AppConfig.FormatAmount(Discrepancy) + ")";
}
