using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une ligne de l'historique des transferts — figée au chargement (le
/// document est historique, il ne bouge plus que par un nouveau transfert).
/// </summary>
public sealed record TransferHistoryRow(
    string Numero,
    string DateDisplay,
    string Route,
    string Detail,
    string Notes)
{
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    /// <summary>
    /// A missing warehouse shows "?" instead of failing, e.g. "?  →  Dépôt".
    /// </summary>
    public static TransferHistoryRow From(StockTransfer t) => new(
        t.Numero,
        t.Date.ToString("dd/MM/yyyy HH:mm"),
        (t.FromWarehouse?.Nom ?? "?") + "  →  " + (t.ToWarehouse?.Nom ?? "?"),
        $"{t.NbArticles} article(s) · {Qty.Format(t.QuantiteTotale)} unité(s)"
        + (string.IsNullOrWhiteSpace(t.UserName) ? "" : " · " + t.UserName),
        t.Notes);
}
