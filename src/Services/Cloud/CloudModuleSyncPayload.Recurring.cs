/*
 * Applies pulled recurring-operation records to the local database, matching rules by a composite
 * business key rather than by id. Existing rules are indexed once by that key, and each record
 * then deletes the indexed rule, updates its non-key fields, or inserts a new rule whose accounts,
 * nature, third party and creator are resolved by number or name. All changes are saved in one
 * call at the end, and the stored set of synced recurring keys is rewritten only if it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Sérialisation/application de chaque module cloud en objet "stable" (payload JSON cross-machine).
///
/// Principe : un id entier en base peut différer entre postes ⇒ on ne pousse jamais un id, toujours un
/// objet imbriqué avec une clé métier stable (N° compte, libellé de nature, nom de client) et les noms
/// des utilisateurs. À l'application, on résout/crée par cette clé.
///
/// Dates : le payload sérialise en UTC. L'application les convertit en heure locale.
/// </summary>
internal static partial class CloudModuleSyncPayload
{
    #region Récurrences

    /// <summary>
    /// Returns the number of records that produced a change (deletions, updates and inserts
    /// together), not the number of records received.
    /// </summary>
    private static async Task<int> ApplyRecurringAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Accounts are loaded with tracking and passed as a list to ResolveOrCreateAccountAsync;
        // the other lookups are read-only because only their Id values are used.
        var accounts = await db.Accounts.ToListAsync(ct);
        var natures = await db.OperationNatures.AsNoTracking().ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var customers = await db.Customers.AsNoTracking().ToListAsync(ct);
        var suppliers = await db.Suppliers.AsNoTracking().ToListAsync(ct);

        var existing = await db.RecurringOperations.ToListAsync(ct);

        // Doublons locaux possibles (même règle saisie 2×) — on garde la première apparition comme ligne
        // "canonique" et l'application d'une pull devient idempotente.
        var keyIndex = existing
            .GroupBy(r => BuildRecurringKey(r.Type, r.Libelle, r.Frequence, r.JourDuMois, r.DateDebut), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Keys are compared case-insensitively, like keyIndex, so a key differing only in case
        // counts as already synced.
        var syncedKeys = new HashSet<string>(CloudInstallation.Current.SyncedRecurringKeys ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        bool syncChanged = false;

        int applied = 0;
        foreach (var record in records)
        {
            if (record.IsDeleted)
            {
                // Suppression à distance : enlève la règle canonique seulement si elle existe encore côté local.
                if (!keyIndex.TryGetValue(record.RecordKey, out var toDelete)) continue;
                // Misc operations generated from this rule are detached before the rule is
                // removed, so none keeps a RecurrenceId pointing at a deleted row.
                var linkedMisc = await db.MiscOperations.Where(o => o.RecurrenceId == toDelete.Id).ToListAsync(ct);
                foreach (var m in linkedMisc) m.RecurrenceId = null;
                db.RecurringOperations.Remove(toDelete);
                // The entry is dropped from the index so that a later record with the same key in
                // this batch inserts a new rule instead of touching the removed one.
                keyIndex.Remove(record.RecordKey);
                if (syncedKeys.Remove(record.RecordKey)) syncChanged = true;
                applied++;
                continue;
            }

            // Records whose payload cannot be read or that have a blank Libelle are skipped and
            // not counted.
            var dto = Deserialize<RecurringOperationPayload>(record.PayloadJson);
            if (dto == null || string.IsNullOrWhiteSpace(dto.Libelle)) continue;

            // The key is rebuilt from the payload with the start date in local time, so it can
            // match keys built from local rows.
            string key = BuildRecurringKey(dto.Type, dto.Libelle, dto.Frequence, dto.JourDuMois, dto.DateDebutUtc.ToLocalTime());
            if (keyIndex.TryGetValue(key, out var found))
            {
                // Composantes clés identiques ; on met à jour les champs financiers non-clés (idempotent, sans doublon).
                bool changed = found.Actif != dto.Actif
                               || found.MontantTTC != dto.MontantTTC
                               || found.DateFin != dto.DateFinUtc?.ToLocalTime().Date
                               || found.ProchaineEcheance.Date != dto.ProchaineEcheanceUtc.ToLocalTime().Date;
                // DerniereGeneration is not part of the comparison; it is only refreshed when at
                // least one of the four compared fields differs.
                if (!changed) continue;
                found.Actif = dto.Actif;
                found.MontantTTC = dto.MontantTTC;
                found.DateFin = dto.DateFinUtc?.ToLocalTime().Date;
                found.ProchaineEcheance = dto.ProchaineEcheanceUtc.ToLocalTime().Date;
                found.DerniereGeneration = dto.DerniereGenerationUtc?.ToLocalTime();
                applied++;
                continue;
            }

            // A nature is only looked up, never created, so an unknown label leaves NatureId null.
            int? natureId = string.IsNullOrWhiteSpace(dto.NatureLibelle) ? null
                : natures.FirstOrDefault(n => string.Equals(n.Libelle, dto.NatureLibelle, StringComparison.OrdinalIgnoreCase))?.Id;
            int? accountId = string.IsNullOrWhiteSpace(dto.AccountNumero) ? null
                : (await ResolveOrCreateAccountAsync(db, accounts, dto.AccountNumero!, dto.Libelle, ct)).Id;
            int? treasuryId = string.IsNullOrWhiteSpace(dto.TreasuryAccountNumero) ? null
                : (await ResolveOrCreateAccountAsync(db, accounts, dto.TreasuryAccountNumero!, "Trésorerie", ct)).Id;
            int? destinationId = string.IsNullOrWhiteSpace(dto.DestinationAccountNumero) ? null
                : (await ResolveOrCreateAccountAsync(db, accounts, dto.DestinationAccountNumero!, "Trésorerie", ct)).Id;

            // Any TiersType other than Client or Fournisseur leaves TiersId null, while TiersNom
            // is still copied.
            int? tiersId = null;
            if (string.Equals(dto.TiersType, "Client", StringComparison.OrdinalIgnoreCase))
                tiersId = ResolveCustomerByName(customers, dto.TiersNom)?.Id;
            else if (string.Equals(dto.TiersType, "Fournisseur", StringComparison.OrdinalIgnoreCase))
                tiersId = suppliers.FirstOrDefault(s => string.Equals(s.Name, dto.TiersNom, StringComparison.OrdinalIgnoreCase))?.Id;

            var rules = new RecurringOperation
            {
                Type = dto.Type,
                Libelle = dto.Libelle,
                Description = dto.Description,
                NatureId = natureId,
                AccountId = accountId,
                MontantTTC = dto.MontantTTC,
                TauxTVA = dto.TauxTVA,
                Exonere = dto.Exonere,
                TvaApplicable = dto.TvaApplicable,
                ModePaiement = dto.ModePaiement,
                TreasuryAccountId = treasuryId,
                DestinationAccountId = destinationId,
                TiersType = dto.TiersType,
                TiersId = tiersId,
                TiersNom = dto.TiersNom,
                Frequence = dto.Frequence,
                JourDuMois = dto.JourDuMois,
                DateDebut = dto.DateDebutUtc.ToLocalTime().Date,
                DateFin = dto.DateFinUtc?.ToLocalTime().Date,
                ProchaineEcheance = dto.ProchaineEcheanceUtc.ToLocalTime().Date,
                Actif = dto.Actif,
                DerniereGeneration = dto.DerniereGenerationUtc?.ToLocalTime(),
                CreeParUserId = ResolveUserId(users, null, dto.CreeParName),
                DateCreation = dto.DateCreationUtc.ToLocalTime()
            };
            db.RecurringOperations.Add(rules);
            // Indexing the new rule makes a second record with the same key in this pull take the
            // update path instead of inserting a duplicate.
            keyIndex[key] = rules;

            if (syncedKeys.Add(key)) syncChanged = true;
            applied++;
        }

        // If nothing changed, no save is issued; deletions, updates and inserts are written
        // together in this single call.
        if (applied > 0) await db.SaveChangesAsync(ct);

        // Mémorise les clés de récurrences synchronisées.
        if (syncChanged) CloudInstallation.Update(cfg => cfg.SyncedRecurringKeys = new List<string>(syncedKeys));

        // The synced-key list above is only written after SaveChangesAsync returns, so an
        // exception during the save leaves it unchanged.
        return applied;
    }

    #endregion
}
