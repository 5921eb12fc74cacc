/*
 * Links misc accounting operations in the destination database to its own journal entry ids, using
 * the entry numbers carried in pulled payloads. Journal entry numbers and ids are read untracked
 * and put in a trimmed, case-insensitive lookup. Each non-deleted record is then matched by number
 * to an existing operation, its resolved links are applied, and the context is saved once if
 * anything changed.
 */
namespace Mon_Gestionnaire_Pro.Services.Cloud;

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Construction et interprétation des payloads des modules exclus des snapshots 
/// (Achats, Ventes, Finance, Comptabilité). Hydrate les clés étrangères métier
/// sur les ids locaux d'une DB destination.
/// </summary>
internal static partial class CloudModuleSyncPayload
{
    // ══════════════════════════════════════════════════════════════════════
    // MOUVEMENTS DIVERS (comptabilité pure)
    // ══════════════════════════════════════════════════════════════════════

    public static async System.Threading.Tasks.Task ResolveMiscOperationForeignKeysAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        System.Threading.CancellationToken ct)
    {
        var entriesNumToId = await db.JournalEntries.AsNoTracking()
            .Where(e => e.Numero != "")
            .Select(e => new { e.Id, e.Numero })
            .ToListAsync(ct);
        // Numbers that become equal after trimming and ignoring case share one key, which keeps
        // the first id returned; "JE-1" and "je-1 " both resolve to that id.
        var entryIdLookup = entriesNumToId.GroupBy(e => e.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // With no numbered entries nothing could resolve, so operations are not even loaded.
        if (entryIdLookup.Count == 0) return;

        // Loaded with tracking so the id assignments below are persisted by SaveChangesAsync.
        var miscOperations = await db.MiscOperations
            .Where(o => o.Numero != null && o.Numero != "")
            .ToListAsync(ct);
        var opLookup = miscOperations.GroupBy(o => o.Numero!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        bool hasChanges = false;

        foreach (var rec in records)
        {
            if (rec.IsDeleted) continue;
            var payload = Deserialize<MiscOperationPayload>(rec.PayloadJson);
            if (payload is null || string.IsNullOrWhiteSpace(payload.Numero)) continue;
            
            // Operations missing locally are skipped, not created.
            if (!opLookup.TryGetValue(payload.Numero.Trim(), out var op)) continue;

            int? newEntryId = ResolveEntryId(entryIdLookup, payload.JournalEntryNumero);
            int? newSecondEntryId = ResolveEntryId(entryIdLookup, payload.SecondJournalEntryNumero);
            int? newReversalEntryId = ResolveEntryId(entryIdLookup, payload.ReversalEntryNumero);
            int? newSecondReversalEntryId = ResolveEntryId(entryIdLookup, payload.SecondReversalEntryNumero);

            // A null resolution leaves the existing link untouched, so this pass never clears a
            // reference.
            if (newEntryId.HasValue && op.JournalEntryId != newEntryId) { op.JournalEntryId = newEntryId; hasChanges = true; }
            if (newSecondEntryId.HasValue && op.SecondJournalEntryId != newSecondEntryId) { op.SecondJournalEntryId = newSecondEntryId; hasChanges = true; }
            if (newReversalEntryId.HasValue && op.ReversalEntryId != newReversalEntryId) { op.ReversalEntryId = newReversalEntryId; hasChanges = true; }
            if (newSecondReversalEntryId.HasValue && op.SecondReversalEntryId != newSecondReversalEntryId) { op.SecondReversalEntryId = newSecondReversalEntryId; hasChanges = true; }
        }
        // A single save covers every record, and none happens when all links already matched.
        if (hasChanges)
            await db.SaveChangesAsync(ct);
    }
}
