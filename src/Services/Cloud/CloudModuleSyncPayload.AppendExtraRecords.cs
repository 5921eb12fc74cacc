/*
 * Builds the extra module sync records and appends them to the caller's list. It covers sale
 * financial extras, supplier returns, supplier credit notes, supplier refunds, scrap, recurring
 * operations, inventory counts, recent stock movements, accounting settings, period closures and
 * document settings. The caller passes id-to-key lookups so that links between records travel as
 * business keys, never as local ids. The method also builds two lookups of its own: return
 * numbers, read by the credit note loop, and credit note numbers, read by the refund loop. Because
 * of this, the three supplier sections must keep their order. Each record is added through Make
 * with the kind, a key and the payload, and the last argument is always false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Documents;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Construit les enregistrements « modules » (ventes, comptabilite, mouvements de
/// stock, clotures, parametrage documents, operations recurrentes, retours, avoirs, remboursements,
/// casses, inventaires) envoyes pour la synchronisation cloud.
/// </summary>
internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Reads the database without change tracking and only appends to records and
    /// currentRecurringKeys. The lookup dictionaries are only read. The caller must fill them
    /// beforehand, because any id missing from them comes out as a null reference or a fallback
    /// name. Sales come from salesById rather than from a query, so only sales the caller loaded
    /// are considered.
    /// </summary>
    private static async Task AppendExtraModuleRecordsAsync(AppDbContext db, List<CloudCatalogModuleRecordPushDto> records,
        List<string> currentRecurringKeys, Dictionary<int, User> usersById, Dictionary<int, Account> accountsById,
        Dictionary<int, Supplier> suppliersById, Dictionary<int, Sale> salesById, Dictionary<int, string> receptionKeysById,
        Dictionary<int, string> receptionFeeKeysById, Dictionary<int, string> expenseNumeroById,
        Dictionary<int, string> miscOpNumeroById, bool isPrincipal, CancellationToken ct)
    {
        // Champs financiers avances des ventes (remise escompte, frais transport, emballages, etc.)
        // : pour que l'etat client comprenne aussi la TVA transport / emballages et non seulement
        // les totaux de l'entete.
        foreach (Sale sale in salesById.Values.OrderBy(s => s.Id))
        {
            // The trimmed number is the record key, so sales without one are skipped. Sales whose
            // status is "Brouillon" are skipped as well.
            if (string.IsNullOrWhiteSpace(sale.Numero) || sale.Statut == "Brouillon")
            {
                continue;
            }

            // A record is sent only when at least one of these amounts is non-zero or the
            // returnable packaging flag is set. The rate fields and the transport and packaging
            // VAT/TTC fields are not tested. A sale whose only non-zero extra is TauxTvaTransport
            // therefore produces no record.
            bool hasFinancialExtras = sale.TauxEscompte != 0m
                || sale.EscompteHT != 0m
                || sale.FraisTransportHT != 0m
                || sale.EmballagesHT != 0m
                || sale.EmballagesConsignes
                || sale.AutresTaxes != 0m
                || sale.AcompteVerse != 0m
                || sale.ArrondiCommercial != 0m;
            if (!hasFinancialExtras)
            {
                continue;
            }

            // The number is trimmed both in the payload and in the key, so " V1 " and "V1" give
            // the same record key.
            var extras = new SaleExtrasPayload(
                sale.Numero.Trim(), sale.TauxEscompte, sale.EscompteHT, sale.FraisTransportHT, sale.TauxTvaTransport,
                sale.FraisTransportTVA, sale.FraisTransportTTC, sale.EmballagesHT, sale.EmballagesConsignes,
                sale.TauxTvaEmballages, sale.EmballagesTVA, sale.AutresTaxes, sale.AcompteVerse, sale.ArrondiCommercial);
            // One SaleExtras record per sale, keyed by the trimmed sale number.
            records.Add(Make("SaleExtras", sale.Numero.Trim(), extras, false));
        }

        // The split query loads the supplier and the lines with their products without one large
        // joined result. Ordering by Id keeps the output order stable between runs.
        List<SupplierReturn> supplierReturns = await db.SupplierReturns.AsNoTracking()
            .Include(r => r.Supplier).Include(r => r.Lines).ThenInclude(l => l.Product)
            .AsSplitQuery().OrderBy(r => r.Id).ToListAsync(ct);
        // Holds only returns that have a number. The credit note loop below uses it to resolve
        // each credit note's return, so this loop must run first.
        var returnNumeroById = new Dictionary<int, string>();
        foreach (SupplierReturn supplierReturn in supplierReturns)
        {
            // A return without a number gets no record and no entry in returnNumeroById. Its
            // credit notes are then dropped as well.
            if (string.IsNullOrWhiteSpace(supplierReturn.Numero))
            {
                continue;
            }

            returnNumeroById[supplierReturn.Id] = supplierReturn.Numero.Trim();
            // The reception is sent as its key, and only when ReceptionId is set and the caller's
            // lookup contains it. Otherwise the reference is null.
            string? receptionKey = supplierReturn.ReceptionId.HasValue && receptionKeysById.TryGetValue(supplierReturn.ReceptionId.Value, out string? receptionKeyValue)
                ? receptionKeyValue
                : null;
            // The supplier name falls back from the loaded navigation, to suppliersById, to the
            // literal "Fournisseur". Each line falls back to null reference and barcode and the
            // name "Article" when its product is not loaded.
            var payload = new SupplierReturnPayload(
                supplierReturn.Numero.Trim(),
                supplierReturn.Supplier?.Name ?? (suppliersById.TryGetValue(supplierReturn.SupplierId, out Supplier? supplier) ? supplier.Name : "Fournisseur"),
                ToUtc(supplierReturn.Date), supplierReturn.Motif, supplierReturn.Commentaire, receptionKey,
                supplierReturn.Statut, ResolveUserName(supplierReturn.UserId, usersById), supplierReturn.Notes,
                supplierReturn.Lines.OrderBy(l => l.Id).Select(l => new SupplierReturnLinePayload(
                    l.Product?.Reference, l.Product?.CodeBarre, l.Product?.Name ?? "Article", l.Quantite, l.Source, l.CoutUnitaireHTEstime, l.TauxTVA)).ToList());
            // One record per numbered return, keyed by the trimmed return number.
            records.Add(Make("SupplierReturn", supplierReturn.Numero.Trim(), payload, false));
        }

        // Credit note lines reach their product through the return line. Allocations are loaded so
        // their sources can be turned into keys.
        List<SupplierCreditNote> supplierCreditNotes = await db.SupplierCreditNotes.AsNoTracking()
            .Include(c => c.Supplier).Include(c => c.Lines).ThenInclude(l => l.ReturnLine).ThenInclude(rl => rl!.Product)
            .Include(c => c.Allocations)
            .AsSplitQuery().OrderBy(c => c.Id).ToListAsync(ct);
        // Filled only for credit notes that are actually emitted. The refund loop reads it, so a
        // refund can point only to a credit note that is present in the same batch.
        var supplierCreditNumById = new Dictionary<int, string>();
        foreach (SupplierCreditNote supplierCreditNote in supplierCreditNotes)
        {
            // A credit note is skipped when it has no number or when its return was not emitted.
            // Every credit note that is sent therefore carries a return reference that also
            // appears in this batch.
            if (string.IsNullOrWhiteSpace(supplierCreditNote.Numero) || !returnNumeroById.TryGetValue(supplierCreditNote.ReturnId, out string? returnRef))
            {
                continue;
            }

            supplierCreditNumById[supplierCreditNote.Id] = supplierCreditNote.Numero.Trim();
            var allocationsPayload = new List<SupplierCreditAllocationPayload>();
            foreach (SupplierCreditAllocation allocation in supplierCreditNote.Allocations.OrderBy(a => a.Id))
            {
                // Maps each allocation to the key of its source, using the lookup that matches
                // SourceType. For example, SourceType "Expense" with SourceId 12 uses the number
                // that expenseNumeroById holds for 12. An unknown type, or an id missing from its
                // lookup, gives null.
                string? sourceRef = allocation.SourceType switch
                {
                    "Reception" when receptionKeysById.TryGetValue(allocation.SourceId, out string? recKey) => recKey,
                    "Expense" when expenseNumeroById.TryGetValue(allocation.SourceId, out string? expNum) => expNum,
                    "MiscOperation" when miscOpNumeroById.TryGetValue(allocation.SourceId, out string? opNum) => opNum,
                    "ReceptionFee" when receptionFeeKeysById.TryGetValue(allocation.SourceId, out string? feeKey) => feeKey,
                    _ => null
                };
                // Allocations with no resolved source are dropped from the payload. The credit
                // note's own MontantImpute is still sent unchanged, so the listed allocations may
                // sum to less than that amount.
                if (!string.IsNullOrWhiteSpace(sourceRef))
                {
                    allocationsPayload.Add(new SupplierCreditAllocationPayload(allocation.SourceType, sourceRef, allocation.Montant));
                }
            }
            // The payload uses the same three-step supplier name fallback as returns. Line product
            // data is read through ReturnLine, and each line defaults to "Article" when that chain
            // is null.
            var payload = new SupplierCreditNotePayload(
                supplierCreditNote.Numero.Trim(), supplierCreditNote.NumeroFournisseur,
                supplierCreditNote.Supplier?.Name ?? (suppliersById.TryGetValue(supplierCreditNote.SupplierId, out Supplier? supplier) ? supplier.Name : "Fournisseur"),
                returnRef, ToUtc(supplierCreditNote.Date), supplierCreditNote.TotalHT, supplierCreditNote.TotalTVA, supplierCreditNote.TotalTTC,
                supplierCreditNote.MontantImpute, supplierCreditNote.CreditNonImpute, ResolveUserName(supplierCreditNote.UserId, usersById), supplierCreditNote.Notes,
                supplierCreditNote.Lines.OrderBy(l => l.Id).Select(l => new SupplierCreditNoteLinePayload(
                    l.ReturnLine?.Product?.Reference, l.ReturnLine?.Product?.Name ?? "Article", l.MontantHT, l.MontantTVA, l.MontantTTC)).ToList(),
                allocationsPayload);
            // One record per kept credit note, keyed by its trimmed number.
            records.Add(Make("SupplierCreditNote", supplierCreditNote.Numero.Trim(), payload, false));
        }

        List<SupplierRefundReceived> supplierRefunds = await db.SupplierRefundsReceived.AsNoTracking()
            .Include(r => r.Supplier)
            .OrderBy(r => r.Id).ToListAsync(ct);
        foreach (SupplierRefundReceived supplierRefund in supplierRefunds)
        {
            // Refunds without a number are skipped because the number is the record key.
            if (string.IsNullOrWhiteSpace(supplierRefund.Numero))
            {
                continue;
            }

            // The credit note reference is null when CreditNoteId is unset or when that credit
            // note was skipped above.
            string? creditNoteNumero = supplierRefund.CreditNoteId.HasValue && supplierCreditNumById.TryGetValue(supplierRefund.CreditNoteId.Value, out string? creditNoteValue)
                ? creditNoteValue
                : null;
            // The treasury account is sent by name through ResolveAccountName and the user by name
            // through ResolveUserName, not by local id.
            var payload = new SupplierRefundPayload(
                supplierRefund.Numero.Trim(),
                supplierRefund.Supplier?.Name ?? (suppliersById.TryGetValue(supplierRefund.SupplierId, out Supplier? supplier) ? supplier.Name : "Fournisseur"),
                creditNoteNumero, ToUtc(supplierRefund.Date), supplierRefund.Mode, supplierRefund.Operateur, supplierRefund.Montant, supplierRefund.Reference,
                ResolveAccountName(supplierRefund.TreasuryAccountId, accountsById), ResolveUserName(supplierRefund.UserId, usersById));
            records.Add(Make("SupplierRefund", supplierRefund.Numero.Trim(), payload, false));
        }

        List<ScrapRecord> scrapRecords = await db.ScrapRecords.AsNoTracking()
            .Include(s => s.Product)
            .OrderBy(s => s.Id).ToListAsync(ct);
        foreach (ScrapRecord scrapRecord in scrapRecords)
        {
            // Scrap records have no number, so their key is built from content: the UTC date, a
            // product reference, the quantity and the reason.
            DateTime scrapDate = ToUtc(scrapRecord.Date);
            // The product reference falls back from Reference, to Name, to the product id written
            // with the invariant culture. For example, product 42 with neither loaded gives "42".
            string? productReference = scrapRecord.Product?.Reference ?? scrapRecord.Product?.Name ?? scrapRecord.ProductId.ToString(CultureInfo.InvariantCulture);
            string scrapKey = BuildScrapKey(scrapDate, productReference, scrapRecord.Quantite, scrapRecord.Motif);
            // The payload sends the raw Reference separately from the fallback used in the key. A
            // product matched by name or id therefore still arrives with a null reference.
            var payload = new ScrapRecordPayload(
                scrapDate, scrapRecord.Product?.Reference, scrapRecord.Product?.CodeBarre, scrapRecord.Product?.Name ?? "Article",
                scrapRecord.Quantite, scrapRecord.Motif, ResolveUserName(scrapRecord.UserId, usersById));
            records.Add(Make("ScrapRecord", scrapKey, payload, false));
        }

        List<RecurringOperation> recurringOperations = await db.RecurringOperations.AsNoTracking()
            .Include(r => r.Nature)
            .OrderBy(r => r.Id).ToListAsync(ct);
        foreach (RecurringOperation recurring in recurringOperations)
        {
            // Recurring operations without a label are skipped. They also never enter
            // currentRecurringKeys.
            if (string.IsNullOrWhiteSpace(recurring.Libelle))
            {
                continue;
            }

            // The key is derived from type, label, frequency, day of month and start date.
            // Changing any of these gives a different key.
            string key = BuildRecurringKey(recurring.Type, recurring.Libelle, recurring.Frequence, recurring.JourDuMois, recurring.DateDebut);
            // Every emitted key is also collected here, so the caller learns which recurring
            // operations currently exist on this side.
            currentRecurringKeys.Add(key);
            // Optional dates (end, last generation) are converted to UTC only when present and
            // stay null otherwise. Nature kind and label are null when no nature is loaded.
            var payload = new RecurringOperationPayload(
                recurring.Type, recurring.Libelle, recurring.Description, recurring.Nature?.Kind, recurring.Nature?.Libelle,
                ResolveAccountName(recurring.AccountId, accountsById), recurring.MontantTTC, recurring.TauxTVA, recurring.Exonere,
                recurring.TvaApplicable, recurring.ModePaiement, ResolveAccountName(recurring.TreasuryAccountId, accountsById),
                ResolveAccountName(recurring.DestinationAccountId, accountsById), recurring.TiersType, recurring.TiersNom,
                recurring.Frequence, recurring.JourDuMois, ToUtc(recurring.DateDebut), recurring.DateFin.HasValue ? ToUtc(recurring.DateFin.Value) : null,
                ToUtc(recurring.ProchaineEcheance), recurring.Actif, recurring.DerniereGeneration.HasValue ? ToUtc(recurring.DerniereGeneration.Value) : null,
                ResolveUserName(recurring.CreeParUserId, usersById), ToUtc(recurring.DateCreation));
            records.Add(Make("RecurringOperation", key, payload, false));
        }

        List<InventoryCount> inventoryCounts = await db.InventoryCounts.AsNoTracking()
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .AsSplitQuery().OrderBy(i => i.Id).ToListAsync(ct);
        foreach (InventoryCount inventoryCount in inventoryCounts)
        {
            // Inventory counts without a number are skipped because the number is the key.
            if (string.IsNullOrWhiteSpace(inventoryCount.Numero))
            {
                continue;
            }

            // The validator and the creator are both turned into names through usersById. Each
            // line's count date is converted only when it is set.
            var payload = new InventoryCountPayload(
                inventoryCount.Numero.Trim(), ToUtc(inventoryCount.DateOuverture), inventoryCount.Type, inventoryCount.Perimetre,
                inventoryCount.ComptageAveugle, inventoryCount.Statut, ResolveUserName(inventoryCount.UserId, usersById),
                inventoryCount.DateValidation.HasValue ? ToUtc(inventoryCount.DateValidation.Value) : null,
                ResolveUserName(inventoryCount.ValidePar, usersById), inventoryCount.Notes,
                inventoryCount.Lines.OrderBy(l => l.Id).Select(l => new InventoryCountLinePayload(
                    l.Product?.Reference, l.Product?.CodeBarre, l.Product?.Name ?? "Article", l.StockTheoriqueInstantane,
                    l.QuantiteComptee, l.DateComptage.HasValue ? ToUtc(l.DateComptage.Value) : null, l.Ecart, l.CoutUnitaire,
                    l.Commentaire, l.ARecompter)).ToList());
            records.Add(Make("InventoryCount", inventoryCount.Numero.Trim(), payload, false));
        }

        // Only the 1000 most recent movements are taken, newest first by date and then by Id.
        // Older movements are never part of this payload.
        List<StockMovement> stockMovements = await db.StockMovements.AsNoTracking()
            .Include(m => m.Product)
            .OrderByDescending(m => m.DateMouvement)
            .ThenByDescending(m => m.Id)
            .Take(1000)
            .ToListAsync(ct);
        // Only non-principal warehouses go into this map. A movement in the principal warehouse,
        // or in a warehouse that is not found, is sent with a null warehouse uid.
        Dictionary<int, string> warehouseUidById = await db.Warehouses
            .AsNoTracking()
            .Where(w => !w.EstPrincipal)
            .ToDictionaryAsync(w => w.Id, w => w.WarehouseUid, ct);
        // The capped set is reordered oldest first, so records are appended in chronological order
        // with Id as the tiebreak.
        foreach (StockMovement movement in stockMovements.OrderBy(m => m.DateMouvement).ThenBy(m => m.Id))
        {
            DateTime movementDate = ToUtc(movement.DateMouvement);
            // Uses the same product reference fallback as scrap records (Reference, then Name,
            // then the invariant id), but only for the key.
            string? productReference = movement.Product?.Reference ?? movement.Product?.Name ?? movement.ProductId.ToString(CultureInfo.InvariantCulture);
            // The key combines the UTC date, product reference, movement type, variation, source
            // number and resulting stock. Together these identify a movement without its local id.
            string key = BuildStockMovementKey(movementDate, productReference, movement.TypeMouvement, movement.Variation, movement.SourceNumero, movement.StockApres);
            var payload = new StockMovementPayload(
                movement.Product?.Reference, movement.Product?.CodeBarre, movement.Product?.Name ?? "Article", movementDate,
                movement.TypeMouvement, movement.Quantite, movement.PrixAchatUnitaire, movement.StockApres, movement.PumpApres,
                movement.Motif, movement.MotifCode, movement.Variation, movement.SourceType, movement.SourceNumero,
                ResolveUserName(movement.UserId, usersById),
                movement.WarehouseId.HasValue && warehouseUidById.TryGetValue(movement.WarehouseId.Value, out string? whUid) ? whUid : null);
            records.Add(Make("StockMovement", key, payload, false));
        }

        // Only the first settings row is read. When the table is empty, no AccountingSetting
        // record is sent.
        AccountingSetting? accountingSetting = await db.AccountingSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        if (accountingSetting != null)
        {
            var payload = new AccountingSettingPayload(
                accountingSetting.CompteClient, accountingSetting.CompteFournisseur, accountingSetting.CompteVentes,
                accountingSetting.CompteAchats, accountingSetting.CompteVentesServices, accountingSetting.CompteAchatsServices,
                accountingSetting.CompteVentesNonStockes, accountingSetting.CompteAchatsNonStockes, accountingSetting.CompteTvaCollectee,
                accountingSetting.CompteTvaDeductible, accountingSetting.CompteCaisse, accountingSetting.CompteBanque,
                accountingSetting.CompteMobileMoney, accountingSetting.CompteRetraitProprietaire, accountingSetting.CompteApportExploitant,
                accountingSetting.CompteAttenteDebiteur, accountingSetting.CompteAttenteCrediteur, accountingSetting.ComptePortsFactures,
                accountingSetting.CompteEmballagesConsignes, accountingSetting.CompteEscomptesAccordes, accountingSetting.CompteAvancesClients,
                accountingSetting.CompteAutresTaxes, accountingSetting.CompteDebours,
                accountingSetting.DateVerrouillage.HasValue ? ToUtc(accountingSetting.DateVerrouillage.Value) : null);
            // The fixed key "DEFAULT" means there is only ever one accounting settings record per
            // push.
            records.Add(Make("AccountingSetting", "DEFAULT", payload, false));
        }

        // Closures are ordered by closing date and then Id, so records are appended from the
        // oldest cut-off onward.
        List<PeriodClosure> closures = await db.PeriodClosures.AsNoTracking()
            .OrderBy(c => c.ClosedUntilDate).ThenBy(c => c.Id).ToListAsync(ct);
        foreach (PeriodClosure closure in closures)
        {
            // The key is the closing date as yyyyMMdd, a "|", and the trimmed integrity hash. A
            // closure without a hash gives a key that ends with "|".
            string key = $"{closure.ClosedUntilDate:yyyyMMdd}|{(closure.IntegrityHash ?? string.Empty).Trim()}";
            // The payload carries the hash untrimmed, with null replaced by an empty string. Only
            // the key uses the trimmed form.
            var payload = new PeriodClosurePayload(
                ToUtc(closure.ClosedUntilDate), closure.ClosedByUserName, closure.OriginDeviceCode, closure.OriginDeviceId,
                closure.OriginDeviceName, ToUtc(closure.ClosedAtUtc), closure.Motif, closure.SalesCount, closure.EntriesCount,
                closure.IntegrityHash ?? string.Empty);
            records.Add(Make("PeriodClosure", key, payload, false));
        }

        // Document settings are sent when this device is the principal, or when settings are
        // actually stored. A secondary device with nothing stored sends no record.
        if (isPrincipal || DocumentSettingsManager.HasStoredSettings(db))
        {
            // The signature image is read from the stored path as a pair of strings. When the
            // reader returns null, both signature fields in the payload are null.
            DocumentSettings documentSettings = DocumentSettingsManager.Load(db);
            (string, string)? signatureEncoded = CloudConfigurationService.ReadSignatureImageEncoded(documentSettings.SignatureImagePath);
            var payload = new DocumentSettingPayload(
                documentSettings.FactureTemplate, documentSettings.AvoirTemplate, documentSettings.DevisTemplate, documentSettings.BonLivraisonTemplate,
                documentSettings.BonCommandeTemplate, documentSettings.RecuPaiementTemplate, documentSettings.TicketCaisseTemplate, documentSettings.BonPreparationTemplate,
                documentSettings.FactureFormat, documentSettings.AvoirFormat, documentSettings.DevisFormat, documentSettings.BonLivraisonFormat, documentSettings.BonCommandeFormat,
                documentSettings.RecuPaiementFormat, documentSettings.TicketCaisseFormat, documentSettings.BonPreparationFormat, documentSettings.PrimaryColor,
                documentSettings.SecondaryColor, documentSettings.FontFamilyName, documentSettings.FontSizeOption, documentSettings.LogoPosition, documentSettings.LogoSize,
                documentSettings.Margins, documentSettings.TableStyle, documentSettings.EconomicPrinting, documentSettings.ApplyThemeToReports, documentSettings.ShowReference,
                documentSettings.ShowUnit, documentSettings.ShowUnitPrice, documentSettings.ShowDiscount, documentSettings.ShowVatRate, documentSettings.ShowSellerName,
                documentSettings.ShowCustomerNcc, documentSettings.ShowPaymentConditions, documentSettings.ShowAmountInWords, documentSettings.BankDetailsText,
                documentSettings.MobilePaymentText, documentSettings.ShowPaymentDetailsOnInvoices, documentSettings.ShowPaymentDetailsOnQuotes, documentSettings.LegalMentions,
                documentSettings.TicketThankYouMessage, documentSettings.QuoteMention, documentSettings.InvoiceGeneralMention, documentSettings.DocumentLanguage,
                documentSettings.LegalMentionsEn, documentSettings.TicketThankYouMessageEn, documentSettings.QuoteMentionEn, documentSettings.ShowDuplicateMention,
                documentSettings.DuplicateText, documentSettings.PrintDualCopiesOnInvoice, documentSettings.ShowWatermarkDraft, documentSettings.ShowWatermarkProforma,
                documentSettings.ShowWatermarkCancelled, documentSettings.ShowWatermarkPaid, documentSettings.ShowSignature, documentSettings.SignaturePosition,
                documentSettings.SignatureSize, signatureEncoded?.Item1, signatureEncoded?.Item2,
                documentSettings.LastModifiedUtc.HasValue ? ToUtc(documentSettings.LastModifiedUtc.Value) : null);
            // Fixed key "DEFAULT", the same as for accounting settings, with one document settings
            // record per push.
            records.Add(Make("DocumentSetting", "DEFAULT", payload, false));
        }
    }
}
