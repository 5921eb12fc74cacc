/*
 * Applies expense records pulled from the cloud to the local database, matching each one to a
 * local expense by its trimmed number, ignoring case. An expense that already exists only has its
 * status and notes updated. A new expense is inserted after its category, supplier and treasury
 * account are found or created, and after it is linked to a local cash session and user. Lookup
 * lists are loaded once and grow as entities are created, so later records in the same batch reuse
 * them.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    public static async Task<int> ApplyExpensesAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct = default)
    {
        var accounts = await db.Accounts.ToListAsync(ct);
        var categories = await db.ExpenseCategories.ToListAsync(ct);
        var suppliers = await db.Suppliers.ToListAsync(ct);
        var sessions = await db.CashSessions.AsNoTracking().ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        // Expenses are loaded with tracking so that edits to matched ones are saved at the end.
        // When several share a number, the first is kept, so "D-1" and " d-1 " fall under one key.
        var existingByNumero = (await db.Expenses.ToListAsync(ct))
            .Where(e => !string.IsNullOrWhiteSpace(e.Numero))
            .GroupBy(e => e.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var applied = 0;

        foreach (var record in records)
        {
            var payload = Deserialize<ExpensePayload>(record.PayloadJson);
            // A record with no payload or a blank number is skipped and not counted as applied.
            if (payload == null || string.IsNullOrWhiteSpace(payload.Numero))
                continue;
            var numero = payload.Numero.Trim();

            if (existingByNumero.TryGetValue(numero, out var existing))
            {
                // The record counts as applied only when status or notes differ from the local
                // values. All other fields of an existing expense are left unchanged.
                if (existing.Statut != payload.Statut || existing.Notes != payload.Notes)
                {
                    existing.Statut = payload.Statut;
                    existing.Notes = payload.Notes;
                    applied++;
                }
                continue;
            }

            // A blank category name falls back to "Autre". If no category has that label, one is
            // created and bound to the payload's account number, or to "658" when that is blank.
            var catName = string.IsNullOrWhiteSpace(payload.CategoryName) ? "Autre" : payload.CategoryName.Trim();
            var cat = categories.FirstOrDefault(c =>
                string.Equals(c.Libelle, catName, StringComparison.OrdinalIgnoreCase));
            if (cat == null)
            {
                var accCat = await ResolveOrCreateAccountAsync(db, accounts,
                    string.IsNullOrWhiteSpace(payload.CategoryAccountNumero) ? "658" : payload.CategoryAccountNumero,
                    catName, ct);
                cat = new ExpenseCategory
                {
                    Libelle = catName,
                    AccountId = accCat.Id,
                    Actif = true
                };
                db.ExpenseCategories.Add(cat);
                // Saving here gives the new category its Id, which CategoryId needs below.
                await db.SaveChangesAsync(ct);
                categories.Add(cat);
            }

            int? supplierId = null;
            if (!string.IsNullOrWhiteSpace(payload.SupplierName))
            {
                var s = await ResolveOrCreateSupplierAsync(db, suppliers, payload.SupplierName, null, ct);
                supplierId = s.Id;
            }

            int? treasuryAccountId = null;
            if (!string.IsNullOrWhiteSpace(payload.TreasuryAccountNumero))
            {
                var tacc = await ResolveOrCreateAccountAsync(db, accounts, payload.TreasuryAccountNumero!, "Trésorerie", ct);
                treasuryAccountId = tacc.Id;
            }

            var localCashSessionId = ResolveSessionId(sessions, payload.CashSessionNumero);
            var expense = new Expense
            {
                Numero = numero,
                Date = payload.DateUtc.ToLocalTime(),
                CategoryId = cat.Id,
                Libelle = payload.Libelle,
                SupplierId = supplierId,
                NomBeneficiaire = payload.NomBeneficiaire,
                NumeroPiece = payload.NumeroPiece,
                MontantHT = payload.MontantHT,
                TauxTVA = payload.TauxTVA,
                MontantTVA = payload.MontantTVA,
                MontantTTC = payload.MontantTTC,
                ModeReglement = payload.ModeReglement,
                Operateur = payload.Operateur,
                TreasuryAccountId = treasuryAccountId,
                Reference = payload.Reference,
                DateEcheance = payload.DateEcheanceUtc?.ToLocalTime(),
                Statut = payload.Statut,
                CashSessionId = localCashSessionId,
                UserId = ResolveUserId(users, null, payload.UserName),
                Notes = payload.Notes
            };
            db.Expenses.Add(expense);
            // Registering the new expense means a later record with the same number in this batch
            // updates it instead of inserting a duplicate.
            existingByNumero[numero] = expense;
            applied++;
        }

        // New categories were already saved above, so this save only commits the expense changes.
        if (applied > 0)
            await db.SaveChangesAsync(ct);

        return applied;
    }
}
