/*
 * Builds outgoing cloud sync records for fiscal data and applies pulled accounting settings to the
 * local database. AddLocalRecordsAsync reads certified sales, certified credit notes and customers
 * with a fiscal category, wraps each in a typed payload through Make, and appends them to the
 * caller's list. ApplyAsync takes the payload of the last pulled record and merges it into the
 * single accounting settings row. It saves and returns 1 only when an account or the merged lock
 * date differs, and returns 0 otherwise.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Only appends to records and never clears it. Queries run without tracking because nothing
    /// read here is modified.
    /// </summary>
    public static async Task AddLocalRecordsAsync(AppDbContext db, List<CloudCatalogModuleRecordPushDto> records, CancellationToken ct)
    {
        // Lines are loaded so that each certified item can be tied to its sale line's position.
        var sales = await db.Sales.AsNoTracking()
            .Include(s => s.Lines)
            .Where(s => s.FiscalStatut == "Certifiée" && s.FiscalNumero != null)
            .ToListAsync(ct);

        foreach (var sale in sales)
        {
            // Maps each line Id to its zero-based rank by Id. For example, lines with Ids 12, 7
            // and 30 give 7→0, 12→1 and 30→2, so the payload carries positions rather than local
            // Ids.
            var order = sale.Lines.OrderBy(l => l.Id).Select((l, i) => (id: l.Id, index: i))
                .ToDictionary(x => x.id, x => x.index);
            // Stays null when the JSON is blank. JSON that deserializes to null instead yields an
            // empty list.
            List<FiscalItemPayload>? items = null;
            if (!string.IsNullOrWhiteSpace(sale.FiscalItemsJson))
            {
                var source = JsonSerializer.Deserialize<List<Services.Fiscal.FiscalCertifiedItem>>(sale.FiscalItemsJson) ?? [];
                // Drops items that have no SaleLineId or whose line is not among this sale's
                // lines, so the dictionary lookup below always finds a key.
                items = source
                    .Where(i => i.SaleLineId.HasValue && order.ContainsKey(i.SaleLineId.Value))
                    .Select(i => new FiscalItemPayload(order[i.SaleLineId!.Value], i.ItemId, i.Quantity))
                    .ToList();
            }

            // A missing FiscalDate falls back to the current local time before ToUtc converts it.
            records.Add(Make("SaleFiscalCertification", sale.SaleUid, new SaleFiscalPayload(
                sale.SaleUid,
                sale.FiscalSysteme ?? string.Empty,
                sale.FiscalEnvironnement ?? string.Empty,
                sale.FiscalNumero,
                sale.FiscalQr,
                sale.FiscalSceau,
                ToUtc(sale.FiscalDate ?? DateTime.Now),
                sale.FiscalInvoiceId,
                items), false));
        }

        // Only the needed columns are projected. Credit note payloads carry no item list.
        var creditNotes = await db.CreditNotes.AsNoTracking()
            .Where(c => c.FiscalStatut == "Certifiée" && c.FiscalNumero != null)
            .Select(c => new { c.CreditNoteUid, c.FiscalSysteme, c.FiscalEnvironnement, c.FiscalNumero, c.FiscalQr, c.FiscalDate })
            .ToListAsync(ct);
        foreach (var c in creditNotes)
            records.Add(Make("CreditNoteFiscalCertification", c.CreditNoteUid, new CreditNoteFiscalPayload(
                c.CreditNoteUid,
                c.FiscalSysteme ?? string.Empty,
                c.FiscalEnvironnement ?? string.Empty,
                c.FiscalNumero,
                c.FiscalQr,
                ToUtc(c.FiscalDate ?? DateTime.Now)), false));
        var customers = await db.Customers.AsNoTracking()
            .Where(c => c.CategorieFiscale != null && c.CustomerUid != null)
            .Select(c => new { c.CustomerUid, c.CategorieFiscale })
            .ToListAsync(ct);
        // The null-forgiving operators rely on the query's filter having excluded null Uid and
        // category.
        foreach (var c in customers)
            records.Add(Make("CustomerFiscalProfile", c.CustomerUid, new CustomerFiscalPayload(c.CustomerUid!, c.CategorieFiscale!), false));
    }

    public static async Task<int> ApplyAsync(List<CloudPulledModuleRecordDto> records, AppDbContext db, CancellationToken ct)
    {
        // Only the last pulled record is read, and any earlier ones are ignored. A payload that
        // deserializes to null changes nothing.
        var p = Deserialize<AccountingSettingPayload>(records.Last().PayloadJson);
        if (p == null) return 0;
        var s = await db.AccountingSettings.FirstOrDefaultAsync(ct);
        var created = s == null;
        // The new row gets Id 1 and, because created is true, is always saved below.
        if (s == null) db.AccountingSettings.Add(s = new AccountingSetting { Id = 1 });
        // The incoming lock date is UTC, so it is converted to a local calendar day before being
        // compared with the stored one.
        DateTime? lockDate = p.DateVerrouillageUtc?.ToLocalTime().Date;
        DateTime? current = s.DateVerrouillage?.Date;
        // Keeps the later of the two days, or whichever one exists. If the row holds the 20th and
        // the payload the 15th of the same month, the 20th stays. An older or null incoming date
        // therefore never moves the lock back or clears it.
        DateTime? incoming = current is { } old && lockDate is { } next
            ? old >= next ? old : next
            : current ?? lockDate;
        // Every account and the lock date decide whether to save. A change in any of them is
        // applied.
        var same = !created && s.CompteClient == p.CompteClient && s.CompteFournisseur == p.CompteFournisseur
            && s.CompteVentes == p.CompteVentes && s.CompteAchats == p.CompteAchats && s.CompteCaisse == p.CompteCaisse
            && s.CompteBanque == p.CompteBanque && s.CompteMobileMoney == p.CompteMobileMoney
            && s.CompteVentesServices == p.CompteVentesServices && s.CompteAchatsServices == p.CompteAchatsServices
            && s.CompteVentesNonStockes == p.CompteVentesNonStockes && s.CompteAchatsNonStockes == p.CompteAchatsNonStockes
            && s.CompteTvaCollectee == p.CompteTvaCollectee && s.CompteTvaDeductible == p.CompteTvaDeductible
            && s.CompteRetraitProprietaire == p.CompteRetraitProprietaire && s.CompteApportExploitant == p.CompteApportExploitant
            && s.CompteAttenteDebiteur == p.CompteAttenteDebiteur && s.CompteAttenteCrediteur == p.CompteAttenteCrediteur
            && s.ComptePortsFactures == p.ComptePortsFactures && s.CompteEmballagesConsignes == p.CompteEmballagesConsignes
            && s.CompteEscomptesAccordes == p.CompteEscomptesAccordes && s.CompteAvancesClients == p.CompteAvancesClients
            && s.CompteAutresTaxes == p.CompteAutresTaxes && s.CompteDebours == p.CompteDebours
            && (s.DateVerrouillage?.Date ?? null) == incoming;
        // Because the comparison uses the merged date, an incoming older lock date on its own does
        // not cause a save.
        if (same) return 0;
        s.CompteClient = p.CompteClient; s.CompteFournisseur = p.CompteFournisseur;
        s.CompteVentes = p.CompteVentes; s.CompteAchats = p.CompteAchats;
        s.CompteVentesServices = p.CompteVentesServices;
        s.CompteAchatsServices = p.CompteAchatsServices;
        s.CompteVentesNonStockes = p.CompteVentesNonStockes;
        s.CompteAchatsNonStockes = p.CompteAchatsNonStockes;
        s.CompteTvaCollectee = p.CompteTvaCollectee;
        s.CompteTvaDeductible = p.CompteTvaDeductible;
        s.CompteCaisse = p.CompteCaisse; s.CompteBanque = p.CompteBanque; s.CompteMobileMoney = p.CompteMobileMoney;
        s.CompteRetraitProprietaire = p.CompteRetraitProprietaire;
        s.CompteApportExploitant = p.CompteApportExploitant;
        s.CompteAttenteDebiteur = p.CompteAttenteDebiteur;
        s.CompteAttenteCrediteur = p.CompteAttenteCrediteur;
        s.ComptePortsFactures = p.ComptePortsFactures;
        s.CompteEmballagesConsignes = p.CompteEmballagesConsignes;
        s.CompteEscomptesAccordes = p.CompteEscomptesAccordes;
        s.CompteAvancesClients = p.CompteAvancesClients;
        s.CompteAutresTaxes = p.CompteAutresTaxes;
        s.CompteDebours = p.CompteDebours;
        s.DateVerrouillage = incoming;
        // Stamped with local time and only when something actually changed.
        s.DerniereMiseAJour = DateTime.Now;
        await db.SaveChangesAsync(ct);
        return 1;
    }
}
