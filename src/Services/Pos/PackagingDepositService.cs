/*
 * Records returnable packaging held against customers: a deposit charged with a sale, a return
 * that pays the deposit back in cash, and the balance a customer still holds. Each method either
 * works on a caller-supplied AppDbContext or creates and disposes its own. The refund path writes
 * a cash-out movement and the return record inside one transaction. The balance query nets
 * deposits against returns per item label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services;
namespace Mon_Gestionnaire_Pro.Services.Pos;

/// <summary>Consignation emballages (casiers, bouteilles gaz, bonbonnes d’eau).</summary>
public static class PackagingDepositService
{
    /// <summary>Consignation prédéfinie courante.</summary>
    public static readonly (string Label, decimal UnitRefund)[] CommonPresets =
    {
        ("Casier 24 bouteilles", 3000m),
        ("Casier 12 bouteilles", 2000m),
        ("Bouteille verre consignée", 150m),
        ("Bouteille gaz 6 kg", 12000m),
        ("Bouteille gaz 12 kg", 20000m),
        ("Bonbonne eau 20 L", 5000m)
    };

    /// <summary>
    /// Enregistre une consignation liée à une vente.
    /// </summary>
    public static async Task<PackagingDeposit> RecordConsignmentAsync(
        int? saleId,
        int? cashSessionId,
        Customer? customer,
        string itemLabel,
        int quantity,
        decimal unitDeposit,
        AppDbContext? existingDb = null)
    {
        if (string.IsNullOrWhiteSpace(itemLabel))
            throw new ArgumentException("Indiquez le libellé de l'emballage consigné.");
        if (quantity <= 0 || unitDeposit <= 0)
            throw new ArgumentException("La quantité et la consigne unitaire doivent être positives.");

        // When no context is passed, one is created here and disposed when the method ends; a
        // passed-in context stays with the caller and is not disposed.
        var ownsDb = existingDb is null;
        await using var ownedDb = ownsDb ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;
        // Only a non-cash customer gets a CustomerId. A cash customer keeps their name but no id,
        // and a missing customer is stored as "Client comptant". The total is rounded to whole
        // FCFA, e.g. 3 × 150 = 450.
        var deposit = new PackagingDeposit
        {
            CustomerId = customer?.IsClientComptant == false ? customer.Id : null,
            CustomerName = customer?.Nom ?? "Client comptant",
            SaleId = saleId,
            CashSessionId = cashSessionId,
            ItemLabel = itemLabel.Trim(),
            Quantity = quantity,
            UnitDeposit = unitDeposit,
            TotalAmount = Math.Round(quantity * unitDeposit),
            Type = "Consignation",
            CreatedAt = DateTime.Now
        };

        db.PackagingDeposits.Add(deposit);
        await db.SaveChangesAsync();
        // Sync is requested only after the save has succeeded.
        CloudSync.RequestCatalogSync();
        return deposit;
    }

    /// <summary>
    /// Retour d’emballage vide + remboursement espèces client (sortie caisse).
    /// </summary>
    public static async Task<(PackagingDeposit Deposit, CashMovement Movement)> RecordReturnAndRefundAsync(
        int sessionId,
        int userId,
        string itemLabel,
        int quantity,
        decimal unitDeposit,
        Customer? customer,
        int? autoriseParUserId,
        AppDbContext? existingDb = null)
    {
        if (string.IsNullOrWhiteSpace(itemLabel))
            throw new ArgumentException("Indiquez l'emballage retourné.");
        if (quantity <= 0 || unitDeposit <= 0)
            throw new ArgumentException("La quantité et le tarif de consigne doivent être supérieurs à zéro.");

        // Uses the same rounding and customer rules as a deposit, so a return nets cleanly against
        // the original in GetCustomerOpenDepositsAsync.
        var totalRefund = Math.Round(quantity * unitDeposit);
        var customerId = customer?.IsClientComptant == false ? customer.Id : (int?)null;
        var label = $"Déconsignation {quantity} × {itemLabel.Trim()}"
                    + (customer is not null && !customer.IsClientComptant ? $" ({customer.Nom})" : string.Empty);

        var ownsDb = existingDb is null;
        await using var ownedDb = ownsDb ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;
        // The cash movement and the return record are written through the same context inside this
        // transaction and committed together by CommitAsync below.
        await using var tx = await db.Database.BeginNestableTransactionAsync();

        var movement = await CashRegisterService.AddMovementAsync(
            sessionId,
            userId,
            "Sortie",
            totalRefund,
            "Déconsignation emballage",
            label,
            autoriseParUserId,
            null,
            db,
            customerId);

        // Type "Deconsignation" marks a return; the open-balance query subtracts every row whose
        // type is not "Consignation". Returns carry no SaleId.
        var deposit = new PackagingDeposit
        {
            CustomerId = customerId,
            CustomerName = customer?.Nom ?? "Client comptant",
            CashSessionId = sessionId,
            ItemLabel = itemLabel.Trim(),
            Quantity = quantity,
            UnitDeposit = unitDeposit,
            TotalAmount = totalRefund,
            Type = "Deconsignation",
            CreatedAt = DateTime.Now
        };
        db.PackagingDeposits.Add(deposit);
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // Audit logging and cloud sync run only after the commit, so a refund that fails earlier
        // produces neither.
        AuditService.Log("Caisse", "PACKAGING_DEPOSIT_RETURN",
            $"{label} — {AppConfig.FormatAmount(totalRefund)}", "PackagingDeposit", deposit.Id.ToString(), null, null, db);
        CloudSync.RequestCatalogSync();

        return (deposit, movement);
    }

    /// <summary>Consignations encore ouvertes (consignations − retours) pour un client.</summary>
    public static async Task<List<CustomerOpenDepositRow>> GetCustomerOpenDepositsAsync(
        int customerId,
        AppDbContext? existingDb = null)
    {
        var ownsDb = existingDb is null;
        await using var ownedDb = ownsDb ? new AppDbContext() : null;
        var ctx = existingDb ?? ownedDb!;
        // All of the customer's rows are loaded first; grouping happens in memory because it uses
        // a case-insensitive string comparer.
        var deposits = await ctx.PackagingDeposits.AsNoTracking()
            .Where(d => d.CustomerId == customerId)
            .ToListAsync();

        // Within each label, deposits add and returns subtract: 2 crates at 3000 followed by 1
        // return gives quantity 1 and amount 3000. The amount is floored at zero, labels with
        // nothing left open are dropped, and the largest open amounts come first.
        return deposits
            .GroupBy(d => d.ItemLabel, StringComparer.OrdinalIgnoreCase)
            .Select(g => new CustomerOpenDepositRow(
                g.First().ItemLabel,
                g.Sum(x => x.Type == "Consignation" ? x.Quantity : -x.Quantity),
                Math.Max(0, g.Sum(x => x.Type == "Consignation" ? x.TotalAmount : -x.TotalAmount))))
            .Where(r => r.OpenQuantity > 0)
            .OrderByDescending(r => r.OpenAmountFcfa)
            .ToList();
    }
}

/// <summary>
/// One line of a customer's outstanding packaging: the label, the quantity still held and its
/// deposit value in FCFA.
/// </summary>
public sealed record CustomerOpenDepositRow(string ItemLabel, int OpenQuantity, decimal OpenAmountFcfa);
