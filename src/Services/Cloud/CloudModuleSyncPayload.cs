/*
 * Applies module records pulled from the cloud to the local EF Core database in two passes, one
 * before and one after sales are applied. Each pass filters the full pulled list by ModuleType,
 * drops deleted records for most types, and sends each group to its own apply method. Each
 * method's returned count is added to a purchases, cash, accounting, misc or credit-note counter,
 * and the counters are returned as CloudModuleApplyStats. The account, fiscal-year and
 * operation-nature helpers load the existing rows once, match incoming payloads on a natural key
 * rather than an id, insert or update, and save once only if something changed. Call order
 * matters: accounts are saved before operation natures reload them, and misc-operation keys are
 * resolved only after journal entries are applied.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Applique les enregistrements pré-vente (AVANT les ventes) :
    /// - Comptes du plan comptable
    /// - Exercices fiscaux
    /// - Natures d'opération
    /// - Sessions de caisse
    /// </summary>
    public static async System.Threading.Tasks.Task<CloudModuleApplyStats> ApplyPreSalePhaseAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> allRecords, CancellationToken ct)
    {
        // The pre-sale pass fills only the cash, accounting and misc positions of the stats, and
        // passes zero or false for the rest.
        int accounting = 0, misc = 0, cash = 0;

        // Ordre : Accounts → FiscalYears
        var accountRecords = allRecords.Where(r => r.ModuleType == "Account" && !r.IsDeleted).ToList();
        // Accounts go first because ApplyOperationNaturesAsync below reloads db.Accounts and links
        // natures to them. Each helper is skipped when its group is empty, so no table is loaded
        // for nothing.
        if (accountRecords.Count > 0) accounting += await ApplyAccountsAsync(db, accountRecords, ct);

        var fyRecords = allRecords.Where(r => r.ModuleType == "FiscalYear" && !r.IsDeleted).ToList();
        if (fyRecords.Count > 0) accounting += await ApplyFiscalYearsAsync(db, fyRecords, ct);

        // By this point the accounts pass has saved its changes, so the natures pass sees any
        // accounts it just created.
        var opNatureRecords = allRecords.Where(r => r.ModuleType == "OperationNature" && !r.IsDeleted).ToList();
        if (opNatureRecords.Count > 0) misc += await ApplyOperationNaturesAsync(db, opNatureRecords, ct);

        var cashSessionRecords = allRecords.Where(r => r.ModuleType == "CashSession" && !r.IsDeleted).ToList();
        if (cashSessionRecords.Count > 0) cash += await ApplyCashSessionsAsync(db, cashSessionRecords, ct);

        return new CloudModuleApplyStats(0, cash, accounting, misc, 0, 0, false, 0, false);
    }

    /// <summary>
    /// Applique les enregistrements post-vente (APRES les ventes) :
    /// - Depenses, MiscOperations, EcrituresComptables
    /// - Achats fournisseurs
    /// - Rappels clients, Objectifs de vente, Plans d'échéancier
    /// - Certifications fiscales, Médias
    /// </summary>
    public static async System.Threading.Tasks.Task<CloudModuleApplyStats> ApplyPostSalePhaseAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> allRecords, CancellationToken ct)
    {
        // These counters match the first five positional arguments of the CloudModuleApplyStats
        // built at the end.
        int purchases = 0, cash = 0, accounting = 0, misc = 0, creditNotes = 0;

        // Ordre respecté : Achats/Expenses avant MiscOps, avant Ecritures
        var poRecords = allRecords.Where(r => r.ModuleType == "PurchaseOrder" && !r.IsDeleted).ToList();
        if (poRecords.Count > 0) purchases += await ApplyPurchaseOrdersAsync(db, poRecords, ct);

        var expRecords = allRecords.Where(r => r.ModuleType == "Expense" && !r.IsDeleted).ToList();
        if (expRecords.Count > 0) purchases += await ApplyExpensesAsync(db, expRecords, ct);

        // Unlike the other groups, MiscOperation records are not filtered on IsDeleted, so deleted
        // ones are also passed to ApplyModuleRecordsAsync.
        var miscOps = allRecords.Where(r => r.ModuleType == "MiscOperation").ToList();
        if (miscOps.Count > 0) misc += await ApplyModuleRecordsAsync(db, miscOps, ct);
        var supplierPayments = allRecords.Where(r => r.ModuleType == "SupplierPayment" && !r.IsDeleted).ToList();
        if (supplierPayments.Count > 0) purchases += await ApplyModulesAsync(db, supplierPayments, ct);

        var cns = allRecords.Where(r => r.ModuleType == "CreditNote" && !r.IsDeleted).ToList();
        if (cns.Count > 0) creditNotes += await ApplyPulledCreditNotesAsync(db, cns, ct);
        var customerPayments = allRecords.Where(r => r.ModuleType == "CustomerPayment" && !r.IsDeleted).ToList();
        if (customerPayments.Count > 0) cash += await SaveCustomerPaymentsAsync(db, customerPayments, ct);

        var jeRecords = allRecords.Where(r => r.ModuleType == "JournalEntry" && !r.IsDeleted).ToList();
        if (jeRecords.Count > 0)
        {
            accounting += await ApplyPulledRecordsAsync(db, jeRecords, ct);
            // Misc-operation foreign keys are resolved only when this pull also carried journal
            // entries, and only after those entries are applied.
            if (miscOps.Count > 0)
                await ResolveMiscOperationForeignKeysAsync(db, miscOps, ct);
        }

        // Rappels clients
        var rappelRecords = allRecords.Where(r => r.ModuleType == "CustomerReminder" && !r.IsDeleted).ToList();
        if (rappelRecords.Count > 0) misc += await ApplyCustomerRemindersAsync(db, rappelRecords, ct);

        // Objectifs de vente
        var objRecords = allRecords.Where(r => r.ModuleType == "SalesObjective" && !r.IsDeleted).ToList();
        if (objRecords.Count > 0) misc += await ApplySalesObjectivesAsync(db, objRecords, ct);

        // Plans d'échéancier
        var planRecords = allRecords.Where(r => r.ModuleType == "SaleInstallmentPlan" && !r.IsDeleted).ToList();
        if (planRecords.Count > 0) misc += await ApplyInstallmentPlansAsync(db, planRecords, ct);

        // Certifications fiscales
        var fiscalRecords = allRecords.Where(r =>
            (r.ModuleType == "SaleFiscalCertification" ||
             r.ModuleType == "CreditNoteFiscalCertification" ||
             r.ModuleType == "CustomerFiscalProfile") && !r.IsDeleted).ToList();
        if (fiscalRecords.Count > 0) misc += await ApplyPulledAsync(db, fiscalRecords, ct);

        // The extra and POS sub-phases each get the full unfiltered list and return their own
        // stats, which are summed into the result.
        var extraStats = await ApplyExtraPostSalePhaseAsync(db, allRecords, ct);
        var posStats = await ApplyPosPostSalePhaseAsync(db, allRecords, ct);

        // Médias
        var mediaRecords = allRecords.Where(r => r.ModuleType == "MediaRef" && !r.IsDeleted).ToList();
        if (mediaRecords.Count > 0) misc += await ReconcilePulledMediaAsync(db, mediaRecords, ct);

        // Customer vouchers are recomputed only when this pull brought credit notes or customer
        // payments; the recomputed usage is saved.
        if (cns.Count > 0 || customerPayments.Count > 0)
            await DoublePaymentDetectionService.RecomputeCustomerVouchersAsync(db, ct, save: true);

        // Supplier credits are recomputed when supplier payments arrived, or when any
        // SupplierCreditNote or SupplierRefund record is present. That check does not look at
        // IsDeleted.
        if (supplierPayments.Count > 0 ||
            allRecords.Any(r => r.ModuleType == "SupplierCreditNote" || r.ModuleType == "SupplierRefund"))
            await DoublePaymentDetectionService.RecomputeSupplierCreditsAsync(db, ct, save: true);

        // The three stats values are combined with the + operator defined on
        // CloudModuleApplyStats.
        return new CloudModuleApplyStats(purchases, cash, accounting, misc, creditNotes, 0, false, 0, false) + extraStats + posStats;
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────
    private static async System.Threading.Tasks.Task<int> ApplyAccountsAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // All accounts are loaded once. The map is keyed on the trimmed account number, ignoring
        // case, and keeps the first row when numbers collide. For example, local "411000 " and
        // "411000" share one key.
        var existing = await db.Accounts.ToListAsync(ct);
        var existingMap = existing.Where(a => !string.IsNullOrWhiteSpace(a.Numero)).GroupBy(a => a.Numero.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        int applied = 0;
        foreach (var r in records)
        {
            var dto = Deserialize<AccountPayload>(r.PayloadJson);
            // Records that do not deserialize, or that have no account number, are skipped and not
            // counted.
            if (dto == null || string.IsNullOrWhiteSpace(dto.Numero)) continue;
            var numero = dto.Numero.Trim();
            // An existing account is counted only when Libelle, Type, NumeroCompteExterne or Actif
            // differs. Its Classe, SensNormal and EstSysteme stay as they are locally.
            if (existingMap.TryGetValue(numero, out var acc))
            {
                // Mettre à jour les champs depuis le cloud
                if (acc.Libelle != dto.Libelle || acc.Type != dto.Type ||
                    acc.NumeroCompteExterne != dto.NumeroCompteExterne || acc.Actif != dto.Actif)
                {
                    acc.Libelle = dto.Libelle;
                    acc.Type = dto.Type;
                    acc.NumeroCompteExterne = dto.NumeroCompteExterne;
                    acc.Actif = dto.Actif;
                    applied++;
                }
            }
            else
            {
                // A cloud class from 1 to 7 is kept. Any other value, such as 0, falls back to
                // InferClass on the trimmed number.
                var classe = dto.Classe is >= 1 and <= 7 ? dto.Classe : InferClass(numero);
                var newAcc = new Account
                {
                    Numero = numero,
                    Libelle = dto.Libelle,
                    Classe = classe,
                    SensNormal = string.IsNullOrWhiteSpace(dto.SensNormal) ? "Debit" : dto.SensNormal,
                    Type = string.IsNullOrWhiteSpace(dto.Type) ? "Autre" : dto.Type,
                    NumeroCompteExterne = dto.NumeroCompteExterne,
                    Actif = dto.Actif,
                    EstSysteme = dto.EstSysteme
                };
                db.Accounts.Add(newAcc);
                // The new account goes into the map, so a later record with the same number in
                // this batch updates it instead of adding a second row.
                existingMap[numero] = newAcc;
                applied++;
            }
        }
        // A single SaveChangesAsync runs, and only if at least one account was added or changed.
        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }

    private static async System.Threading.Tasks.Task<int> ApplyFiscalYearsAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        var existing = await db.FiscalYears.ToListAsync(ct);
        int applied = 0;
        foreach (var r in records)
        {
            var dto = Deserialize<FiscalYearPayload>(r.PayloadJson);
            if (dto == null || string.IsNullOrWhiteSpace(dto.Libelle)) continue;
            // The UTC bounds are converted to local dates so they can be compared with the local
            // DateDebut and DateFin dates.
            var start = dto.DateDebutUtc.ToLocalTime().Date;
            var end = dto.DateFinUtc.ToLocalTime().Date;
            // An exact period match is tried first. Only when no period matches is the trimmed
            // label compared, ignoring case.
            var fy = existing.FirstOrDefault(f => f.DateDebut.Date == start && f.DateFin.Date == end)
                  ?? existing.FirstOrDefault(f => string.Equals(f.Libelle.Trim(), dto.Libelle.Trim(), StringComparison.OrdinalIgnoreCase));

            if (fy == null)
            {
                var newFy = new FiscalYear
                {
                    Libelle = dto.Libelle.Trim(),
                    DateDebut = start,
                    DateFin = end,
                    Statut = dto.Statut,
                    DateCloture = dto.DateClotureUtc?.ToLocalTime(),
                    StockFinalCloture = dto.StockFinalCloture,
                    ResultatCloture = dto.ResultatCloture,
                    MotifAjustementStock = dto.MotifAjustementStock
                };
                db.FiscalYears.Add(newFy);
                // The new year goes into the in-memory list so later records in the same batch can
                // match it.
                existing.Add(newFy);
                applied++;
            }
            else
            {
                // Une clôture locale ne doit pas être écrasée par le cloud.
                // En revanche, si l'exercice local est encore ouvert, on met à
                // jour son statut ou sa date de clôture quand le cloud fait foi.
                if (!string.Equals(fy.Statut, "Cloture", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(dto.Statut, "Cloture", StringComparison.OrdinalIgnoreCase))
                {
                    // A difference in DateCloture alone does not count as a change. The closing
                    // date is only copied when another field differs. A locally closed year
                    // receiving an open status from the cloud never reaches this point.
                    bool changed = fy.Statut != dto.Statut || fy.StockFinalCloture != dto.StockFinalCloture
                        || fy.ResultatCloture != dto.ResultatCloture || fy.MotifAjustementStock != dto.MotifAjustementStock;
                    if (changed)
                    {
                        fy.Statut = dto.Statut;
                        fy.DateCloture = dto.DateClotureUtc?.ToLocalTime();
                        fy.StockFinalCloture = dto.StockFinalCloture;
                        fy.ResultatCloture = dto.ResultatCloture;
                        fy.MotifAjustementStock = dto.MotifAjustementStock;
                        applied++;
                    }
                }
            }
        }
        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }

    private static async System.Threading.Tasks.Task<int> ApplyOperationNaturesAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Accounts are read after the accounts pass has saved. The same list is handed to
        // ResolveOrCreateAccountAsync for every record.
        var accounts = await db.Accounts.ToListAsync(ct);
        var existing = await db.OperationNatures.ToListAsync(ct);
        int applied = 0;
        foreach (var r in records)
        {
            var dto = Deserialize<OperationNaturePayload>(r.PayloadJson);
            // A nature needs both a label and an account number; otherwise the record is skipped.
            if (dto == null || string.IsNullOrWhiteSpace(dto.Libelle) || string.IsNullOrWhiteSpace(dto.AccountNumero)) continue;

            var account = await ResolveOrCreateAccountAsync(db, accounts, dto.AccountNumero, dto.Libelle, ct);
            // Natures are matched on Kind plus trimmed Libelle, both ignoring case, so renaming a
            // nature in the cloud yields a new row.
            var nature = existing.FirstOrDefault(n =>
                string.Equals(n.Kind, dto.Kind, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(n.Libelle.Trim(), dto.Libelle.Trim(), StringComparison.OrdinalIgnoreCase));

            if (nature == null)
            {
                nature = new OperationNature
                {
                    Libelle = dto.Libelle.Trim(),
                    Kind = dto.Kind.Trim(),
                    AccountId = account.Id,
                    TvaParDefaut = dto.TvaParDefaut,
                    Actif = dto.Actif,
                    Ordre = dto.Ordre,
                    CompteAVerifier = dto.CompteAVerifier
                };
                db.OperationNatures.Add(nature);
                // Adding the nature to the list lets a repeated Kind and label later in the batch
                // update this entity instead of inserting it twice.
                existing.Add(nature);
                applied++;
            }
            else if (nature.AccountId != account.Id || nature.TvaParDefaut != dto.TvaParDefaut ||
                     nature.Actif != dto.Actif || nature.CompteAVerifier != dto.CompteAVerifier)
            {
                // An existing nature is updated only when its account, default VAT, active flag or
                // check flag differs. Ordre is set only on creation.
                nature.AccountId = account.Id;
                nature.TvaParDefaut = dto.TvaParDefaut;
                nature.Actif = dto.Actif;
                nature.CompteAVerifier = dto.CompteAVerifier;
                applied++;
            }
        }

        // One save covers every nature added or changed in this batch.
        if (applied > 0)
            await db.SaveChangesAsync(ct);

        return applied;
    }
}
