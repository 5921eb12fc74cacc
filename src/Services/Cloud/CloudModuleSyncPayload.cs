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
    /// Construit la liste des enregistrements locaux à pousser vers le cloud.
    /// </summary>
    public static async System.Threading.Tasks.Task<(
        List<CloudCatalogModuleRecordPushDto> Records,
        List<string> PushedSaleNumbers,
        List<string> PushedCreditNoteNumbers,
        List<string> PushedPurchaseOrderNumbers)> BuildLocalModuleRecordsAsync(
            AppDbContext db, string deviceTag, bool isPrincipal = true, CancellationToken ct = default)
    {
        // Records are appended in module order: accounts, years and natures come before the
        // documents that refer to them.
        var result = new List<CloudCatalogModuleRecordPushDto>();
        var pushedSaleNumbers = new List<string>();
        var pushedCreditNoteNumbers = new List<string>();
        var pushedPurchaseOrderNumbers = new List<string>();

        // 1. Account (Comptes)
        var accounts = await db.Accounts.ToListAsync(ct);
        foreach (var a in accounts)
        {
            result.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleType = "Account",
                ExternalCode = a.Numero,
                DocumentNumber = a.Numero,
                DocumentDateUtc = DateTime.UtcNow,
                OriginDevice = deviceTag,
                PayloadJson = JsonSerializer.Serialize(new AccountPayload
                {
                    Numero = a.Numero,
                    Libelle = a.Libelle,
                    Classe = a.Classe,
                    SensNormal = a.SensNormal,
                    Type = a.Type,
                    NumeroCompteExterne = a.NumeroCompteExterne,
                    Actif = a.Actif,
                    EstSysteme = a.EstSysteme
                })
            });
        }

        // 2. FiscalYear
        var years = await db.FiscalYears.ToListAsync(ct);
        foreach (var fy in years)
        {
            result.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleType = "FiscalYear",
                ExternalCode = fy.Libelle,
                DocumentNumber = fy.Libelle,
                DocumentDateUtc = fy.DateDebut.ToUniversalTime(),
                OriginDevice = deviceTag,
                PayloadJson = JsonSerializer.Serialize(new FiscalYearPayload
                {
                    Libelle = fy.Libelle,
                    DateDebutUtc = fy.DateDebut.ToUniversalTime(),
                    DateFinUtc = fy.DateFin.ToUniversalTime(),
                    Statut = fy.Statut,
                    DateClotureUtc = fy.DateCloture?.ToUniversalTime(),
                    StockFinalCloture = fy.StockFinalCloture,
                    ResultatCloture = fy.ResultatCloture,
                    MotifAjustementStock = fy.MotifAjustementStock
                })
            });
        }

        // 3. OperationNature
        var natures = await db.OperationNatures.ToListAsync(ct);
        foreach (var nature in natures)
        {
            // This runs one query per nature. A missing account yields empty number and label.
            var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == nature.AccountId, ct);
            string accountNumero = account?.Numero ?? string.Empty;
            string accountLibelle = account?.Libelle ?? string.Empty;

            result.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleType = "OperationNature",
                ExternalCode = $"{nature.Kind}|{nature.Libelle}",
                DocumentNumber = nature.Kind,
                DocumentDateUtc = DateTime.UtcNow,
                OriginDevice = deviceTag,
                PayloadJson = JsonSerializer.Serialize(new OperationNaturePayload
                {
                    Libelle = nature.Libelle,
                    Kind = nature.Kind,
                    AccountNumero = accountNumero,
                    AccountLibelle = accountLibelle,
                    TvaParDefaut = nature.TvaParDefaut,
                    Actif = nature.Actif,
                    Ordre = nature.Ordre,
                    CompteAVerifier = nature.CompteAVerifier
                })
            });
        }

        // 4. Expense (Depenses avec EcritureComptable)
        var expenses = await db.Expenses
            .Where(e => e.EcritureComptableId != null)
            .ToListAsync(ct);

        var entryIds = expenses.Select(e => e.EcritureComptableId!.Value).ToList();
        var entries = await db.JournalEntries.Where(j => entryIds.Contains(j.Id)).ToListAsync(ct);
        var lines = await db.JournalLines.Where(l => entryIds.Contains(l.JournalEntryId)).ToListAsync(ct);

        foreach (var exp in expenses)
        {
            // The query above already keeps only expenses with an entry. This check only narrows
            // the nullable id for the lookup below.
            if (exp.EcritureComptableId == null) continue;
            var journal = entries.FirstOrDefault(e => e.Id == exp.EcritureComptableId);
            // An expense whose linked journal entry can no longer be found is not pushed at all.
            if (journal == null) continue;

            var pushLines = lines.Where(l => l.JournalEntryId == journal.Id).Select(l => new JournalEntryLinePayload
            {
                CompteNumero = l.Compte,
                Libelle = l.Libelle,
                Debit = l.Debit,
                Credit = l.Credit,
                Tva = l.Tva
            }).ToList();

            result.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleType = "Expense",
                ExternalCode = $"EXP-{exp.Id}",
                DocumentNumber = exp.Numero,
                DocumentDateUtc = exp.Date.ToUniversalTime(),
                OriginDevice = deviceTag,
                IsDeleted = exp.IsDeleted,
                PayloadJson = JsonSerializer.Serialize(new ExpensePayload
                {
                    Numero = exp.Numero,
                    Date = exp.Date,
                    Objet = exp.Objet,
                    HT = exp.HT,
                    TVA = exp.TVA,
                    TTC = exp.TTC,
                    Categorie = exp.Categorie,
                    PieceJointePath = exp.PieceJointePath,
                    IsDeleted = exp.IsDeleted,
                    Journal = new JournalEntryPayload
                    {
                        NumeroPiece = journal.NumeroPiece,
                        Date = journal.Date,
                        Journal = journal.Journal,
                        Libelle = journal.Libelle,
                        Lignes = pushLines
                    }
                })
            });
        }

        // 5. MiscOperation
        var miscOps = await db.MiscOperations.ToListAsync(ct);
        if (miscOps.Count > 0)
        {
            var miscOpIds = miscOps.Select(m => m.Id).ToList();
            var miscEntries = await db.JournalEntries
                .Where(e => e.MiscOperationId != null && miscOpIds.Contains((int)e.MiscOperationId))
                .ToListAsync(ct);
            var miscEntryIds = miscEntries.Select(e => e.Id).ToList();
            var miscEntryLines = await db.JournalLines
                .Where(l => miscEntryIds.Contains(l.JournalEntryId))
                .ToListAsync(ct);

            foreach (var op in miscOps)
            {
                CloudMiscOperationEntryPayload? entryPayload = null;
                var opEntries = miscEntries.Where(e => e.MiscOperationId == op.Id).ToList();
                if (opEntries.Count > 0)
                {
                    // When several entries point to the same operation, only the first one loaded
                    // is sent.
                    var linkedEntry = opEntries[0];
                    var linkedLines = miscEntryLines
                        .Where(l => l.JournalEntryId == linkedEntry.Id)
                        .Select(l => new JournalEntryLinePayload
                        {
                            CompteNumero = l.Compte,
                            Libelle     = l.Libelle,
                            Debit       = l.Debit,
                            Credit      = l.Credit,
                            Tva         = l.Tva
                        }).ToList();
                    entryPayload = new CloudMiscOperationEntryPayload
                    {
                        NumeroPiece = linkedEntry.NumeroPiece,
                        Date = linkedEntry.Date,
                        Journal = linkedEntry.Journal,
                        Libelle = linkedEntry.Libelle,
                        Reference = linkedEntry.Reference,
                        Lignes = linkedLines
                    };
                }

                result.Add(new CloudCatalogModuleRecordPushDto
                {
                    ModuleType = "MiscOperation",
                    ExternalCode = op.Id.ToString(),
                    DocumentNumber = op.Numero,
                    DocumentDateUtc = op.Date.ToUniversalTime(),
                    OriginDevice = deviceTag,
                    IsDeleted = op.IsDeleted,
                    PayloadJson = JsonSerializer.Serialize(new MiscOperationPayload
                    {
                        Numero = op.Numero,
                        Date = op.Date,
                        Nature = op.Nature,
                        OperationNatureLibelle = op.OperationNatureLibelle,
                        OperationNatureKind = op.OperationNatureKind,
                        JournalCode = op.JournalCode,
                        Description = op.Description,
                        Montant = op.Montant,
                        ModePaiement = op.ModePaiement,
                        CompteContrepartieNumero = op.CompteContrepartieNumero,
                        CompteContrepartieLibelle = op.CompteContrepartieLibelle,
                        Statut = op.Statut,
                        DateValidation = op.DateValidation,
                        PieceJointePath = op.PieceJointePath,
                        IsDeleted = op.IsDeleted,
                        Lignes = op.Lignes ?? string.Empty,
                        EcritureComptable = entryPayload
                    })
                });
            }
        }

        // 6. PurchaseOrder (Achats avec Fournisseur via CompteAuxiliaire)
        var orders = await db.PurchaseOrders.ToListAsync(ct);
        if (orders.Count > 0)
        {
            var orderIds = orders.Select(o => o.Id).ToList();
            var suppliers = await db.Suppliers.Where(s => orders.Select(o => o.SupplierId).Contains(s.Id)).ToListAsync(ct);
            var supName = suppliers.ToDictionary(s => s.Id, s => s.Nom);

            var items = await db.PurchaseOrderItems.Where(i => orderIds.Contains(i.PurchaseOrderId)).ToListAsync(ct);

            // Load journal entries linked to purchase orders (direct link)
            var poEntries = await db.JournalEntries
                .Where(e => e.PurchaseOrderId != null && orderIds.Select(id => (int?)id).Contains(e.PurchaseOrderId))
                .ToListAsync(ct);
            var poEntryIds = poEntries.Select(e => e.Id).ToList();
            var poEntryLines = await db.JournalLines
                .Where(l => poEntryIds.Contains(l.JournalEntryId))
                .ToListAsync(ct);

            foreach (var o in orders)
            {
                // An order whose supplier row is missing is sent under this placeholder name.
                var supNom = supName.ContainsKey(o.SupplierId) ? supName[o.SupplierId] : "Fournisseur Inconnu";
                var payItems = items.Where(i => i.PurchaseOrderId == o.Id).Select(i => new PurchaseOrderItemPayload
                {
                    ProduitNom = i.ProduitNom,
                    ProduitReference = string.IsNullOrWhiteSpace(i.ProduitReference)
                        ? FindProductReference(db, i.ProduitId)
                        : i.ProduitReference,
                    Quantite = i.Quantite,
                    PrixUnitaireHT = i.PrixUnitaireHT,
                    TVA = i.TVA
                }).ToList();

                // Build FullJournalEntry for the linked entry (if any)
                CloudPurchaseJournalEntryPayload? journalPayload = null;
                // Only the first journal entry linked to the order is sent.
                var linkedEntry = poEntries.FirstOrDefault(e => e.PurchaseOrderId == o.Id);
                if (linkedEntry != null)
                {
                    var linkedLines = poEntryLines.Where(l => l.JournalEntryId == linkedEntry.Id)
                        .Select(l => new JournalEntryLinePayload
                        {
                            CompteNumero = l.Compte,
                            Libelle = l.Libelle,
                            Debit = l.Debit,
                            Credit = l.Credit,
                            Tva = l.Tva
                        }).ToList();
                    journalPayload = new CloudPurchaseJournalEntryPayload
                    {
                        NumeroPiece = linkedEntry.NumeroPiece,
                        Date = linkedEntry.Date,
                        Journal = linkedEntry.Journal,
                        Libelle = linkedEntry.Libelle,
                        Reference = linkedEntry.Reference,
                        Lignes = linkedLines
                    };
                }

                result.Add(new CloudCatalogModuleRecordPushDto
                {
                    ModuleType = "PurchaseOrder",
                    ExternalCode = o.Id.ToString(),
                    DocumentNumber = o.Numero,
                    DocumentDateUtc = o.Date.ToUniversalTime(),
                    OriginDevice = deviceTag,
                    IsDeleted = o.IsDeleted,
                    PayloadJson = JsonSerializer.Serialize(new PurchaseOrderPayload
                    {
                        Numero = o.Numero,
                        Date = o.Date,
                        SupplierName = supNom,
                        HT = o.HT,
                        TVA = o.TVA,
                        TTC = o.TTC,
                        ModePaiement = o.ModePaiement,
                        NumeroFactureFournisseur = o.NumeroFactureFournisseur,
                        IsDeleted = o.IsDeleted,
                        Items = payItems,
                        PurchaseJournal = journalPayload
                    })
                });

                // Pushed document numbers are collected only on a non-principal device. A
                // principal device always returns empty lists.
                if (!isPrincipal)
                    pushedPurchaseOrderNumbers.Add(o.Numero);
            }
        }

        // 6b. CashSession (sessions de caisse éditées — totaux réels)
        var cashSessions = await db.CashSessions
            .Where(s => s.EditedBy != null && s.EditedOnUtc != null)
            .ToListAsync(ct);
        // Only cash sessions carrying both an editor and an edit time are pushed, so untouched
        // sessions never leave the device.
        foreach (var s in cashSessions)
        {
            // The session keeps the device that owns it as its origin. The current device tag is
            // used only when no owner was recorded.
            var ownerTag = s.OwnerDevice ?? deviceTag;

            result.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleType = "CashSession",
                ExternalCode = s.SessionNumber,
                DocumentNumber = s.SessionNumber,
                DocumentDateUtc = s.OpeningDate.ToUniversalTime(),
                OriginDevice = ownerTag,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    sessionNumber = s.SessionNumber,
                    cashierName   = s.CashierName,
                    openingDate   = s.OpeningDate.ToUniversalTime(),
                    closingDate   = s.ClosingDate?.ToUniversalTime(),
                    openingBalance = s.OpeningBalance,
                    closingBalance = s.ClosingBalance,
                    status        = s.Status,
                    notes         = s.Notes,
                    ownerDevice   = ownerTag,
                    editedByDevice = s.EditedByDevice,
                    editedOnUtc    = s.EditedOnUtc?.ToUniversalTime(),
                    editedBy       = s.EditedBy,
                    editionReason  = s.EditionReason,
                    // Payment breakdown — essential for cross-device display
                    totalCashSales  = s.TotalCashSales,
                    totalCardSales  = s.TotalCardSales,
                    totalCheckSales = s.TotalCheckSales,
                    totalOtherSales = s.TotalOtherSales,
                    totalRefunds    = s.TotalRefunds,
                    totalCashIn     = s.TotalCashIn,
                    totalCashOut    = s.TotalCashOut
                })
            });
        }

        // The first matching rule wins, so the order of checks matters. For example "CARTE
        // ESPECES" maps to cash because cash is tested first. Text is matched as substrings of the
        // trimmed upper-case value. Unrecognised text is sent back upper-cased rather than
        // dropped. Null or blank input returns null.
        static string? NormPayment(string? pm)
        {
            if (string.IsNullOrWhiteSpace(pm)) return null;
            var up = pm.Trim().ToUpperInvariant();
            if (up.Contains("ESP") || up.Contains("CASH") || up.Contains("LIQUIDE")) return CloudSyncService.PaymentCashCode;
            if (up.Contains("CARTE") || up.Contains("CB")) return CloudSyncService.PaymentCardCode;
            if (up.Contains("CHEQUE") || up.Contains("CHEQ")) return CloudSyncService.PaymentCheckCode;
            if (up.Contains("VIREMENT") || up.Contains("TRANSFER")) return CloudSyncService.PaymentTransferCode;
            if (up.Contains("AVOIR") || up.Contains("ACOMPTE") || up.Contains("CREDIT")) return CloudSyncService.PaymentCreditCode;
            if (up.Contains("MOBILE") || up.Contains("WAVE") || up.Contains("ORANGE") || up.Contains("OM")) return CloudSyncService.PaymentMobileCode;
            return up;
        }

        // 7. Sales (ventes avec client + lignes produit + écriture comptable associée)
        var sales = await db.Sales.ToListAsync(ct);
        if (sales.Count > 0)
        {
            var saleIds = sales.Select(s => s.Id).ToList();
            var customers = await db.Customers.Where(c => sales.Select(s => s.CustomerId).Contains(c.Id)).ToListAsync(ct);
            var custName = customers.ToDictionary(c => c.Id, c => c.Nom);

            var saleItems = await db.SaleItems.Where(i => saleIds.Contains(i.SaleId)).ToListAsync(ct);
            var paymentLedger = await db.CustomerPayments.Where(p => saleIds.Contains(p.SaleId)).ToListAsync(ct);

            // Journal entries linked to sales
            var saleEntries = await db.JournalEntries
                .Where(e => e.SaleId != null && saleIds.Select(id => (int?)id).Contains(e.SaleId))
                .ToListAsync(ct);
            var saleEntryIds = saleEntries.Select(e => e.Id).ToList();
            var saleEntryLines = await db.JournalLines
                .Where(l => saleEntryIds.Contains(l.JournalEntryId))
                .ToListAsync(ct);

            foreach (var s in sales)
            {
                // A sale whose customer row is missing is sent under this placeholder name.
                var cNom = custName.ContainsKey(s.CustomerId) ? custName[s.CustomerId] : "Client Inconnu";
                var soldItems = saleItems.Where(i => i.SaleId == s.Id).Select(i => new SaleItemPayload
                {
                    ProductId = i.ProductId,
                    ProduitNom = i.ProduitNom,
                    Reference = string.IsNullOrWhiteSpace(i.Reference)
                        ? FindProductReference(db, i.ProductId)
                        : i.Reference,
                    Quantite = i.Quantite,
                    PrixUnitaireHT = i.PrixUnitaireHT,
                    TVA = i.TVA
                }).ToList();
                var pays = paymentLedger.Where(p => p.SaleId == s.Id).Select(p => new CloudCustomerPaymentPayload
                {
                    PaymentNumber = p.PaymentNumber,
                    Date = p.Date,
                    Montant = p.Montant,
                    ModePaiement = NormPayment(p.ModePaiement) ?? CloudSyncService.PaymentCashCode,
                    NumeroReglement = p.NumeroReglement,
                    Observation = p.Observation
                }).ToList();

                // Build FullJournalEntry for the linked entry (if any)
                CloudSaleJournalEntryPayload? journalPayload = null;
                // Only the first journal entry linked to the sale is sent.
                var linkedEntry = saleEntries.FirstOrDefault(e => e.SaleId == s.Id);
                if (linkedEntry != null)
                {
                    var linkedLines = saleEntryLines.Where(l => l.JournalEntryId == linkedEntry.Id)
                        .Select(l => new JournalEntryLinePayload
                        {
                            CompteNumero = l.Compte,
                            Libelle = l.Libelle,
                            Debit = l.Debit,
                            Credit = l.Credit,
                            Tva = l.Tva
                        }).ToList();
                    journalPayload = new CloudSaleJournalEntryPayload
                    {
                        NumeroPiece = linkedEntry.NumeroPiece,
                        Date = linkedEntry.Date,
                        Journal = linkedEntry.Journal,
                        Libelle = linkedEntry.Libelle,
                        Reference = linkedEntry.Reference,
                        Lignes = linkedLines
                    };
                }

                result.Add(new CloudCatalogModuleRecordPushDto
                {
                    ModuleType = "Sale",
                    ExternalCode = s.Id.ToString(),
                    DocumentNumber = s.Numero,
                    DocumentDateUtc = s.Date.ToUniversalTime(),
                    OriginDevice = deviceTag,
                    IsDeleted = s.IsDeleted,
                    PayloadJson = JsonSerializer.Serialize(new SalePayload
                    {
                        Numero = s.Numero,
                        Date = s.Date,
                        CustomerName = cNom,
                        RemiseGlobale = s.RemiseGlobale,
                        HT = s.HT,
                        TVA = s.TVA,
                        TTC = s.TTC,
                        ModePaiement = NormPayment(s.ModePaiement),
                        IsDeleted = s.IsDeleted,
                        Items = soldItems,
                        CustomerPayments = pays,
                        SaleJournal = journalPayload
                    })
                });

                // Sales with a blank number are pushed but not listed. Purchase orders and credit
                // notes are listed even when their number is blank.
                if (!isPrincipal && !string.IsNullOrWhiteSpace(s.Numero))
                    pushedSaleNumbers.Add(s.Numero);
            }
        }

        // 8. CreditNote / Avoir
        var cns = await db.CreditNotes.ToListAsync(ct);
        if (cns.Count > 0)
        {
            var cnIds = cns.Select(c => c.Id).ToList();
            var customers = await db.Customers.Where(c => cns.Select(c => c.CustomerId).Contains(c.Id)).ToListAsync(ct);
            var custName = customers.ToDictionary(c => c.Id, c => c.Nom);

            var cnItems = await db.CreditNoteItems.Where(i => cnIds.Contains(i.CreditNoteId)).ToListAsync(ct);

            foreach (var c in cns)
            {
                // A credit note whose customer row is missing is sent under this placeholder name.
                var cNom = custName.ContainsKey(c.CustomerId) ? custName[c.CustomerId] : "Client Inconnu";
                var payItems = cnItems.Where(i => i.CreditNoteId == c.Id).Select(i => new CreditNoteItemPayload
                {
                    ProductId = i.ProductId,
                    ProduitNom = i.ProduitNom,
                    Quantite = i.Quantite,
                    PrixUnitaireHT = i.PrixUnitaireHT,
                    TVA = i.TVA
                }).ToList();

                result.Add(new CloudCatalogModuleRecordPushDto
                {
                    ModuleType = "CreditNote",
                    ExternalCode = c.Id.ToString(),
                    DocumentNumber = c.Numero,
                    DocumentDateUtc = c.Date.ToUniversalTime(),
                    OriginDevice = deviceTag,
                    IsDeleted = c.IsDeleted,
                    PayloadJson = JsonSerializer.Serialize(new CreditNotePayload
                    {
                        Numero = c.Numero,
                        Date = c.Date,
                        CustomerName = cNom,
                        HT = c.HT,
                        TVA = c.TVA,
                        TTC = c.TTC,
                        Montant = c.Montant,
                        Utilise = c.Utilise,
                        Type = c.Type,
                        ReferenceVenteOrigine = c.ReferenceVenteOrigine,
                        Motif = c.Motif,
                        UsageType = c.UsageType,
                        EstUtilise = c.EstUtilise,
                        IsDeleted = c.IsDeleted,
                        Items = payItems
                    })
                });

                if (!isPrincipal)
                    pushedCreditNoteNumbers.Add(c.Numero);
            }
        }

        // Customer payments are pushed as their own records as well as inside each sale payload.
        // This covers payments whose sale is not pushed with them.
        var customerPayments = await db.CustomerPayments.ToListAsync(ct);
        if (customerPayments.Count > 0)
        {
            var customerPaymentSaleIds = customerPayments.Select(p => p.SaleId).Distinct().ToList();
            var customerPaymentSales = await db.Sales.Where(s => customerPaymentSaleIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, ct);
            foreach (var p in customerPayments)
            {
                // A payment whose sale no longer exists is still pushed, with an empty sale
                // number.
                customerPaymentSales.TryGetValue(p.SaleId, out var sale);
                result.Add(new CloudCatalogModuleRecordPushDto
                {
                    ModuleType = "CustomerPayment",
                    ExternalCode = p.Id.ToString(),
                    DocumentNumber = p.PaymentNumber,
                    DocumentDateUtc = p.Date.ToUniversalTime(),
                    OriginDevice = deviceTag,
                    PayloadJson = JsonSerializer.Serialize(new CloudCustomerPaymentPayload
                    {
                        PaymentNumber = p.PaymentNumber,
                        Date = p.Date,
                        Montant = p.Montant,
                        ModePaiement = NormPayment(p.ModePaiement) ?? CloudSyncService.PaymentCashCode,
                        NumeroReglement = p.NumeroReglement,
                        Observation = p.Observation,
                        CustomerExternalCode = p.CustomerId.ToString(),
                        SaleNumero = sale?.Numero ?? string.Empty
                    })
                });
            }
        }

        var supplierPayments = await db.SupplierPayments.ToListAsync(ct);
        if (supplierPayments.Count > 0)
        {
            var supplierPaymentOrderIds = supplierPayments.Select(p => p.PurchaseOrderId).Distinct().ToList();
            var supplierPaymentOrders = await db.PurchaseOrders.Where(o => supplierPaymentOrderIds.Contains(o.Id)).ToDictionaryAsync(o => o.Id, ct);
            var paymentSupplierIds = supplierPaymentOrders.Values.Select(o => o.SupplierId).Distinct().ToList();
            var supName = await db.Suppliers.Where(s => paymentSupplierIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Nom, ct);
            foreach (var p in supplierPayments)
            {
                // A payment whose order is missing is still pushed, with empty order number,
                // auxiliary code and supplier name.
                supplierPaymentOrders.TryGetValue(p.PurchaseOrderId, out var order);
                result.Add(new CloudCatalogModuleRecordPushDto
                {
                    ModuleType = "SupplierPayment",
                    ExternalCode = p.Id.ToString(),
                    DocumentNumber = p.PaymentNumber,
                    DocumentDateUtc = p.Date.ToUniversalTime(),
                    OriginDevice = deviceTag,
                    PayloadJson = JsonSerializer.Serialize(new CloudSupplierPaymentPayload
                    {
                        PaymentNumber = p.PaymentNumber,
                        Date = p.Date,
                        Montant = p.Montant,
                        ModePaiement = NormPayment(p.ModePaiement) ?? CloudSyncService.PaymentCashCode,
                        NumeroReglement = p.NumeroReglement ?? string.Empty,
                        Observation = p.Observation ?? string.Empty,
                        SupplierExternalCode = p.SupplierId.ToString(),
                        SupplierAuxiliaryCode = order?.CompteAuxiliaire ?? string.Empty,
                        SupplierName = order != null && supName.TryGetValue(order.SupplierId, out var supName2) ? supName2 : string.Empty,
                        PurchaseOrderNumero = order?.Numero ?? string.Empty
                    })
                });
            }
        }

        var supplierCreditNotes = await db.SupplierCreditNotes.ToListAsync(ct);
        if (supplierCreditNotes.Count > 0)
        {
            var supplierIds = supplierCreditNotes.Select(c => c.SupplierId).Distinct().ToList();
            var suppliers = await db.Suppliers.Where(s => supplierIds.Contains(s.Id)).ToListAsync(ct);
            var supName3 = suppliers.ToDictionary(s => s.Id, s => s.Nom);
            foreach (var c in supplierCreditNotes)
            {
                result.Add(new CloudCatalogModuleRecordPushDto
                {
                    ModuleType = "SupplierCreditNote",
                    ExternalCode = c.Id.ToString(),
                    DocumentNumber = c.Numero,
                    DocumentDateUtc = c.Date.ToUniversalTime(),
                    OriginDevice = deviceTag,
                    IsDeleted = c.IsDeleted,
                    PayloadJson = JsonSerializer.Serialize(new CloudSupplierCreditNotePayload
                    {
                        Numero = c.Numero,
                        Date = c.Date,
                        SupplierName = supName3.TryGetValue(c.SupplierId, out var sn) ? sn : string.Empty,
                        Montant = c.Montant,
                        Utilise = c.Utilise,
                        Type = c.Type,
                        ReferenceAchatOrigine = c.ReferenceAchatOrigine,
                        Motif = c.Motif,
                        UsageType = c.UsageType,
                        EstUtilise = c.EstUtilise,
                        IsDeleted = c.IsDeleted
                    })
                });
            }
        }

        var supplierRefunds = await db.SupplierRefunds.ToListAsync(ct);
        if (supplierRefunds.Count > 0)
        {
            var supplierIds = supplierRefunds.Select(r => r.SupplierId).Distinct().ToList();
            var suppliers2 = await db.Suppliers.Where(s => supplierIds.Contains(s.Id)).ToListAsync(ct);
            var supName4 = suppliers2.ToDictionary(s => s.Id, s => s.Nom);
            foreach (var r in supplierRefunds)
            {
                result.Add(new CloudCatalogModuleRecordPushDto
                {
                    ModuleType = "SupplierRefund",
                    ExternalCode = r.Id.ToString(),
                    DocumentNumber = r.RefundNumber,
                    DocumentDateUtc = r.Date.ToUniversalTime(),
                    OriginDevice = deviceTag,
                    PayloadJson = JsonSerializer.Serialize(new CloudSupplierRefundPayload
                    {
                        RefundNumber = r.RefundNumber,
                        PaymentNumber = r.PaymentNumber,
                        Date = r.Date,
                        Montant = r.Montant,
                        ModePaiement = NormPayment(r.ModePaiement) ?? CloudSyncService.PaymentCashCode,
                        CompteBancaireNumero = r.CompteBancaireNumero ?? string.Empty,
                        CompteBancaireLibelle = r.CompteBancaireLibelle ?? string.Empty,
                        NumeroReglement = r.NumeroReglement ?? string.Empty,
                        Observation = r.Observation ?? string.Empty,
                        SupplierName = supName4.TryGetValue(r.SupplierId, out var sn2) ? sn2 : string.Empty,
                        SupplierAuxiliaryCode = r.CompteAuxiliaire ?? string.Empty
                    })
                });
            }
        }

        // Extra and POS records are appended after all modules built here, and the pushed-number
        // lists are not extended by them.
        result.AddRange(await BuildExtraLocalModuleRecordsAsync(db, deviceTag, isPrincipal, ct));
        result.AddRange(await BuildPosLocalModuleRecordsAsync(db, deviceTag, isPrincipal, ct));
        return (result, pushedSaleNumbers, pushedCreditNoteNumbers, pushedPurchaseOrderNumbers);
    }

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
        // Each counter feeds one slot of the returned stats.
        int accounting = 0, misc = 0, cash = 0;

        // Ordre : Accounts → FiscalYears
        var accountRecords = allRecords.Where(r => r.ModuleType == "Account" && !r.IsDeleted).ToList();
        // Accounts come first because operation natures resolve their account by number, and
        // fiscal years come before natures. Sessions last do not depend on the others here.
        if (accountRecords.Count > 0) accounting += await ApplyAccountsAsync(db, accountRecords, ct);

        var fyRecords = allRecords.Where(r => r.ModuleType == "FiscalYear" && !r.IsDeleted).ToList();
        if (fyRecords.Count > 0) accounting += await ApplyFiscalYearsAsync(db, fyRecords, ct);

        var opNatureRecords = allRecords.Where(r => r.ModuleType == "OperationNature" && !r.IsDeleted).ToList();
        if (opNatureRecords.Count > 0) misc += await ApplyOperationNaturesAsync(db, opNatureRecords, ct);

        var cashSessionRecords = allRecords.Where(r => r.ModuleType == "CashSession" && !r.IsDeleted).ToList();
        if (cashSessionRecords.Count > 0) cash += await ApplyCashSessionsAsync(db, cashSessionRecords, ct);

        // Only the cash, accounting and misc slots are filled. The other counters stay zero so the
        // caller can add the stats of each phase together.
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
        int purchases = 0, cash = 0, accounting = 0, misc = 0, creditNotes = 0;

        // Ordre respecté : Achats/Expenses avant MiscOps, avant Ecritures
        var poRecords = allRecords.Where(r => r.ModuleType == "PurchaseOrder" && !r.IsDeleted).ToList();
        // Purchases are applied before supplier payments, which are matched to their orders.
        if (poRecords.Count > 0) purchases += await ApplyPurchaseOrdersAsync(db, poRecords, ct);

        var expRecords = allRecords.Where(r => r.ModuleType == "Expense" && !r.IsDeleted).ToList();
        if (expRecords.Count > 0) purchases += await ApplyExpensesAsync(db, expRecords, ct);

        var miscOps = allRecords.Where(r => r.ModuleType == "MiscOperation").ToList();
        // Misc operations are taken without filtering on IsDeleted, so deleted ones also reach
        // ApplyMiscOperationsAsync. The same list is reused for linking after journal entries.
        if (miscOps.Count > 0) misc += await ApplyMiscOperationsAsync(db, miscOps, ct);
        var supplierPayments = allRecords.Where(r => r.ModuleType == "SupplierPayment" && !r.IsDeleted).ToList();
        if (supplierPayments.Count > 0) purchases += await ApplySupplierPaymentsAsync(db, supplierPayments, ct);

        var cns = allRecords.Where(r => r.ModuleType == "CreditNote" && !r.IsDeleted).ToList();
        // Credit notes and customer payments are applied before vouchers are recomputed further
        // down.
        if (cns.Count > 0) creditNotes += await ApplyCreditNotesAsync(db, cns, ct);
        var customerPayments = allRecords.Where(r => r.ModuleType == "CustomerPayment" && !r.IsDeleted).ToList();
        if (customerPayments.Count > 0) cash += await ApplyCustomerPaymentsAsync(db, customerPayments, ct);

        var jeRecords = allRecords.Where(r => r.ModuleType == "JournalEntry" && !r.IsDeleted).ToList();
        if (jeRecords.Count > 0)
        {
            accounting += await ApplyJournalEntriesAsync(db, jeRecords, ct);
            // Linking runs only after journal entries were applied in this pull, so the entries
            // referenced by misc operations exist locally by then.
            if (miscOps.Count > 0)
                await LinkMiscOperationEntriesAsync(db, miscOps, ct);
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
        if (fiscalRecords.Count > 0) misc += await ApplyFiscalRecordsAsync(db, fiscalRecords, ct);

        // The extra and POS phases run after the fiscal records and before media. Their stats are
        // added to this phase's result.
        var extraStats = await ApplyExtraPostSalePhaseAsync(db, allRecords, ct);
        var posStats = await ApplyPosPostSalePhaseAsync(db, allRecords, ct);

        // Médias
        var mediaRecords = allRecords.Where(r => r.ModuleType == "MediaRef" && !r.IsDeleted).ToList();
        if (mediaRecords.Count > 0) misc += await ApplyMediaRecordsAsync(db, mediaRecords, ct);

        // Customer vouchers are recomputed only when this pull brought credit notes or customer
        // payments. preserveExistingUsage keeps the usage already recorded locally.
        if (cns.Count > 0 || customerPayments.Count > 0)
            await DoublePaymentDetectionService.RecomputeCustomerVouchersAsync(db, ct, preserveExistingUsage: true);

        // Supplier credits are recomputed when supplier payments arrived, or when any supplier
        // credit note or refund record is present, including deleted ones.
        if (supplierPayments.Count > 0 ||
            allRecords.Any(r => r.ModuleType == "SupplierCreditNote" || r.ModuleType == "SupplierRefund"))
            await DoublePaymentDetectionService.RecomputeSupplierCreditsAsync(db, ct, preserveExistingUsage: true);

        return new CloudModuleApplyStats(purchases, cash, accounting, misc, creditNotes, 0, false, 0, false) + extraStats + posStats;
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────
    private static async System.Threading.Tasks.Task<int> ApplyAccountsAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        var existing = await db.Accounts.ToListAsync(ct);
        // Local accounts are keyed by trimmed number, ignoring case. If several local rows share a
        // number, only the first one is ever updated from the cloud. Blank numbers are left out
        // and can never match.
        var existingMap = existing.Where(a => !string.IsNullOrWhiteSpace(a.Numero)).GroupBy(a => a.Numero.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        int applied = 0;
        foreach (var r in records)
        {
            var dto = Deserialize<AccountPayload>(r.PayloadJson);
            if (dto == null || string.IsNullOrWhiteSpace(dto.Numero)) continue;
            var numero = dto.Numero.Trim();
            // Only the label, type, external number and active flag follow the cloud. Class,
            // normal side and the system flag of an existing account are never changed here.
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
                // A class outside 1 to 7, including the default 0, is worked out from the account
                // number instead.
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
                // Registering the new account in the map makes a repeated number later in the same
                // batch update this account rather than insert it twice.
                existingMap[numero] = newAcc;
                applied++;
            }
        }
        // All accounts are saved in one call before fiscal years and natures are applied.
        // ResolveOrCreateAccountAsync in the nature phase then sees them in the database.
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
            // The dates were sent as UTC and are turned back into local calendar days before
            // comparing. This matches how DateDebut and DateFin are stored, with the time of day
            // dropped.
            var start = dto.DateDebutUtc.ToLocalTime().Date;
            var end = dto.DateFinUtc.ToLocalTime().Date;
            // A year is matched first by its start and end days, then by its trimmed label
            // ignoring case. A renamed year with the same dates still merges into the local one
            // instead of becoming a duplicate.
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
                // The new year is added to the working list, so a later record in the same batch
                // with the same dates or label updates it instead of adding a second row.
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
                    // DateCloture is not part of this comparison. A cloud record that differs only
                    // by its closing date changes nothing, and the date is only rewritten when one
                    // of the four compared fields also differs.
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
        var accounts = await db.Accounts.ToListAsync(ct);
        var existing = await db.OperationNatures.ToListAsync(ct);
        int applied = 0;
        foreach (var r in records)
        {
            var dto = Deserialize<OperationNaturePayload>(r.PayloadJson);
            // Natures with no account number are skipped. The push side sends an empty number when
            // the linked account is missing, so such natures never reach another device.
            if (dto == null || string.IsNullOrWhiteSpace(dto.Libelle) || string.IsNullOrWhiteSpace(dto.AccountNumero)) continue;

            // The account is resolved, and possibly created, before the nature is looked up. A
            // pulled nature can therefore add an account even when the nature itself is unchanged.
            var account = await ResolveOrCreateAccountAsync(db, accounts, dto.AccountNumero, dto.Libelle, ct);
            // Kind plus trimmed label, ignoring case, identify a nature. This matches the
            // "Kind|Libelle" ExternalCode used when pushing.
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
                // Added to the working list so a duplicate in the same batch updates this entry
                // instead of inserting a second one.
                existing.Add(nature);
                applied++;
            }
            else if (nature.AccountId != account.Id || nature.TvaParDefaut != dto.TvaParDefaut ||
                     nature.Actif != dto.Actif || nature.CompteAVerifier != dto.CompteAVerifier)
            {
                nature.AccountId = account.Id;
                nature.TvaParDefaut = dto.TvaParDefaut;
                nature.Actif = dto.Actif;
                nature.CompteAVerifier = dto.CompteAVerifier;
                applied++;
            }
        }

        if (applied > 0)
            await db.SaveChangesAsync(ct);

        return applied;
    }
}
