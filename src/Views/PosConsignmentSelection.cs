namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Snapshot of a consignment purchase.
/// </summary>
public sealed record PosConsignmentSelection(
    string ItemLabel,
    int Quantity,
    decimal UnitDeposit,
    decimal TotalAmount);
