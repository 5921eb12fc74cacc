using System.Text.Json;
using Mon_Gestionnaire_Pro.Database;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Snapshot of one cash-register session as sent to the cloud. Ecart is stored rather than
    /// recomputed here, so the receiver gets the value the session held.
    /// </summary>
    private sealed record CashSessionPayload(
        string Numero,
        string RegisterCode,
        string RegisterName,
        string OuverteParName,
        string OuverteParEmail,
        DateTime DateOuvertureUtc,
        decimal FondCaisse,
        string Statut,
        DateTime? DateClotureUtc,
        string ClotureParName,
        string ClotureParEmail,
        decimal EspecesAttendues,
        decimal EspecesComptees,
        decimal Ecart,
        string DetailComptage,
        string Notes,
        List<CashMovementPayload> Movements,
        string DetailRapprochementNonEspeces);

    /// <summary>
    /// QuantiteRecue is kept beside QuantiteCommandee so a partial delivery still shows what was
    /// ordered; FacteurConversion ties UniteAchat to the product's stock unit.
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
    /// One extra fee of a reception, with its own supplier and document number, which can differ
    /// from the goods supplier.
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

    /// <summary>
    /// MontantTTCManuel is nullable so an absent manual total stays distinct from a manual total of
    /// zero.
    /// </summary>
    private sealed record PurchaseReceptionPayload(
        string Reference,
        DateTime DateReceptionUtc,
        string SupplierName,
        string SupplierReference,
        string Statut,
        DateTime CreatedAtUtc,
        decimal MontantFraisApprocheHT,
        decimal MontantFraisApprocheTVA,
        decimal MontantFraisApprocheTTC,
        List<PurchaseReceptionLinePayload> Lignes,
        List<PurchaseReceptionFeePayload> Frais,
        decimal? MontantTTCManuel);
}
