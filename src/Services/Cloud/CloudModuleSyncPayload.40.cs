/*
 * Applies a batch of pulled cloud records to the local database and returns how many records were
 * read and applied. It first loads the local accounts, natures, users, customers, suppliers,
 * recurring operations and misc operations into lists or dictionaries, and loads every allocation
 * into the change tracker. It then upserts each record by its entity key into those collections,
 * so a later record in the same batch finds an entity that an earlier one added. The helper
 * methods either copy fields onto an existing row or, through EF property metadata, merge values
 * onto it. Nothing reaches the database until the single save at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud
{
    internal static partial class CloudModuleSyncPayload
    {
        /// <summary>
        /// The records list must not be null, because the loop reads it directly. Any exception
        /// before the final save leaves the database unchanged by this call, although the context
        /// still tracks the pending changes.
        /// </summary>
        public static async Task<int> ApplyAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
        {
            // IgnoreQueryFilters includes rows hidden by global query filters, so an incoming key
            // matches such a row and updates it instead of adding a second row with the same code.
            var accounts = await db.Accounts.IgnoreQueryFilters().ToListAsync(ct);
            var natures = await db.OperationNatures.IgnoreQueryFilters().ToListAsync(ct);
            var users = await db.Users.IgnoreQueryFilters().ToListAsync(ct);
            var customers = await db.Customers.IgnoreQueryFilters().ToListAsync(ct);
            var suppliers = await db.Suppliers.IgnoreQueryFilters().ToListAsync(ct);
            // Recurring operations are loaded with query filters applied and keyed by Key.
            // ToDictionary throws if two loaded rows share the same Key.
            var recurring = (await db.RecurringOperations.ToListAsync(ct)).ToDictionary(x => x.Key, x => x);
            // Rows are grouped by the stable operation key, and only the first row of each group
            // is kept. Local rows that produce the same stable key therefore count as one entry,
            // and later updates land on that first row.
            var misc = (await db.MiscOperations.IgnoreQueryFilters().ToListAsync(ct))
                .GroupBy(x => CloudStableEntityKey.MiscOperationKey(x))
                .Select(g => g.First())
                .ToDictionary(x => CloudStableEntityKey.MiscOperationKey(x), x => x);
            // Allocations are only brought into the change tracker here. The allocation branch
            // searches db.MiscOperationAllocations.Local, so without this load, stored allocations
            // would not be found and would be added again.
            await db.MiscOperationAllocations.IgnoreQueryFilters().LoadAsync(ct);

            // The counter goes up once per record that deserialised and went through its branch,
            // whether it inserted a row or updated one. It does not count rows that actually
            // changed.
            int applied = 0;
            foreach (var record in records)
            {
                // Settings and backup metadata records are not handled here, so they are skipped
                // and not counted.
                if (record.EntityType == CloudEntityType.DatabaseSettings || record.EntityType == CloudEntityType.BackupMetadata)
                    continue;

                // The entity key becomes the Code or Key of the local row, so a record with a
                // blank key cannot be matched and is skipped.
                if (string.IsNullOrWhiteSpace(record.EntityKey))
                    continue;

                // Entity types without a case fall through the switch with no effect and are not
                // counted.
                switch (record.EntityType)
                {
                    case CloudEntityType.Account:
                        // This overload of TryRead fills a new instance. The record's key then
                        // overwrites Code, so the envelope key, not the payload, decides which row
                        // is matched.
                        var incomingAccount = new Account();
                        if (CloudSyncJson.TryRead(record, a => a.Account, incomingAccount))
                        {
                            incomingAccount.Code = record.EntityKey;
                            // A newly added account goes into both the DbSet and the local list. A
                            // second record with the same key later in the batch therefore updates
                            // it instead of adding a duplicate.
                            var existingAccount = account(accounts, record.EntityKey);
                            if (existingAccount == null)
                            {
                                db.Accounts.Add(incomingAccount);
                                accounts.Add(incomingAccount);
                            }
                            else
                            {
                                // copyAccount leaves Code and Id untouched, so only the data
                                // fields of the existing row change.
                                copyAccount(existingAccount, incomingAccount);
                            }
                            applied++;
                        }
                        break;

                    case CloudEntityType.OperationNature:
                        // If a row matches, merge copies the incoming values onto the tracked
                        // entity and returns it. upsert then finds that same object and puts it
                        // back into the same list slot, so nothing else changes. If no row
                        // matches, merge returns the incoming object, and upsert adds it to the
                        // DbSet and to the list.
                        if (CloudSyncJson.TryRead(record, a => a.OperationNature, out var nature) && nature != null)
                        {
                            // Code is set before merge so that the Code copied onto an existing
                            // row equals the record key.
                            nature.Code = record.EntityKey;
                            upsert(natures, x => x.Code == record.EntityKey, merge(db, natures, x => x.Code == record.EntityKey, nature), x => db.OperationNatures.Add(x));
                            applied++;
                        }
                        break;

                    case CloudEntityType.User:
                        // Users follow the same merge-then-upsert pattern, keyed by Code.
                        if (CloudSyncJson.TryRead(record, a => a.User, out var user) && user != null)
                        {
                            user.Code = record.EntityKey;
                            upsert(users, x => x.Code == record.EntityKey, merge(db, users, x => x.Code == record.EntityKey, user), x => db.Users.Add(x));
                            applied++;
                        }
                        break;

                    case CloudEntityType.Customer:
                        // Customers follow the same merge-then-upsert pattern, keyed by Code.
                        if (CloudSyncJson.TryRead(record, a => a.Customer, out var customer) && customer != null)
                        {
                            customer.Code = record.EntityKey;
                            upsert(customers, x => x.Code == record.EntityKey, merge(db, customers, x => x.Code == record.EntityKey, customer), x => db.Customers.Add(x));
                            applied++;
                        }
                        break;

                    case CloudEntityType.Supplier:
                        // Suppliers follow the same merge-then-upsert pattern, keyed by Code.
                        if (CloudSyncJson.TryRead(record, a => a.Supplier, out var supplier) && supplier != null)
                        {
                            supplier.Code = record.EntityKey;
                            upsert(suppliers, x => x.Code == record.EntityKey, merge(db, suppliers, x => x.Code == record.EntityKey, supplier), x => db.Suppliers.Add(x));
                            applied++;
                        }
                        break;

                    case CloudEntityType.RecurringOperation:
                        // Recurring operations follow the account pattern, but the lookup goes
                        // through the dictionary keyed by Key.
                        var rec = new RecurringOperation();
                        if (CloudSyncJson.TryRead(record, a => a.RecurringOperation, rec))
                        {
                            rec.Key = record.EntityKey;
                            var existing = recurring.TryGetValue(record.EntityKey, out var oldRec) ? oldRec : null;
                            if (existing == null)
                            {
                                db.RecurringOperations.Add(rec);
                                // The dictionary entry is written at once so a repeated key later
                                // in the batch updates this new row.
                                recurring[record.EntityKey] = rec;
                            }
                            else
                            {
                                copyRecurring(existing, rec);
                            }
                            applied++;
                        }
                        break;

                    case CloudEntityType.MiscOperation:
                        var operation = new MiscOperation();
                        if (CloudSyncJson.TryRead(record, a => a.MiscOperation, operation))
                        {
                            // The legacy key is built from the cheque number, issuer, amount and
                            // cash-in date. When the record key differs from it, rows whose stable
                            // key equals the legacy key are removed. The query runs through
                            // AsEnumerable because MiscOperationKey is a C# method, so the whole
                            // table is read and filtered in memory.
                            var legacyKey = CloudStableEntityKey.MiscLegacyKey(operation.ChequeNumero, operation.Emetteur, operation.Montant, operation.DateEncaissement);
                            if (record.EntityKey != legacyKey)
                                db.MiscOperations.RemoveRange(db.MiscOperations.IgnoreQueryFilters().AsEnumerable().Where(m => CloudStableEntityKey.MiscOperationKey(m) == legacyKey));
                            // The lookup uses the record key, which is the same stable key that
                            // built the misc dictionary at the start.
                            var existingOperation = misc.TryGetValue(record.EntityKey, out var oldOperation) ? oldOperation : null;
                            if (existingOperation == null)
                            {
                                db.MiscOperations.Add(operation);
                                misc[record.EntityKey] = operation;
                            }
                            else
                            {
                                copyMisc(existingOperation, operation);
                            }
                            applied++;
                        }
                        break;

                    case CloudEntityType.MiscAllocation:
                        // An allocation carries its parent operation as an embedded object. The
                        // parent is found by that object's stable key among the known misc
                        // operations.
                        if (CloudSyncJson.TryRead(record, a => a.MiscAllocation, out MiscOperationAllocation allocation) && allocation != null)
                        {
                            var parentKey = CloudStableEntityKey.MiscOperationKey(allocation.MiscOperation);
                            var parent = misc.TryGetValue(parentKey, out var value) ? value : null;
                            if (parent == null)
                            {
                                // When the parent is unknown, a stub parent is built from the
                                // embedded values. A missing text becomes "", a missing amount
                                // becomes 0 and a missing date becomes today, and the time part of
                                // the date is dropped. LastCloudModified falls back to the
                                // record's UpdatedAtUtc.
                                parent = new MiscOperation
                                {
                                    ChequeNumero = allocation.MiscOperation?.ChequeNumero ?? "",
                                    Emetteur = allocation.MiscOperation?.Emetteur ?? "",
                                    Montant = allocation.MiscOperation?.Montant ?? 0,
                                    DateEncaissement = allocation.MiscOperation?.DateEncaissement.Date ?? DateTime.Today,
                                    Beneficiaire = allocation.MiscOperation?.Beneficiaire,
                                    Reference = allocation.MiscOperation?.Reference,
                                    Commentaire = allocation.MiscOperation?.Commentaire,
                                    LastCloudModified = allocation.MiscOperation?.LastCloudModified ?? record.UpdatedAtUtc
                                };
                                db.MiscOperations.Add(parent);
                                // The stub is stored under the parent key so that later
                                // allocations of the same operation in this batch attach to it and
                                // do not create another stub.
                                misc[parentKey] = parent;
                            }

                            var childKey = CloudStableEntityKey.MiscAllocationKey(allocation);
                            // Stored allocations were loaded into the context at the start, so
                            // searching the tracked entities also matches those from the database.
                            // Both the allocation key and the parent key must match. A child with
                            // no parent navigation is compared as if it belonged to the current
                            // parent.
                            var child = db.MiscOperationAllocations.Local
                                .FirstOrDefault(a => CloudStableEntityKey.MiscAllocationKey(a) == childKey &&
                                                     CloudStableEntityKey.MiscOperationKey(a.MiscOperation ?? parent) == parentKey)
                                ?? new MiscOperationAllocation { MiscOperation = parent };
                            // Id 0 means the row has not been saved yet, so the new child is added
                            // to the context. An unsaved child found in Local is passed to Add
                            // again, which keeps it in the Added state.
                            if (child.Id == 0) db.MiscOperationAllocations.Add(child);

                            // The account is resolved by code from the loaded list, which includes
                            // accounts added earlier in this batch. A missing or blank code gives
                            // null.
                            var allocationAccount = account(accounts, allocation.Account?.Code);
                            child.Account = allocationAccount;
                            // The foreign key is set only when the account is null or already
                            // saved. An account added earlier in this batch still has Id 0, so
                            // only the navigation is set, and EF fills AccountId from it on save.
                            if (allocationAccount == null || allocationAccount.Id != 0) child.AccountId = allocationAccount?.Id;
                            child.AccountCode = allocation.AccountCode;
                            child.NatureCode = allocation.NatureCode;
                            child.Categorie = allocation.Categorie;
                            child.Montant = allocation.Montant;
                            child.Margin = allocation.Margin;
                            child.Commentaire = allocation.Commentaire;
                            child.Progress = allocation.Progress;
                            child.Earnings = allocation.Earnings;
                            child.Destination = allocation.Destination;
                            child.IsFullyPaid = allocation.IsFullyPaid;
                            child.PaidAmount = allocation.PaidAmount;
                            child.CustomerCode = allocation.CustomerCode;
                            child.LegacyECheanceClientOperationId = allocation.LegacyECheanceClientOperationId;
                            child.SupplierCode = allocation.SupplierCode;
                            child.LegacyFacturePartiSourceId = allocation.LegacyFacturePartiSourceId;
                            child.ReconciliationState = allocation.ReconciliationState;
                            child.BankStatementLineId = allocation.BankStatementLineId;
                            child.LastCloudModified = allocation.LastCloudModified;
                            // The child is linked to its parent by Uuid. Whenever the Uuid
                            // changes, the numeric MiscOperationId is reset to 0 at the same time.
                            if (child.MiscOperationUuid != parent.Uuid) { child.MiscOperationUuid = parent.Uuid; child.MiscOperationId = 0; }
                            applied++;
                        }
                        break;
                }
            }

            // One save writes all adds, updates and removals from the whole batch together, and it
            // honours the cancellation token.
            await db.SaveChangesAsync(ct);
            return applied;
        }

        /// <summary>
        /// A null Libelle or Type becomes an empty string. Code and Id are not copied, so the row
        /// keeps its identity.
        /// </summary>
        private static void copyAccount(Account target, Account source)
        {
            target.Libelle = source.Libelle ?? string.Empty;
            target.Type = source.Type ?? string.Empty;
            target.Montant = source.Montant;
            target.SoldeAuMoment = source.SoldeAuMoment;
            target.DateCreation = source.DateCreation;
            target.StableUuid = source.StableUuid;
            target.LastCloudModified = source.LastCloudModified;
        }

        /// <summary>
        /// Every data field is overwritten with the incoming values, including StableUuid and
        /// LastCloudModified. Key and the row id are left as they are.
        /// </summary>
        private static void copyRecurring(RecurringOperation target, RecurringOperation source)
        {
            target.SourceRecurringLegacyId = source.SourceRecurringLegacyId;
            target.SourceRecurringNumero = source.SourceRecurringNumero;
            target.DescriptionHash = source.DescriptionHash;
            target.ClientCode = source.ClientCode;
            target.SupplierCode = source.SupplierCode;
            target.NatureCode = source.NatureCode;
            target.AccountCode = source.AccountCode;
            target.NatureLibelleSnapshot = source.NatureLibelleSnapshot;
            target.CompteLibelleSnapshot = source.CompteLibelleSnapshot;
            target.ClientNomSnapshot = source.ClientNomSnapshot;
            target.FournisseurNomSnapshot = source.FournisseurNomSnapshot;
            target.CategorieOperation = source.CategorieOperation;
            target.Designation = source.Designation;
            target.ModePaiement = source.ModePaiement;
            target.NumeroTransaction = source.NumeroTransaction;
            target.Montant = source.Montant;
            target.Progression = source.Progression;
            target.Gains = source.Gains;
            target.Marge = source.Marge;
            target.Destination = source.Destination;
            target.ReferenceDocument = source.ReferenceDocument;
            target.DateDerniereExecution = source.DateDerniereExecution;
            target.DateProchaineExecution = source.DateProchaineExecution;
            target.ModeRecurrence = source.ModeRecurrence;
            target.IntervalleJours = source.IntervalleJours;
            target.IntervalleSemaines = source.IntervalleSemaines;
            target.IntervalleMois = source.IntervalleMois;
            target.IntervalleAnnees = source.IntervalleAnnees;
            target.IntervalleHeures = source.IntervalleHeures;
            target.IntervalleMinutes = source.IntervalleMinutes;
            target.HeureExecutionFixe = source.HeureExecutionFixe;
            target.JourMois = source.JourMois;
            target.JourSemaine = source.JourSemaine;
            target.DateFinRecurrence = source.DateFinRecurrence;
            target.NombreRecurrences = source.NombreRecurrences;
            target.CompteurRecurrences = source.CompteurRecurrences;
            target.IsActif = source.IsActif;
            target.IsEnPause = source.IsEnPause;
            target.Notes = source.Notes;
            target.DateCreation = source.DateCreation;
            target.StableUuid = source.StableUuid;
            target.LastCloudModified = source.LastCloudModified;
        }

        /// <summary>
        /// Uuid is overwritten with the incoming value, but Id and the allocation collection are
        /// not touched.
        /// </summary>
        private static void copyMisc(MiscOperation target, MiscOperation source)
        {
            target.ChequeNumero = source.ChequeNumero;
            target.Emetteur = source.Emetteur;
            target.Montant = source.Montant;
            target.DateEncaissement = source.DateEncaissement;
            target.EcritureGenereeLe = source.EcritureGenereeLe;
            target.NatureCode = source.NatureCode;
            target.AccountCode = source.AccountCode;
            target.Categorie = source.Categorie;
            target.Beneficiaire = source.Beneficiaire;
            target.Reference = source.Reference;
            target.Commentaire = source.Commentaire;
            target.Margin = source.Margin;
            target.Progress = source.Progress;
            target.Earnings = source.Earnings;
            target.Destination = source.Destination;
            target.IsFullyPaid = source.IsFullyPaid;
            target.PaidAmount = source.PaidAmount;
            target.CustomerCode = source.CustomerCode;
            target.SupplierCode = source.SupplierCode;
            target.LegacyECheanceClientOperationId = source.LegacyECheanceClientOperationId;
            target.LegacyFacturePartiSourceId = source.LegacyFacturePartiSourceId;
            target.ReconciliationState = source.ReconciliationState;
            target.BankStatementLineId = source.BankStatementLineId;
            target.Uuid = source.Uuid;
            target.LastCloudModified = source.LastCloudModified;
        }

        /// <summary>
        /// The list is searched with the given predicate. If nothing matches, the incoming object
        /// is passed to add and appended to the list. Otherwise the first match's slot is replaced
        /// by the incoming object.
        /// </summary>
        private static void upsert<T>(List<T> values, Func<T, bool> match, T incoming, Action<T> add) where T : class
        {
            var existing = values.FirstOrDefault(match);
            if (existing == null)
            {
                add(incoming);
                values.Add(incoming);
                return;
            }

            // In ApplyAsync the incoming object is the merge result, which is the existing object
            // itself whenever a match exists, so the replacement puts back the same reference.
            var index = values.IndexOf(existing);
            values[index] = incoming;
        }

        /// <summary>
        /// Copies the incoming values onto the matching tracked entity, keeping its key, and
        /// returns it. Returns the incoming object when nothing matches.
        /// </summary>
        private static T merge<T>(AppDbContext db, List<T> values, Func<T, bool> match, T incoming) where T : class
        {
            var existing = values.FirstOrDefault(match);
            if (existing == null)
                return incoming;

            // The loop works on the EF entry of the tracked entity, so the copied values are
            // recorded by the change tracker. Navigations are not in entry.Properties and are not
            // copied.
            var entry = db.Entry(existing);
            foreach (var property in entry.Properties)
            {
                // Primary keys are skipped so the row keeps its identity. Shadow properties have
                // no PropertyInfo to read from the incoming object, so they are skipped too.
                // Foreign keys and Code are copied like any other property.
                if (property.Metadata.IsPrimaryKey() || property.Metadata.PropertyInfo == null)
                    continue;
                property.CurrentValue = property.Metadata.PropertyInfo.GetValue(incoming);
            }
            return existing;
        }

        private static Account? account(List<Account> accounts, string? code)
        {
            // A null or blank code returns null without a search. Otherwise the first account
            // whose Code is exactly equal is returned, using an ordinal, case-sensitive
            // comparison.
            return string.IsNullOrWhiteSpace(code) ? null : accounts.FirstOrDefault(a => a.Code == code);
        }
    }
}
