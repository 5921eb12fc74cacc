/*
 * Applies module records pulled from the cloud to the local miscellaneous operations. Reference
 * tables are loaded into memory once, then each record is deleted, skipped as unchanged, or
 * inserted or updated. Numbered operations are matched by their trimmed number, and drafts by
 * record key. Account numbers go through ResolveOrCreateAccountAsync, while natures, customers,
 * suppliers, users, sessions and journal entries are only looked up. Changes are saved in one call
 * at the end, and the server-covered draft keys are written back to the installation settings only
 * when they changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Sérialisation + application des enregistrements de module entre les postes.
/// </summary>
internal static partial class CloudModuleSyncPayload
{
    public static async Task<int> ApplyModuleRecordsAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Accounts are loaded with tracking, unlike the lookup lists below, and this same list is
        // passed to every ResolveOrCreateAccountAsync call in the loop.
        var allAccounts   = await db.Accounts.ToListAsync(ct);
        var allNatures    = await db.OperationNatures.AsNoTracking().ToListAsync(ct);
        var allSessions   = await db.CashSessions.AsNoTracking().ToListAsync(ct);
        var allUsers      = await db.Users.AsNoTracking().ToListAsync(ct);
        var allCustomers  = await db.Customers.AsNoTracking().ToListAsync(ct);
        var allSuppliers  = await db.Suppliers.AsNoTracking().ToListAsync(ct);
        // Only entries with a non-empty number are kept, projected to their Id and Numero.
        var allEntries    = await db.JournalEntries.AsNoTracking()
                                .Where(e => e.Numero != "")
                                .Select(e => new { e.Id, e.Numero })
                                .ToListAsync(ct);
        // Numbers are trimmed and compared ignoring case, and the first entry of a group wins, so
        // "od-001 " and "OD-001" both map to the first entry's Id.
        var entryByNumero = allEntries
                                .GroupBy(e => e.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
                                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // Operations are tracked with their lines so they can be updated or removed in place;
        // allOps and opByNumero are kept in step as the loop adds or removes operations.
        var allOps = await db.MiscOperations.Include(o => o.Lines).ToListAsync(ct);
        // Blank numbers are excluded, so drafts can only be found through their record key;
        // duplicate numbers keep the first operation.
        var opByNumero = allOps.Where(o => !string.IsNullOrWhiteSpace(o.Numero))
                               .GroupBy(o => o.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
                               .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        int applied = 0;

        // Clés des brouillons (sans numéro) déjà couverts côté serveur.
        var syncedDraftKeys = new HashSet<string>(CloudInstallation.Current.SyncedMiscDraftKeys ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        // Set whenever a draft key is added or removed, so the settings are rewritten only when
        // the set actually changed.
        bool draftCoverageChanged = false;

        foreach (var rec in records)
        {
            var dto = Deserialize<MiscOperationPayload>(rec.PayloadJson);
            if (rec.IsDeleted) // enregistrement supprimé : on retire la copie locale
            {
                // Deletion finds the operation only through MatchesDraftRecordKey with no payload,
                // whether or not the operation has a number.
                var o = allOps.FirstOrDefault(x => MatchesDraftRecordKey(x, rec.RecordKey, null));
                if (o != null)
                {
                    db.MiscOperations.Remove(o);
                    allOps.Remove(o);
                    // The number index entry is dropped only if it points to this exact instance,
                    // because a duplicate number may have indexed a different operation.
                    if (!string.IsNullOrWhiteSpace(o.Numero) && opByNumero.TryGetValue(o.Numero.Trim(), out var indexed) && indexed == o)
                        opByNumero.Remove(o.Numero.Trim());
                    if (syncedDraftKeys.Remove(rec.RecordKey)) draftCoverageChanged = true;
                    applied++;
                }
                // A deletion whose key matches nothing locally is not counted in applied.
                continue;
            }
            // Payloads that fail to deserialize or have a blank label are skipped without being
            // counted.
            if (dto == null || string.IsNullOrWhiteSpace(dto.Libelle)) continue;

            MiscOperation? existing = null;
            // A payload with a number matches only by trimmed number; a payload without one
            // matches through its record key.
            if (!string.IsNullOrWhiteSpace(dto.Numero))
                opByNumero.TryGetValue(dto.Numero.Trim(), out existing);
            else
                existing = allOps.FirstOrDefault(x => MatchesDraftRecordKey(x, rec.RecordKey, dto));

            bool isNew = existing == null;
            // Lines are compared only when the counts agree; a null line list counts as zero, so
            // it matches an operation with no lines.
            bool sameLines = !isNew && existing!.Lines.Count == (dto.Lines?.Count ?? 0);
            if (sameLines && dto.Lines != null)
            {
                var oldLines = existing!.Lines.OrderBy(x => x.Ordre).ToList();
                var newLines = dto.Lines.OrderBy(x => x.Ordre).ToList();
                for (int i = 0; i < newLines.Count && sameLines; i++)
                {
                    // The line's account number is resolved to an Id so it can be compared with
                    // the stored AccountId; the loop stops at the first difference.
                    var lineAcc = await ResolveOrCreateAccountAsync(db, allAccounts, newLines[i].AccountNumero, newLines[i].Libelle ?? $"Compte {newLines[i].AccountNumero}", ct);
                    // Both lists are sorted by Ordre, so lines are compared pairwise in order
                    // rather than by position in the payload.
                    sameLines = oldLines[i].AccountId == lineAcc.Id && oldLines[i].Debit == newLines[i].Debit
                        && oldLines[i].Credit == newLines[i].Credit && oldLines[i].Ordre == newLines[i].Ordre
                        && oldLines[i].Libelle == newLines[i].Libelle && oldLines[i].TiersNom == newLines[i].TiersNom;
                }
            }
            // Idempotence : si la copie locale a déjà le même contenu, rien à faire.
            if (!isNew
                && existing!.Statut == dto.Statut
                && existing.Numero == dto.Numero
                && existing.MontantTTC == dto.MontantTTC
                && existing.Libelle == dto.Libelle
                && existing.Description == dto.Description
                && existing.MotifAnnulation == dto.MotifAnnulation
                && existing.DateEcheance == dto.DateEcheanceUtc?.ToLocalTime()
                && existing.Type == dto.Type
                && existing.Date == dto.DateUtc.ToLocalTime()
                && existing.MontantHT == dto.MontantHT
                && existing.MontantTVA == dto.MontantTVA
                && existing.TauxTVA == dto.TauxTVA
                && existing.AccountId == (string.IsNullOrWhiteSpace(dto.AccountNumero) ? null
                    : (await ResolveOrCreateAccountAsync(db, allAccounts, dto.AccountNumero, dto.Libelle, ct)).Id)
                && existing.TreasuryAccountId == (string.IsNullOrWhiteSpace(dto.TreasuryAccountNumero) ? null
                    : (await ResolveOrCreateAccountAsync(db, allAccounts, dto.TreasuryAccountNumero, "Trésorerie", ct)).Id)
                && existing.DestinationAccountId == (string.IsNullOrWhiteSpace(dto.DestinationAccountNumero) ? null
                    : (await ResolveOrCreateAccountAsync(db, allAccounts, dto.DestinationAccountNumero, "Trésorerie", ct)).Id)
                && sameLines)
            {
                // An unchanged record is neither modified nor counted in applied.
                continue;
            }

            // The nature is matched by exact, case-sensitive label; an unknown label leaves
            // NatureId null.
            int? natureId = string.IsNullOrWhiteSpace(dto.NatureLibelle) ? null
                : allNatures.FirstOrDefault(n => n.Libelle == dto.NatureLibelle)?.Id;

            int? accountId = string.IsNullOrWhiteSpace(dto.AccountNumero) ? null
                : (await ResolveOrCreateAccountAsync(db, allAccounts, dto.AccountNumero, dto.Libelle, ct)).Id;

            int? treasuryAccountId = string.IsNullOrWhiteSpace(dto.TreasuryAccountNumero) ? null
                : (await ResolveOrCreateAccountAsync(db, allAccounts, dto.TreasuryAccountNumero, "Trésorerie", ct)).Id;

            int? destinationAccountId = string.IsNullOrWhiteSpace(dto.DestinationAccountNumero) ? null
                : (await ResolveOrCreateAccountAsync(db, allAccounts, dto.DestinationAccountNumero, "Trésorerie", ct)).Id;

            int? tiersId = null;
            // "Client" resolves through ResolveCustomerByName and "Fournisseur" matches a supplier
            // name ignoring case; any other type leaves TiersId null, while TiersNom is still
            // copied.
            if (string.Equals(dto.TiersType, "Client", StringComparison.OrdinalIgnoreCase)) tiersId = ResolveCustomerByName(allCustomers, dto.TiersNom)?.Id;
            else if (string.Equals(dto.TiersType, "Fournisseur", StringComparison.OrdinalIgnoreCase)) tiersId = allSuppliers.FirstOrDefault(s =>
                string.Equals(s.Name, dto.TiersNom, StringComparison.OrdinalIgnoreCase))?.Id;

            if (isNew)
            {
                // DateCreation is set only on creation, so an update keeps the local creation
                // date.
                existing = new MiscOperation { DateCreation = dto.DateCreationUtc.ToLocalTime() };
                db.MiscOperations.Add(existing);
                // Adding to allOps lets a later draft record in the same batch find this operation
                // instead of creating another.
                allOps.Add(existing);
            }

            // The number is trimmed and a blank one is stored as null, which keeps the operation a
            // draft tracked by record key.
            existing!.Numero = string.IsNullOrWhiteSpace(dto.Numero) ? null : dto.Numero.Trim();
            existing.Type = dto.Type;
            existing.Statut = dto.Statut;
            // Payload dates are UTC and are converted to local time here, as in the comparison
            // above.
            existing.Date = dto.DateUtc.ToLocalTime();
            existing.Libelle = dto.Libelle;
            existing.Description = dto.Description;
            existing.ReferencePiece = dto.ReferencePiece;
            existing.NatureId = natureId;
            existing.AccountId = accountId;
            existing.MontantTTC = dto.MontantTTC;
            existing.TauxTVA = dto.TauxTVA;
            existing.Exonere = dto.Exonere;
            existing.TvaApplicable = dto.TvaApplicable;
            existing.MontantHT = dto.MontantHT;
            existing.MontantTVA = dto.MontantTVA;
            existing.ModePaiement = dto.ModePaiement;
            existing.TreasuryAccountId = treasuryAccountId;
            existing.DestinationAccountId = destinationAccountId;
            existing.ReferencePaiement = dto.ReferencePaiement;
            existing.DateEcheance = dto.DateEcheanceUtc?.ToLocalTime();
            existing.TiersType = dto.TiersType;
            existing.TiersId = tiersId;
            existing.TiersNom = dto.TiersNom;
            // Journal entry links are resolved by number through entryByNumero.
            existing.JournalEntryId = ResolveEntryId(entryByNumero, dto.JournalEntryNumero);
            existing.SecondJournalEntryId = ResolveEntryId(entryByNumero, dto.SecondJournalEntryNumero);
            existing.ReversalEntryId = ResolveEntryId(entryByNumero, dto.ReversalEntryNumero);
            existing.SecondReversalEntryId = ResolveEntryId(entryByNumero, dto.SecondReversalEntryNumero);
            existing.MotifAnnulation = dto.MotifAnnulation;
            existing.DateAnnulation = dto.DateAnnulationUtc?.ToLocalTime();
            existing.AnnuleParUserId = ResolveUserId(allUsers, null, dto.AnnuleParName);
            existing.CashSessionId = ResolveSessionId(allSessions, dto.CashSessionNumero);
            existing.GenereeParRecurrence = dto.GenereeParRecurrence;
            existing.CreeParUserId = ResolveUserId(allUsers, null, dto.CreeParName);
            existing.DateModification = dto.DateModificationUtc?.ToLocalTime();
            existing.ValideParUserId = ResolveUserId(allUsers, null, dto.ValideParName);
            existing.DateValidation = dto.DateValidationUtc?.ToLocalTime();

            // A null line list leaves the existing lines as they are, while an empty list removes
            // them all.
            if (dto.Lines != null)
            {
                if (!isNew && existing.Lines.Count > 0)
                {
                    // Old lines are removed from both the context and the collection before
                    // rebuilding, so lines are replaced wholesale rather than merged.
                    db.MiscOperationLines.RemoveRange(existing.Lines);
                    existing.Lines.Clear();
                }
                foreach (var l in dto.Lines.OrderBy(l => l.Ordre))
                {
                    var acc = await ResolveOrCreateAccountAsync(db, allAccounts, l.AccountNumero, l.Libelle ?? $"Compte {l.AccountNumero}", ct);
                    existing.Lines.Add(new MiscOperationLine
                    {
                        AccountId = acc.Id, Libelle = l.Libelle, Debit = l.Debit, Credit = l.Credit,
                        TiersNom = l.TiersNom, Ordre = l.Ordre
                    });
                }
            }

            // A numbered operation is re-indexed under its number so later records in this batch
            // update it. A draft's key is instead recorded as covered by the server.
            if (!string.IsNullOrWhiteSpace(existing.Numero))
                opByNumero[existing.Numero!] = existing;
            else if (syncedDraftKeys.Add(rec.RecordKey)) // brouillon revenu : couvert côté serveur
                draftCoverageChanged = true;
            applied++;
        }

        // A single save covers the whole batch, and nothing is saved when no record was applied.
        if (applied > 0) await db.SaveChangesAsync(ct);
        // The draft keys are written only after the save, so a failing SaveChangesAsync leaves the
        // settings untouched.
        if (draftCoverageChanged) CloudInstallation.Update(c => c.SyncedMiscDraftKeys = syncedDraftKeys.ToList());
        // Counts deletions, creations and updates; skipped or unchanged records are excluded.
        return applied;
    }
}
