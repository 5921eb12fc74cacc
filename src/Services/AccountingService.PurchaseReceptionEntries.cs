/*
 * Posts the purchase journal entry for one supplier reception, and also serves as the entry point
 * under the name PurchaseReceptionService calls. The receipt's HT and TTC are rounded, and VAT is
 * taken as their difference. Deductible reception fees are moved from merchandise onto a fees
 * account, and the rest of the HT is split across purchase accounts by product type. Fees owed to
 * other suppliers with no VAT credit add their own balanced debit and credit lines. The entry is
 * checked for balance and added to the context, and the caller must save it.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
    /// <summary>Écriture de réception fournisseur (nom utilisé par PurchaseReceptionService) ; la TVA se déduit du HT et du TTC.</summary>
    public static Task<JournalEntry?> PostPurchaseReceptionEntryAsync(PurchaseReception reception, PurchaseOrder order,
        decimal htRecu, decimal tvaRecu, decimal ttcRecu, AppDbContext db, int? userId = null, string? source = null)
        => CreateJournalEntryForPurchaseReceptionAsync(reception, order, htRecu, ttcRecu, db, userId, source);

    public static async Task<JournalEntry?> CreateJournalEntryForPurchaseReceptionAsync(
        PurchaseReception reception, PurchaseOrder order,
        decimal htRecu, decimal ttcRecu, AppDbContext db, int? userId = null,
        string? source = null)
    {
        var fraisLines = await db.PurchaseReceptionFees.AsNoTracking()
            .Where(f => f.ReceptionId == reception.Id).ToListAsync();
        // A fee paid to the order's supplier is already in the reception total, so its HT is taken
        // out of it onto the fees account like a deductible fee's.
        var feesDeductibles = fraisLines.Where(f => f.IsTvaDeductible || f.SupplierId is null).ToList();
        // Fees without VAT credit owed to another supplier are booked separately against it; zero
        // or negative amounts are dropped so they add no empty lines.
        var feesSansCredit  = fraisLines.Except(feesDeductibles).Where(f => f.MontantTTC > 0).ToList();

        // Nothing to post when the receipt has no positive TTC and no fee is owed to another
        // supplier, so no entry is created.
        if (ttcRecu <= 0 && feesSansCredit.Count == 0) return null;

        // The lock check runs before any lookup or creation, so a locked period throws without
        // opening a fiscal year or creating accounts.
        AssertDateNotLocked(reception.DateReception, db);

        // Keeps posting idempotent: a second call for the same reception returns null instead of
        // booking it twice.
        if (await HasEntryForSourceAsync("PurchaseReception", reception.Id, db))
            return null;

        var fiscalYear = await EnsureOpenFiscalYearAsync(reception.DateReception, db);
        var settings   = await GetSettingsAsync(db);

        var compteAchats = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteAchats);
        var compteTva    = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteTvaDeductible);
        var compteFourn  = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteFournisseur);
        // Only the purchases and supplier accounts are required; a missing deductible VAT account
        // just leaves the VAT line out below.
        if (compteAchats == null || compteFourn == null)
            throw new InvalidOperationException("Compte d'achats (6011) ou compte fournisseur (401) introuvable.");

        // Amounts are rounded to whole units first so VAT is exact by subtraction, e.g. TTC
        // 118000.4 and HT 100000.6 give ttc 118000, ht 100001 and tva 17999.
        var ttc = Math.Round(ttcRecu);
        var ht  = Math.Round(htRecu);
        var tva = ttc - ht;
        // Deductible fee HT is clamped between 0 and ht, so htMerchandise never goes negative,
        // e.g. ht 100000 and fees 5000 leave 95000 of merchandise, and fees 120000 are capped at
        // 100000.
        var htFraisDeductibles = Math.Min(ht, Math.Max(0, Math.Round(feesDeductibles.Sum(f => f.MontantHT))));
        var htMerchandise = ht - htFraisDeductibles;
        // The fees account is resolved or created only when a fee line will use it, which is also
        // why compteFrais is non-null in the fee loop below.
        var compteFrais = htFraisDeductibles > 0 || feesSansCredit.Count > 0
            ? await ResolveOrCreateSyscohadaAccountAsync(db, null, "6015", "Frais sur achats", 6, "Debit")
            : null;

        string number = AppDbContext.GetNextJournalEntryNumber(db, fiscalYear.Id, reception.DateReception.Year);

        var fournisseurNom = order.EffectiveSupplierName;
        var entry = new JournalEntry
        {
            Numero       = number,
            Date         = reception.DateReception,
            JournalCode  = "AC",
            Piece        = order.Numero,
            Libelle      = $"Réception commande {order.Numero} — {fournisseurNom}",
            FiscalYearId = fiscalYear.Id,
            Source       = source,
            SourceType   = "PurchaseReception",
            SourceId     = reception.Id,
            CreeParUserId = await ResolveValidUserIdAsync(userId ?? reception.UserId, db),
            DateCreation = DateTime.Now,
        };

        // Pour chaque ligne de réception, utiliser le compte approprié selon le type de produit.
        // Groupe des lignes par compte destination et somme les HT.
        var recLines = await db.PurchaseReceptionLines.AsNoTracking()
            .Where(l => l.ReceptionId == reception.Id)
            .Select(l => new { l.Quantite, l.PurchaseLine.ProductId, l.PurchaseLine.CoutUnitaireHT })
            .ToListAsync();
        // Pairs each received product with its quantity times unit cost, the line values that
        // SplitByItemTypeAsync uses to divide htMerchandise between accounts.
        var lineTypes = recLines.Select(l => (l.ProductId, l.Quantite * l.CoutUnitaireHT)).ToList();

        // With no merchandise left after fees, no purchase account is debited.
        var montantsParCompte = htMerchandise > 0
            ? await SplitByItemTypeAsync(db, htMerchandise, lineTypes, compteAchats, settings.CompteAchatsServices, settings.CompteAchatsNonStockes)
            : [];

        foreach (var (compte, montant) in montantsParCompte)
        {
            // The main purchases account gets a fixed merchandise label, and the other accounts
            // reuse their own label.
            entry.Lines.Add(new JournalLine
            {
                AccountId = compte.Id,
                Libelle   = compte.Id == compteAchats.Id
                    ? $"Achats marchandises {order.Numero}"
                    : $"{compte.Libelle} {order.Numero}",
                Debit     = montant,
                Credit    = 0,
            });
        }
        if (htFraisDeductibles > 0 && compteFrais != null)
        {
            entry.Lines.Add(new JournalLine
            {
                AccountId = compteFrais.Id,
                Libelle   = $"Frais d'approche {order.Numero}",
                Debit     = htFraisDeductibles,
                Credit    = 0,
            });
        }
        if (tva > 0 && compteTva != null)
            entry.Lines.Add(new JournalLine
            {
                AccountId = compteTva.Id,
                Libelle   = $"TVA déductible {order.Numero}",
                Debit     = tva,
                Credit    = 0,
            });
        // The order's supplier is credited with the full TTC, which balances the debits of
        // merchandise plus fees plus VAT (ht + tva = ttc).
        if (ttc > 0)
            entry.Lines.Add(new JournalLine
            {
                AccountId     = compteFourn.Id,
                TiersType     = "Fournisseur",
                TiersId       = order.SupplierId,
                TiersNom      = fournisseurNom,
                Libelle       = $"Facture fournisseur {fournisseurNom}",
                Debit         = 0,
                Credit        = ttc,
            });

        // Each fee here is booked as its own balanced group of lines against its own supplier,
        // apart from the order's supplier.
        foreach (var fee in feesSansCredit)
        {
            var feeHt  = Math.Round(fee.MontantHT);
            var feeTva = Math.Round(fee.MontantTVA);
            // An unknown supplier id yields an empty name rather than null.
            var fourn  = await db.Suppliers.Where(s => s.Id == fee.SupplierId).Select(s => s.Name).FirstOrDefaultAsync() ?? string.Empty;

            entry.Lines.Add(new JournalLine
            {
                AccountId = compteFrais!.Id,
                Libelle   = $"{fee.Description} {order.Numero}",
                Debit     = feeHt,
                Credit    = 0
            });
            // Non-deductible VAT is charged to the fees account as cost, not to the VAT account.
            if (feeTva > 0)
                entry.Lines.Add(new JournalLine
                {
                    AccountId = compteFrais!.Id,
                    Libelle   = $"TVA non déductible {fee.Description} {order.Numero}",
                    Debit     = feeTva,
                    Credit    = 0
                });
            // The credit equals this fee's HT plus its positive VAT, matching the one or two
            // debits just added.
            entry.Lines.Add(new JournalLine
            {
                AccountId     = compteFourn.Id,
                TiersType     = "Fournisseur",
                TiersId       = fee.SupplierId,
                TiersNom      = fourn,
                Libelle       = $"{fee.Description} {order.Numero} — {fourn}",
                Debit         = 0,
                Credit        = feeHt + (feeTva > 0 ? feeTva : 0)
            });
        }

        ValidateEntryBalance(entry);
        // The entry is only added to the context; saving is left to the caller.
        db.JournalEntries.Add(entry);
        return entry;
    }
}
