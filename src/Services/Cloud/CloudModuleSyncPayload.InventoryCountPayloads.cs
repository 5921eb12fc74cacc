/*
 * Declares, inside the partial payload class, the private record shapes for one inventory count: a
 * header record whose Lines list holds one line record per product.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Charges utiles de synchronisation des modules métier :
/// inventaire (comptages) et opérations récurrentes.
/// </summary>
internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Header of one count; the validation date, validator name and notes are nullable, so a count
    /// can be carried before it is validated.
    /// </summary>
    private sealed record InventoryCountPayload(
        string Numero,
        DateTime DateOuvertureUtc,
        string Type,
        string Perimetre,
        bool ComptageAveugle,
        string Statut,
        string UserName,
        DateTime? DateValidationUtc,
        string? ValideParName,
        string? Notes,
        List<InventoryCountLinePayload> Lines);

    /// <summary>
    /// Each product is carried by reference, optional barcode and name; QuantiteComptee and
    /// DateComptageUtc are nullable, so a line can exist without a counted quantity.
    /// </summary>
    private sealed record InventoryCountLinePayload(
        string ProductReference,
        string? ProductBarcode,
        string ProductName,
        decimal StockTheoriqueInstantane,
        decimal? QuantiteComptee,
        DateTime? DateComptageUtc,
        decimal Ecart,
        decimal CoutUnitaire,
        string? Commentaire,
        bool ARecompter);
}
