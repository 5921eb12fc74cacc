/*
 * Declares the immutable record shapes for purchase lines, reception lines and reception fees used
 * by the cloud sync payload; because they are private and nested, only parts of this partial class
 * can create or read them.
 */
using System.Text.Json;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Keeps ordered and received quantities apart, alongside CoutUnitaireHT, TauxTVA, UniteAchat
    /// and FacteurConversion.
    /// </summary>
    private sealed record PurchaseLinePayload(
        string ProductReference,
        string ProductBarcode,
        string ProductName,
        decimal QuantiteCommandee,
        decimal QuantiteRecue,
        decimal CoutUnitaireHT,
        decimal TauxTVA,
        string UniteAchat,
        decimal FacteurConversion);

    private sealed record PurchaseReceptionLinePayload(
        string ProductReference,
        string ProductName,
        decimal Quantite,
        decimal FraisApprocheHT);

    /// <summary>
    /// Holds MontantHT, MontantTVA and MontantTTC as separate fields; DateEcheanceUtc is nullable.
    /// </summary>
    private sealed record PurchaseReceptionFeePayload(
        string Nature,
        string Libelle,
        string SupplierName,
        string NumeroPiece,
        decimal MontantHT,
        decimal MontantTVA,
        decimal MontantTTC,
        DateTime? DateEcheanceUtc);

}
