using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Stock
{
    /// <summary>Lot disponible d'un article dans un magasin (commande guidée de la caisse).</summary>
    public sealed record WarehouseLot(
        int LotId, string Numero, DateTime? DateExpiration, decimal Disponible);

    /// <summary>
    /// Line of a transfer between stores; Lots and Serials stay null when the item is not tracked
    /// by lot or serial.
    /// </summary>
    public sealed record TransferLine(
        int ProductId,
        int? VariantId,
        decimal Quantite,
        IReadOnlyList<Catalog.LotPick>? Lots = null,
        IReadOnlyList<string>? Serials = null);
}
