/*
 * Declares immutable positional records that describe promotion, customer loyalty, loyalty
 * movement, packaging deposit and reminder data for cloud module sync. Apart from the reminder
 * record, they name customers, sales and cash sessions by name, phone or numero rather than by
 * identifier.
 */
using System.Data.Common;
using System.Text.Json;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Mon_Gestionnaire_Pro;
using Mon_Gestionnaire_Pro.Utils;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    private sealed partial record PosPromotionPayload(
        string Name,
        string Type,
        string ProductReference,
        string ProductBarcode,
        string ProductName,
        string Categorie,
        decimal DiscountPercent,
        decimal DiscountAmount,
        int BuyQuantity,
        int FreeQuantity,
        decimal MinQuantity,
        decimal PromoUnitPrice,
        DateTime? DateDebutUtc,
        DateTime? DateFinUtc,
        bool Actif,
        int Priorite,
        DateTime CreatedAtUtc);

    /// <summary>
    /// The customer is keyed only by name and phone, so the current point balance and the lifetime
    /// points earned stay tied to that pair.
    /// </summary>
    private sealed record CustomerLoyaltyProfilePayload(
        string CustomerName,
        string CustomerPhone,
        string TarifGrille,
        decimal LoyaltyPoints,
        decimal LoyaltyTotalEarned);

    /// <summary>
    /// Links each point movement to a sale through its numero, and carries a points figure and an
    /// FCFA amount side by side.
    /// </summary>
    private sealed record LoyaltyTransactionPayload(
        string CustomerName,
        string CustomerPhone,
        string SaleNumero,
        string Type,
        decimal PointsDelta,
        decimal FcfaValue,
        string Note,
        DateTime CreatedAtUtc);

    /// <summary>
    /// TotalAmount is stored as its own field rather than computed, so 3 items at a 500 deposit
    /// travel as whatever total was recorded, not necessarily 1500.
    /// </summary>
    private sealed record PackagingDepositPayload(
        string CustomerName,
        string CustomerPhone,
        string SaleNumero,
        string CashSessionNumero,
        string ItemLabel,
        int Quantity,
        decimal UnitDeposit,
        decimal TotalAmount,
        string Type,
        DateTime CreatedAtUtc);

    internal sealed partial record CustomerReminderPayload(
        string ReminderUid,
        string CustomerUid,
        string CustomerName,
        string CustomerPhone,
        DateTime DateUtc,
        string Canal,
        string Factures,
        decimal Montant,
        string Message,
        string UserName);
}
