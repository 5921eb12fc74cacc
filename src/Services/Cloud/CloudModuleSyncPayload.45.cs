using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models.Enums;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    // ------------------------------------------------------------------
    // Pull (Admin → App) — Remboursement fournisseur reçu
    // ------------------------------------------------------------------
    // Un remboursement saisi sur un autre poste est ajouté localement
    // s'il n'existe pas déjà un remboursement de même Numero.
    // Fournisseur et compte de trésorerie sont résolus (ou créés)
    // localement, l'utilisateur est résolu par son nom.

    public static async Task<int> ApplyPulledSupplierRefundsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        // Suppliers and accounts are loaded once, before the loop, and handed to the
        // resolve-or-create helpers.
        var suppliers = await db.Suppliers.ToListAsync(ct);
        var accounts = await db.Accounts.ToListAsync(ct);
        // Users are only read to resolve names, so they are loaded without change tracking.
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        // Index par numéro des notes de crédit pour résoudre CreditNoteNumero.
        var creditNotes = await db.SupplierCreditNotes
            .AsNoTracking()
            .Where(c => c.Numero != null)
            .Select(c => new { c.Id, c.Numero })
            .ToListAsync(ct);
        // Credit note numbers are trimmed and matched ignoring case. If two notes share a number
        // after trimming, the first Id returned by the query wins. Notes with a null Numero are
        // filtered out by the query above, so the empty key only appears for blank numbers.
        var creditNotesByNumero = creditNotes
            .GroupBy(c => (c.Numero ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        // On ne re-crée pas un remboursement déjà connu localement,
        // on se base sur le Numero unique.
        var existingNumeros = (await db.SupplierRefundsReceived
            .AsNoTracking()
            .Select(r => r.Numero)
            .ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var added = 0;
        foreach (var record in records)
        {
            var payload = Deserialize<SupplierRefundPayload>(record.PayloadJson);
            if (payload is null || string.IsNullOrWhiteSpace(payload.Numero)) continue;
            var numero = payload.Numero.Trim();
            // The lookup ignores case, like the index it comes from. The number is added to the
            // set after each insert, so a repeated Numero later in the same batch is skipped too,
            // not only numbers already in the database.
            if (existingNumeros.Contains(numero)) continue;

            // The same in-memory supplier list is passed on every iteration instead of querying
            // per record. No supplier Id is passed, so resolution relies only on the name carried
            // in the payload.
            var supplier = await ResolveOrCreateSupplierAsync(db, suppliers, payload.SupplierName, null, ct);
            // An unknown or blank credit note number gives a null CreditNoteId. The refund is
            // still imported, just without the link to a note.
            var creditNoteId = string.IsNullOrWhiteSpace(payload.CreditNoteNumero)
                ? (int?)null
                : (creditNotesByNumero.TryGetValue(payload.CreditNoteNumero.Trim(), out var cnId) ? cnId : null);

            int? treasuryId = null;
            // A treasury account is looked up or created only when the payload names one.
            // Otherwise TreasuryAccountId stays null.
            if (!string.IsNullOrWhiteSpace(payload.TreasuryAccountNumero))
            {
                var account = await ResolveOrCreateAccountAsync(db, accounts, payload.TreasuryAccountNumero, "Trésorerie", ct);
                treasuryId = account.Id;
            }

            db.SupplierRefundsReceived.Add(new SupplierRefundReceived
            {
                Numero = numero,
                SupplierId = supplier.Id,
                CreditNoteId = creditNoteId,
                Date = payload.DateUtc.ToLocalTime(),
                Mode = payload.Mode,
                Operateur = payload.Operateur,
                Montant = payload.Montant,
                Reference = payload.Reference,
                TreasuryAccountId = treasuryId,
                UserId = ResolveUserId(users, null, payload.UserName)
            });
            // This keeps the duplicate check inside one batch. Without it, two pulled records with
            // the same Numero would both be added before the single save.
            existingNumeros.Add(numero);
            added++;
        }

        // All new refunds go in one save at the end. When nothing was added, SaveChangesAsync is
        // not called at all.
        if (added > 0) await db.SaveChangesAsync(ct);
        // The count covers refunds added in this call only. Skipped records, meaning invalid
        // payloads or known numbers, are not counted.
        return added;
    }

    // ------------------------------------------------------------------
    // Catalogue
    // ------------------------------------------------------------------

    public static async Task<(List<CloudCatalogModuleRecordPushDto> records,
        List<string> modules,
        List<string> devices,
        List<string> datasets)>
        BuildCatalogDeltaRecordsAsync(AppDbContext db, string deviceTag, bool isPrincipal, CancellationToken ct)
    {
        var records = new List<CloudCatalogModuleRecordPushDto>();
        var modules = new List<string>();
        var devices = new List<string>();
        var datasets = new List<string>();

        // Scope fiscal : restreint aux mouvements rattachés à l'exercice
        // (directement via FiscalYearId, sinon par la date).
        var scope = await BuildPulledCatalogScopeAsync(db, ct);

        // Reference tables are loaded once into dictionaries keyed by Id. Each row then resolves
        // names in memory instead of issuing a query per record.
        var fiscalYearsById = await db.FiscalYears
            .AsNoTracking().ToDictionaryAsync(f => f.Id, ct);
        var suppliersById = await db.Suppliers
            .AsNoTracking().ToDictionaryAsync(s => s.Id, ct);
        var usersById = await db.Users
            .AsNoTracking().ToDictionaryAsync(u => u.Id, ct);
        var accountsById = await db.Accounts
            .AsNoTracking().ToDictionaryAsync(a => a.Id, ct);
        var customersById = await db.Customers
            .AsNoTracking().ToDictionaryAsync(c => c.Id, ct);
        var cashSessionsById = await db.CashSessions
            .AsNoTracking().ToDictionaryAsync(cs => cs.Id, ct);
        var salesById = await db.Sales
            .AsNoTracking().ToDictionaryAsync(s => s.Id, ct);
        // Only sales that carry a fiscal invoice number are indexed. The "?? \"\"" only satisfies
        // the nullable type, since the query already excludes nulls.
        var invoiceNumeroBySaleId = await db.Sales
            .AsNoTracking()
            .Where(s => s.FiscalInvoiceNumber != null)
            .Select(s => new { s.Id, s.FiscalInvoiceNumber })
            .ToDictionaryAsync(s => s.Id,
                a => a.FiscalInvoiceNumber ?? "", ct);

        // OperationNatures globales (pas de scope exercice).
        foreach (var row in await db.OperationNatures.AsNoTracking().ToListAsync(ct))
        {
            records.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleKey = CloudSyncModuleKeys.UsefulCatalog,
                DatasetKey = "OperationNatures",
                EntityName = "OperationNature",
                EntityKey = nameof(OperationNature),
                EntityId = row.Id,
                Label = $"Nature: {row.TypeNature} / {row.Nature}",
                PayloadJson = JsonSerializer.Serialize(new
                {
                    id = row.Id, typeNature = row.TypeNature, nature = row.Nature,
                    isActive = row.IsActive
                }),
                Metadata = new Dictionary<string, object?>
                {
                    ["fiscalYearId"] = 0,
                    ["fiscalYearLabel"] = scope.FiscalYearLabel
                }
            });
        }

        // Rows with a FiscalYearId must match the scope exactly. Rows without one fall back to the
        // half-open period [PeriodStart, PeriodEnd). The same rule is used for expenses, refunds,
        // credit notes, journal entries and miscellaneous operations.
        var cashSessions = await db.CashSessions
            .Where(x => x.FiscalYearId == scope.FiscalYearId
                || (x.FiscalYearId == null && x.OpenDate >= scope.PeriodStart && x.OpenDate < scope.PeriodEnd))
            .ToListAsync(ct);
        foreach (var row in cashSessions)
        {
            // A null FiscalYearId is looked up as 0. That key is expected to be absent, so yr
            // stays null and the metadata fiscalYearId is sent as null.
            fiscalYearsById.TryGetValue(row.FiscalYearId ?? 0, out var yr);
            usersById.TryGetValue(row.UserId, out var u);
            records.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleKey = CloudSyncModuleKeys.UsefulCatalog,
                DatasetKey = "CashSessions",
                EntityName = "CashSession",
                EntityKey = nameof(CashSession),
                EntityId = row.Id,
                Label = $"Caisse {row.OpenDate:dd/MM/yyyy HH:mm}",
                LabelNum = row.Id == 0
                    ? SessionCard.BuildOpenNumero(scope.FiscalYearLabel)
                    : SessionCard.BuildClosedNumero(row.CloseDate ?? row.OpenDate, scope.FiscalYearLabel),
                LabelUser = u?.FullName ?? u?.Username,
                EntityDate = row.OpenDate,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    id = row.Id, openDate = row.OpenDate, closeDate = row.CloseDate,
                    openingCash = row.OpeningCash, cashSales = row.CashSales,
                    cardSales = row.CardSales, salesCount = row.SalesCount,
                    cashOut = row.CashOut, expectedFund = row.ExpectedFund,
                    realCash = row.RealCash, difference = row.Difference,
                    fictitiousSales = row.FictitiousSales,
                    fiscalYearId = row.FiscalYearId, fundClosedAtOpen = row.FundClosedAtOpen,
                    userName = u?.FullName ?? u?.Username
                }),
                Metadata = new Dictionary<string, object?>
                {
                    ["fiscalYearId"] = yr?.Id,
                    ["fiscalYearLabel"] = scope.FiscalYearLabel
                }
            });
        }

        // This loads the scope's fiscal year record so its start and end dates can drive the
        // purchase order date filter.
        var fiscalYear = await db.FiscalYears.AsNoTracking().FirstOrDefaultAsync(f => f.Id == scope.FiscalYearId, ct);
        // Purchase orders are matched on the scope's year Id, or on the dates of that year's
        // record. EndDate.AddDays(1) with a strict "<" keeps the whole last day: an end date of
        // 31/12 admits any time before 01/01 of the next year. When the year record is missing,
        // only the Id test applies. Unlike the other datasets, orders that already belong to
        // another year can still match here by date.
        var purchaseOrders = await db.PurchaseOrders.AsNoTracking()
            .Where(x => x.FiscalYearId == scope.FiscalYearId
                || (fiscalYear != null && x.Date >= fiscalYear.StartDate && x.Date < fiscalYear.EndDate.AddDays(1)))
            .ToListAsync(ct);
        foreach (var row in purchaseOrders)
        {
            // A purchase order's FiscalYearId is used directly, with no fallback to 0. This means
            // the property is always set for orders.
            fiscalYearsById.TryGetValue(row.FiscalYearId, out var yr);
            suppliersById.TryGetValue(row.SupplierId, out var s);
            usersById.TryGetValue(row.UserId, out var u);
            records.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleKey = CloudSyncModuleKeys.UsefulCatalog,
                DatasetKey = CloudSyncDatasetKeys.PurchaseOrders,
                EntityName = "PurchaseOrder",
                EntityKey = nameof(PurchaseOrder),
                EntityId = row.Id,
                Label = string.IsNullOrWhiteSpace(row.Number) ? $"Appro {row.Date:dd/MM/yyyy}" : row.Number,
                LabelNum = row.Number,
                LabelUser = u?.FullName ?? u?.Username,
                LabelStakeholder = s?.Name,
                EntityDate = row.Date,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    id = row.Id, number = row.Number, supplierName = s?.Name,
                    date = row.Date, status = row.Status, totalAmount = row.TotalAmount,
                    paidAmount = row.PaidAmount, fiscalYearId = row.FiscalYearId,
                    userName = u?.FullName ?? u?.Username
                }),
                Metadata = new Dictionary<string, object?>
                {
                    ["fiscalYearId"] = yr?.Id,
                    ["fiscalYearLabel"] = scope.FiscalYearLabel
                }
            });
        }

        var expenses = await db.Expenses.AsNoTracking()
            .Where(x => x.FiscalYearId == scope.FiscalYearId
                || (x.FiscalYearId == null && x.Date >= scope.PeriodStart && x.Date < scope.PeriodEnd))
            .ToListAsync(ct);
        var natures = await db.OperationNatures.AsNoTracking()
            .Select(n => new { n.Id, n.Nature, n.TypeNature })
            .ToDictionaryAsync(n => n.Id, a => (nature: a.Nature, type: a.TypeNature), ct);
        foreach (var row in expenses)
        {
            fiscalYearsById.TryGetValue(row.FiscalYearId ?? 0, out var yr);
            (string nature, string type) natureInfo = natures.TryGetValue(row.OperationNatureId, out var foundNature) ? foundNature : ("", "");
            usersById.TryGetValue(row.UserId, out var u);
            records.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleKey = CloudSyncModuleKeys.UsefulCatalog,
                DatasetKey = CloudSyncDatasetKeys.Expenses,
                EntityName = "Expense",
                EntityKey = nameof(Expense),
                EntityId = row.Id,
                Label = $"Dépense {row.Reference}",
                LabelUser = u?.FullName ?? u?.Username,
                LabelRs = natureInfo.nature,
                EntityDate = row.Date,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    id = row.Id, date = row.Date, reference = row.Reference,
                    libelle = row.Libelle, montant = row.Montant,
                    operationNatureId = row.OperationNatureId, natureName = natureInfo.nature,
                    typeNature = natureInfo.type, operateur = row.Operateur,
                    userName = u?.FullName ?? u?.Username,
                    fiscalYearId = yr?.Id ?? 0,
                    cashSessionId = row.CashSessionId
                }),
                Metadata = new Dictionary<string, object?>
                {
                    ["fiscalYearId"] = yr?.Id,
                    ["fiscalYearLabel"] = scope.FiscalYearLabel
                }
            });
        }

        // Remboursements fournisseurs reçus.
        var supplierRefundsReceived = await db.SupplierRefundsReceived
            .Where(x => x.FiscalYearId == scope.FiscalYearId
                || (x.FiscalYearId == null
                    && x.Date >= scope.PeriodStart
                    && x.Date < scope.PeriodEnd))
            .AsNoTracking()
            .ToListAsync(ct);
        var creditNotesById = await db.SupplierCreditNotes
            .AsNoTracking()
            .ToDictionaryAsync(c => c.Id, ct);
        // Only years with a positive Id are kept, sorted by start date. These are the candidate
        // years used to attribute a document's date to an exercise.
        var definiteFiscalYears = fiscalYearsById.Values
            .Where(f => f.Id > 0)
            .OrderBy(f => f.StartDate)
            .ToList();
        foreach (var row in supplierRefundsReceived)
        {
            fiscalYearsById.TryGetValue(row.FiscalYearId ?? 0, out var yr);
            suppliersById.TryGetValue(row.SupplierId, out var s);
            (string? cnNumero, string? cnFyLabel) creditNoteInfo = row.CreditNoteId.HasValue && creditNotesById.TryGetValue(row.CreditNoteId.Value, out var creditNote)
                ? (creditNote.Numero, creditNote.FiscalYearLabel)
                : (null, null);
            // A missing treasury account is looked up as 0, so acc stays null and the payload's
            // treasuryAccountNumero is null.
            accountsById.TryGetValue((int)(row.TreasuryAccountId ?? 0), out var acc);
            usersById.TryGetValue(row.UserId ?? 0, out var u);
            var warnings = new System.Collections.Generic.List<string>();
            // The credit note's year label is passed both as the source label and as the refund
            // label. Any warnings are collected in a list that is rebuilt for each row.
            var dateAttr = LabelNumberingService.ResolveDocumentDateFiscalYear(
                SessionDocumentType.SupplierRefundReceived, row, scope.FiscalYearLabel,
                definiteFiscalYears, fiscalYearsById, creditNoteInfo.cnFyLabel, refundCreditNoteFyLabel: creditNoteInfo.cnFyLabel, warnings: warnings);
            var attributions = LabelNumberingService.ResolveCatalogDocumentNumerotationAttributions(
                SessionDocumentType.SupplierRefundReceived, row, scope.FiscalYearLabel,
                definiteFiscalYears, fiscalYearsById,
                sessionFyLabel: scope.FiscalYearLabel,
                sourceCreditNoteFyLabel: creditNoteInfo.cnFyLabel, refundCreditNoteFyLabel: creditNoteInfo.cnFyLabel);
            records.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleKey = CloudSyncModuleKeys.UsefulCatalog,
                DatasetKey = "SupplierRefundsReceived",
                EntityName = "SupplierRefundReceived",
                EntityKey = nameof(SupplierRefundReceived),
                EntityId = row.Id,
                Label = $"Remboursement fournisseur: {row.Numero}",
                LabelNum = row.Numero,
                LabelUser = u?.FullName ?? u?.Username,
                LabelStakeholder = s?.Name,
                EntityDate = row.Date,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    id = row.Id,
                    numero = row.Numero,
                    supplierName = s?.Name,
                    creditNoteNumero = creditNoteInfo.cnNumero,
                    date = row.Date,
                    mode = row.Mode,
                    operateur = row.Operateur,
                    montant = row.Montant,
                    reference = row.Reference,
                    treasuryAccountNumero = acc?.Numero,
                    fiscalYearId = row.FiscalYearId,
                    userName = u?.FullName ?? u?.Username,
                    deviceTag
                }),
                Metadata = new Dictionary<string, object?>
                {
                    ["fiscalYearId"] = yr?.Id,
                    ["fiscalYearLabel"] = scope.FiscalYearLabel,
                    ["dateFiscalYearLabel"] = dateAttr.Label,
                    ["dateFiscalYearWarningCode"] = dateAttr.WarningCode,
                    ["attributions"] = attributions
                }
            });
        }

        // A payment belongs to the scope in this order of precedence: its own FiscalYearId, then
        // its cash session's year, then its sale's year, and finally its payment date. The date
        // test is used only when the payment has no year, no cash session, and no sale year.
        var payments = await db.Payments.AsNoTracking()
            .Where(x => x.FiscalYearId == scope.FiscalYearId
                || x.CashSession!.FiscalYearId == scope.FiscalYearId
                || (x.FiscalYearId == null && x.CashSessionId == null && x.Sale!.FiscalYearId == scope.FiscalYearId)
                || (x.FiscalYearId == null && x.CashSessionId == null && x.Sale!.FiscalYearId == null && x.PaymentDate >= scope.PeriodStart && x.PaymentDate < scope.PeriodEnd))
            .ToListAsync(ct);
        foreach (var row in payments)
        {
            // The year is resolved with the same precedence as the query: payment, then cash
            // session, then sale. A final 0 finds no entry, which leaves the metadata year null.
            fiscalYearsById.TryGetValue(row.FiscalYearId ?? row.CashSession?.FiscalYearId ?? row.Sale?.FiscalYearId ?? 0, out var yr);
            cashSessionsById.TryGetValue(row.CashSessionId ?? 0, out var cs);
            salesById.TryGetValue(row.SaleId ?? 0, out var sale);
            usersById.TryGetValue(row.UserId, out var u);
            records.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleKey = CloudSyncModuleKeys.UsefulCatalog,
                DatasetKey = CloudSyncDatasetKeys.Payments,
                EntityName = "Payment",
                EntityKey = nameof(Payment),
                EntityId = row.Id,
                Label = $"Paiement {row.Amount:C0}",
                LabelNum = invoiceNumeroBySaleId.TryGetValue(row.SaleId ?? 0, out var num) ? num : null,
                LabelUser = u?.FullName ?? u?.Username,
                LabelStakeholder = sale is null ? null : row.SaleId.ToString(),
                EntityDate = row.PaymentDate,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    id = row.Id, fiscalYearId = row.FiscalYearId,
                    cashSessionId = row.CashSessionId, saleId = row.SaleId,
                    paymentDate = row.PaymentDate, reference = row.Reference,
                    mode = row.Mode, amount = row.Amount,
                    typePaiement = row.TypePaiement, amountDonne = row.AmountDonne,
                    firstPaymentMode = row.FirstPaymentMode, firstTypePaiement = row.FirstTypePaiement,
                    firstReference = row.FirstReference, firstAmountGiven = row.FirstAmountGiven,
                    firstPaymentAt = row.FirstPaymentAt, secondReference = row.SecondReference,
                    secondAmountGiven = row.SecondAmountGiven, secondPaymentAt = row.SecondPaymentAt,
                    refundReference = row.RefundReference, refundDate = row.RefundDate,
                    refundAmount = row.RefundAmount, refundReason = row.RefundReason,
                    operateur = row.Operateur, fictif = row.Fictif,
                    fictifManuel = row.FictifManuel, userName = u?.FullName ?? u?.Username
                }),
                Metadata = new Dictionary<string, object?>
                {
                    ["fiscalYearId"] = yr?.Id,
                    ["fiscalYearLabel"] = scope.FiscalYearLabel
                }
            });
        }

        var creditNotes = await db.SupplierCreditNotes.AsNoTracking()
            .Where(x => x.FiscalYearId == scope.FiscalYearId
                || (x.FiscalYearId == null && x.Date >= scope.PeriodStart && x.Date < scope.PeriodEnd))
            .ToListAsync(ct);
        foreach (var row in creditNotes)
        {
            fiscalYearsById.TryGetValue(row.FiscalYearId ?? 0, out var yr);
            suppliersById.TryGetValue(row.SupplierId, out var s);
            usersById.TryGetValue(row.UserId, out var u);
            var warnings = new System.Collections.Generic.List<string>();
            // Credit notes have no linked note, so no note labels are passed when resolving the
            // date attribution.
            var dateAttr = LabelNumberingService.ResolveDocumentDateFiscalYear(
                SessionDocumentType.SupplierCreditNote, row, scope.FiscalYearLabel,
                definiteFiscalYears, fiscalYearsById, warnings: warnings);
            var attributions = LabelNumberingService.ResolveCatalogDocumentNumerotationAttributions(
                SessionDocumentType.SupplierCreditNote, row, scope.FiscalYearLabel,
                definiteFiscalYears, fiscalYearsById,
                sourceNoteFyLabel: scope.FiscalYearLabel);
            records.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleKey = CloudSyncModuleKeys.UsefulCatalog,
                DatasetKey = CloudSyncDatasetKeys.SupplierCreditNotes,
                EntityName = "SupplierCreditNote",
                EntityKey = nameof(SupplierCreditNote),
                EntityId = row.Id,
                Label = string.IsNullOrWhiteSpace(row.Numero) ? $"Avoir {row.Date:dd/MM/yyyy}" : row.Numero,
                LabelNum = row.Numero,
                LabelUser = u?.FullName ?? u?.Username,
                LabelStakeholder = s?.Name,
                EntityDate = row.Date,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    id = row.Id, fiscalYearId = row.FiscalYearId,
                    numero = row.Numero, date = row.Date,
                    amount = row.TotalAmount, remainingAmount = row.RemainingAmount,
                    status = row.Status, motif = row.Motif,
                    supplierName = s?.Name, userName = u?.FullName ?? u?.Username
                }),
                Metadata = new Dictionary<string, object?>
                {
                    ["fiscalYearId"] = yr?.Id,
                    ["fiscalYearLabel"] = scope.FiscalYearLabel,
                    ["dateFiscalYearLabel"] = dateAttr.Label,
                    ["dateFiscalYearWarningCode"] = dateAttr.WarningCode,
                    ["attributions"] = attributions
                }
            });
        }

        var journal = await db.JournalEntries.AsNoTracking()
            .Where(x => x.FiscalYearId == scope.FiscalYearId
                || (x.FiscalYearId == null && x.Date >= scope.PeriodStart && x.Date < scope.PeriodEnd))
            .ToListAsync(ct);
        foreach (var row in journal)
        {
            fiscalYearsById.TryGetValue(row.FiscalYearId ?? 0, out var yr);
            accountsById.TryGetValue(row.CreditAccountId, out var creditAcc);
            // DebitAccountId can be null while CreditAccountId cannot. A missing debit account
            // leaves both the stakeholder label and debitAccount null.
            accountsById.TryGetValue(row.DebitAccountId ?? 0, out var debitAcc);
            usersById.TryGetValue(row.UserId, out var u);
            records.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleKey = CloudSyncModuleKeys.UsefulCatalog,
                DatasetKey = CloudSyncDatasetKeys.JournalEntries,
                EntityName = "JournalEntry",
                EntityKey = nameof(JournalEntry),
                EntityId = row.Id,
                Label = $"Ecriture {row.Piece}",
                LabelNum = string.IsNullOrWhiteSpace(row.Piece) ? null : row.Piece,
                LabelUser = u?.FullName ?? u?.Username,
                LabelStakeholder = debitAcc?.LibLet,
                LabelRs = creditAcc?.Numero,
                EntityDate = row.Date,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    id = row.Id, fiscalYearId = row.FiscalYearId,
                    date = row.Date, piece = row.Piece, libelle = row.Libelle,
                    montant = row.Montant, libreDebit = row.LibreDebit,
                    debitAccount = debitAcc?.Numero, creditAccount = creditAcc?.Numero,
                    userName = u?.FullName ?? u?.Username,
                    nature = (int)row.Nature
                }),
                Metadata = new Dictionary<string, object?>
                {
                    ["fiscalYearId"] = yr?.Id,
                    ["fiscalYearLabel"] = scope.FiscalYearLabel
                }
            });
        }

        var miscOps = await db.MiscOperations.AsNoTracking()
            .Where(x => x.FiscalYearId == scope.FiscalYearId
                || (x.FiscalYearId == null && x.Date >= scope.PeriodStart && x.Date < scope.PeriodEnd))
            .ToListAsync(ct);
        foreach (var row in miscOps)
        {
            fiscalYearsById.TryGetValue(row.FiscalYearId ?? 0, out var yr);
            // Either account may be absent. A null Id is looked up as 0, which yields null account
            // numbers in the payload.
            accountsById.TryGetValue(row.CreditAccountId ?? 0, out var creditAcc);
            accountsById.TryGetValue(row.DebitAccountId ?? 0, out var debitAcc);
            usersById.TryGetValue(row.UserId, out var u);
            records.Add(new CloudCatalogModuleRecordPushDto
            {
                ModuleKey = CloudSyncModuleKeys.UsefulCatalog,
                DatasetKey = CloudSyncDatasetKeys.MiscOperations,
                EntityName = "MiscOperation",
                EntityKey = nameof(MiscOperation),
                EntityId = row.Id,
                Label = string.IsNullOrWhiteSpace(row.Reference) ? $"Op {row.Date:dd/MM/yyyy}" : row.Reference,
                LabelNum = row.Reference,
                LabelUser = u?.FullName ?? u?.Username,
                LabelRs = (int)row.Nature == 0 ? row.MiscNature : ((int)row.Nature == 1 ? "Enc" : "Dec"),
                EntityDate = row.Date,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    id = row.Id, fiscalYearId = row.FiscalYearId,
                    date = row.Date, reference = row.Reference,
                    libelle = row.Libelle, nature = (int)row.Nature,
                    miscNature = row.MiscNature, montant = row.Montant,
                    debitAccount = debitAcc?.Numero, creditAccount = creditAcc?.Numero,
                    operateur = row.Operateur, userName = u?.FullName ?? u?.Username
                }),
                Metadata = new Dictionary<string, object?>
                {
                    ["fiscalYearId"] = yr?.Id,
                    ["fiscalYearLabel"] = scope.FiscalYearLabel
                }
            });
        }

        // The records list holds one entry per row of every dataset above, in the order those
        // datasets were read.
        return (records, modules, devices, datasets);
    }
}
