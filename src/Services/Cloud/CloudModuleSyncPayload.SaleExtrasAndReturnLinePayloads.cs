/*
 * Declares two private immutable record types inside the partial static class, one holding a
 * sale's extra amounts and one holding a supplier return line.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    #region 7. EXTENSIONS TITRES DE VENTE
    /// <summary>
    /// ArrondiCommercial is the only optional parameter and defaults to 0m, so callers may leave it
    /// out. Equality compares every field by value.
    /// </summary>
    private sealed record SaleExtrasPayload(
        string SaleNumero, decimal TauxEscompte, decimal EscompteHT,
        decimal FraisTransportHT, decimal TauxTvaTransport, decimal FraisTransportTVA, decimal FraisTransportTTC,
        decimal EmballagesHT, bool EmballagesConsignes, decimal TauxTvaEmballages, decimal EmballagesTVA,
        decimal AutresTaxes, decimal AcompteVerse, decimal ArrondiCommercial = 0m);
    #endregion

    #region 4. BONS DE RETOUR DIVERS
    /// <summary>
    /// ProductReference, ProductBarcode, ProductName and Source are nullable, so a line can carry
    /// any subset of them.
    /// </summary>
    private sealed record SupplierReturnLinePayload(
        string? ProductReference, string? ProductBarcode, string? ProductName,
        decimal Quantite, string? Source, decimal CoutUnitaireHTEstime, decimal TauxTVA);
    #endregion  
}
