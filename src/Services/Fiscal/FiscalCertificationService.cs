/*
 * Moves sales and credit notes through fiscal certification. MarkPending flags a record for the
 * caller's own save, Kick starts a background pass on a fresh context, and ProcessPendingAsync
 * certifies pending sales in Id order before pending credit notes. Each certify method builds an
 * invoice or refund and calls the provider for the record's stored system and environment. It
 * writes back the number, QR data, seal or error, along with an attempt counter. The static
 * _running flag keeps passes from overlapping, and a credit note is sent only once its original
 * sale is certified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Fiscal;

/// <summary>
/// Orchestre la certification électronique des ventes : conversion vers le format du
/// système fiscal, appel de l'API certifiée, stockage du sceau/QR et rattrapage réseau.
/// Comme la sync cloud, le rattrapage est toujours asynchrone et sans erreur visible : la
/// facture reste valable, son statut passe simplement en "En attente" puis retente.
/// </summary>
public static class FiscalCertificationService
{
    /// <summary>Au-delà, on cesse les tentatives automatiques (l'utilisateur peut relancer à la main).</summary>
    public const int MaxAttempts = 10;

    /// <summary>
    /// Set to 1 by Interlocked.Exchange while a pass runs; a second caller sees 1 and returns 0 at
    /// once instead of sending the same records twice.
    /// </summary>
    private static int _running;

    /// <summary>Fiche vente passée à "En attente" (dans le même SaveChanges que la vente) puis envoyée.</summary>
    public static void MarkPending(Sale sale)
    {
        // Drafts and cancelled sales never enter certification; the fields are only set here, so
        // they reach the database with the caller's SaveChanges.
        if (!FiscalConfig.IsActive || sale.Statut is "Brouillon" or "Annulée") return;
        sale.FiscalStatut = "En attente";
        // System and environment are captured now, so CertifySaleAsync uses them later even if the
        // settings change in between.
        sale.FiscalSysteme = FiscalConfig.System.Code;
        sale.FiscalEnvironnement = FiscalConfig.Environment;
    }

    /// <summary>
    /// Idem pour un avoir : uniquement si la facture d'origine est passée en certification et que le
    /// système supporte l'annulation par article.
    /// </summary>
    public static void MarkPending(CreditNote creditNote, Sale sale)
    {
        // A null FiscalStatut means the original sale never entered certification, so the credit
        // note doesn't either.
        if (sale.FiscalStatut == null || !FiscalConfig.IsActive) return;
        var provider = FiscalProviders.For(sale.FiscalSysteme ?? "");
        if (provider is not { SupportsRefunds: true }) return;
        creditNote.FiscalStatut = "En attente";
        // Copied from the sale rather than the current settings, so the refund goes to the same
        // system and environment as the invoice.
        creditNote.FiscalSysteme = sale.FiscalSysteme;
        creditNote.FiscalEnvironnement = sale.FiscalEnvironnement;
    }

    /// <summary>Rattrapage en arrière-plan. Ne bloque jamais.</summary>
    public static void Kick()
    {
        if (!FiscalConfig.IsActive) return;
        // Fire-and-forget: the caller never waits and any exception is only logged. A fresh
        // context comes from DbFactory because an EF context can't be used by two threads at once.
        _ = Task.Run(async () =>
        {
            try
            {
                await using var db = DbFactory();
                await ProcessPendingAsync(db);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "FiscalCertificationService.Kick");
            }
        });
    }

    /// <summary>Envoie tout ce qui attend certification, dans l'ordre de création (les avoirs en dernier).</summary>
    public static async Task<int> ProcessPendingAsync(AppDbContext db, CancellationToken ct = default)
    {
        if (!FiscalConfig.IsActive) return 0;
        // This return comes before the try, so an overlapping call neither clears the flag nor
        // raises Processed.
        if (Interlocked.Exchange(ref _running, 1) == 1) return 0;
        try
        {
            // Only Ids are read, untracked; each certify call then loads its own tracked entity.
            // Records at MaxAttempts drop out until RetryAsync resets the counter.
            var saleIds = await db.Sales.AsNoTracking()
                .Where(s => s.FiscalStatut == "En attente" && s.FiscalTentatives < MaxAttempts)
                .OrderBy(s => s.Id).Select(s => s.Id).ToListAsync(ct);
            int done = 0;
            bool blocked = false;
            foreach (var id in saleIds)
            {
                var st = await CertifySaleAsync(db, id, ct);
                // An "Erreur" result is skipped and the loop goes on. "En attente" means missing
                // configuration or a retryable failure, so later sales would likely fail the same
                // way and the pass stops.
                if (st == "Certifiée") done++;
                else if (st == "En attente") { blocked = true; break; }
            }
            // Credit notes run only when no sale stayed pending, since each one needs its original
            // sale certified first.
            if (!blocked)
            {
                var noteIds = await db.CreditNotes.AsNoTracking()
                    .Where(c => c.FiscalStatut == "En attente" && c.FiscalTentatives < MaxAttempts)
                    .OrderBy(c => c.Id).Select(c => c.Id).ToListAsync(ct);
                // Unlike sales, a pending credit note stops the loop only when its stored error
                // looks like a network failure; a note merely waiting for its original is passed
                // over. The note is read from the context's Local cache, where
                // CertifyCreditNoteAsync left it tracked.
                foreach (var id in noteIds)
                {
                    var st = await CertifyCreditNoteAsync(db, id, ct);
                    if (st == "Certifiée") done++;
                    else if (st == "En attente" &&
                             IsNetworkError(db.CreditNotes.Local.FirstOrDefault(c => c.Id == id)?.FiscalErreur)) break;
                }
            }
            return done;
        }
        finally
        {
            // Cleared in finally so that an exception or cancellation doesn't block every later
            // pass; Processed fires after each pass that took the flag.
            Interlocked.Exchange(ref _running, 0);
            Processed?.Invoke();
        }
    }

    /// <summary>Modèle de facture (B2B / B2C / ...) dicté par la fiche du client.</summary>
    public static string TemplateFor(Customer? customer)
    {
        // A walk-in or missing customer is B2C. A category listed in FiscalTemplates.All wins;
        // otherwise a non-blank Ncc makes it B2B, e.g. a customer with an Ncc and no category
        // gives "B2B".
        if (customer == null || customer.IsClientComptant) return "B2C";
        if (!string.IsNullOrWhiteSpace(customer.CategorieFiscale) && FiscalTemplates.All.Contains(customer.CategorieFiscale))
            return customer.CategorieFiscale;
        return string.IsNullOrWhiteSpace(customer.Ncc) ? "B2C" : "B2B";
    }

    /// <summary>Construit l'écriture neutre d'une vente à partir des données déjà chargées.</summary>
    public static async Task<FiscalInvoice> BuildInvoiceAsync(AppDbContext db, Sale sale)
    {
        // Uses lines already included by CertifySaleAsync and queries only when none are loaded.
        var lines = sale.Lines.Count > 0
            ? sale.Lines.ToList()
            : await db.SaleLines.AsNoTracking().Where(l => l.SaleId == sale.Id).ToListAsync();
        User? user = sale.VendeurId is { } uid ? await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == uid) : null;
        Customer? customer = sale.Customer ?? (sale.CustomerId is { } cid ? await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == cid) : null);
        bool namedCustomer = customer != null && !customer.IsClientComptant;
        string template = TemplateFor(customer);

        var fiscalLines = new List<FiscalInvoiceLine>();
        // Lines with zero or negative quantity are left out, which also keeps the division below
        // safe; Id order keeps the line order stable between attempts.
        foreach (var l in lines.Where(l => l.Quantite > 0).OrderBy(l => l.Id))
        {
            // Prix unitaire + remise en % calculée sur le montant brut de la ligne.
            decimal unitHt = l.PrixUnitaire * l.Quantite;
            // With no unit price, the price is derived from the line total: TotalTTC 2500 for
            // Quantite 2 gives 1250.
            decimal unitPrice = l.PrixUnitaire > 0 ? l.PrixUnitaire : Math.Round(l.TotalTTC / l.Quantite, 2);
            // Compares the gross line amount with the actual total. For example, PrixUnitaire
            // 1000, Quantite 3, TotalTTC 2700: 3000 - 2700 = 300, and 100 * 300 / 3000 = 10. Gaps
            // of half a cent or less count as no discount, and a zero price gives 0.
            decimal discount = unitHt > 0 && unitHt - l.TotalTTC > 0.005m ? Math.Round(100 * (unitHt - l.TotalTTC) / unitHt, 4) : 0;
            fiscalLines.Add(new FiscalInvoiceLine(l.ProductReference ?? "", l.ProductName ?? "Article",
                l.Quantite, unitPrice, l.TauxTva, discount, l.Id, null));
        }
        // Shipping becomes its own line with quantity 1 and code PORT, so the line totals cover
        // it.
        if (sale.FraisTransportTTC > 0)
            fiscalLines.Add(new FiscalInvoiceLine("PORT", "Frais de transport", 1, sale.FraisTransportTTC, sale.TauxTvaTransport, 0, null, null));

        // Remise globale (facture) éventuelle.
        decimal sum = fiscalLines.Sum(i => i.TotalTtc);
        decimal globalDiscount = sum > 0 && sum - sale.Total > 1 ? Math.Round(100 * (sum - sale.Total) / sum, 4) : 0;

        // Vente à crédit : rien n'a été encaissé alors qu'un montant reste dû.
        bool credit = sale.MontantPaye <= 0.005m && sale.NetAPayer > 0.005m;

        // Named customers send their own tax id, name and address. Walk-ins use the sale's typed
        // name unless it is blank or "Client comptant", otherwise the configured walk-in name.
        // Phone and email fall back to the walk-in values in both cases.
        return new FiscalInvoice
        {
            Numero = sale.Numero ?? sale.Id.ToString(),
            Date = sale.DateVente,
            TaxpayerId = FiscalConfig.EffectiveTaxpayerId,
            PointOfSale = NullIfEmpty(FiscalConfig.PointOfSale),
            Establishment = NullIfEmpty(FiscalConfig.Establishment),
            SellerName = user?.DisplayName ?? (sale.CreatedByUserName ?? "Vendeur"),
            SellerId = user?.Id.ToString(),
            Template = template,
            ClientTaxId = namedCustomer ? NullIfEmpty(customer!.Ncc) : null,
            ClientName = namedCustomer ? customer!.Nom : (NullIfEmpty(sale.NomClient) is { } n && !n.Equals("Client comptant", StringComparison.OrdinalIgnoreCase) ? n : FiscalConfig.EffectiveWalkInName),
            ClientPhone = namedCustomer ? NullIfEmpty(customer!.Telephone) ?? NullIfEmpty(FiscalConfig.EffectiveWalkInPhone) : NullIfEmpty(FiscalConfig.EffectiveWalkInPhone),
            ClientEmail = namedCustomer ? NullIfEmpty(customer!.Email) ?? NullIfEmpty(FiscalConfig.EffectiveWalkInEmail) : NullIfEmpty(FiscalConfig.EffectiveWalkInEmail),
            ClientAddress = namedCustomer ? NullIfEmpty(customer!.Adresse) : null,
            PaymentMode = credit ? "Crédit" : sale.ModePaiement,
            ExemptionCode = FiscalConfig.ExemptionCode,
            GlobalDiscountPercent = globalDiscount,
            CommercialMessage = $"Facture {sale.Numero}",
            TotalTtc = sale.Total,
            Lines = fiscalLines
        };
    }

    /// <summary>
    /// Blank or whitespace-only values become null; others come back trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Certifie une vente. Retourne l'état final : Certifiée / En attente / Erreur.</summary>
    public static async Task<string> CertifySaleAsync(AppDbContext db, int saleId, CancellationToken ct = default)
    {
        // FirstAsync throws when the Id doesn't exist. The sale is tracked, so the fields set
        // below are written by SaveChangesAsync.
        var sale = await db.Sales
            .Include(s => s.Lines).Include(s => s.Customer).FirstAsync(s => s.Id == saleId, ct);
        // An already certified sale returns at once, with no new call and no attempt counted.
        if (sale.FiscalStatut == "Certifiée") return "Certifiée";

        // Values stored by MarkPending come first; the current settings apply only when they are
        // null.
        var system = FiscalCatalog.System(sale.FiscalSysteme ?? FiscalConfig.System.Code);
        var environment = sale.FiscalEnvironnement ?? FiscalConfig.Environment;
        var provider = FiscalProviders.For(system.Code);
        var apiKey = FiscalConfig.LoadApiKey(environment);
        var url = FiscalConfig.EffectiveUrl(environment);

        // Counted before the configuration check, so a sale waiting on a missing key or an unknown
        // system still reaches MaxAttempts and leaves automatic passes.
        sale.FiscalTentatives++;
        if (provider == null || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(url))
        {
            sale.FiscalErreur = provider == null
                ? $"Système « {system.Name} » non intégré."
                : "Clé d'API ou adresse de l'API manquante (Paramètres > Certification fiscale).";
            await db.SaveChangesAsync(ct);
            // The status stays "En attente" with the reason in FiscalErreur, which lists the sale
            // in GetErrorsAsync and stops the pass in ProcessPendingAsync.
            return "En attente";
        }

        try
        {
            var invoice = await BuildInvoiceAsync(db, sale);
            var cert = await provider.CertifyAsync(url, apiKey, invoice, ct);
            sale.FiscalStatut = "Certifiée";
            sale.FiscalNumero = cert.Numero;
            sale.FiscalQr = cert.QrPayload;
            sale.FiscalSceau = cert.Seal;
            sale.FiscalDate = cert.CertifiedAt;
            sale.FiscalErreur = null;
            sale.FiscalInvoiceId = cert.InvoiceId;
            // Certified item ids are kept as JSON; CertifyCreditNoteAsync later maps credit note
            // lines to them by SaleLineId.
            sale.FiscalItemsJson = cert.Items.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(cert.Items);
            await db.SaveChangesAsync(ct);
            // The sticker balance is saved only when the provider returned one.
            if (cert.StickerBalance.HasValue) FiscalConfig.SaveStickerBalance(db, cert.StickerBalance, cert.StickerWarning);
            LoggerService.Log("FISCAL", $"Vente {sale.Numero} certifiée ({system.Code}, {environment}) : {cert.Numero}.");
            CloudSync.RequestCatalogSync(false); // timbre restant partagé : le catalogue le redescend aux caisses
            return "Certifiée";
        }
        catch (FiscalCertificationException ex)
        {
            sale.FiscalErreur = ex.Message;
            // A retryable failure keeps the sale pending until attempt MaxAttempts; a
            // non-retryable one ends in "Erreur" at once. Only FiscalCertificationException is
            // caught, so other exceptions reach the caller without this save.
            if (!ex.Retryable || sale.FiscalTentatives >= MaxAttempts) sale.FiscalStatut = "Erreur";
            await db.SaveChangesAsync(ct);
            LoggerService.LogWarning("FISCAL", $"Vente {sale.Numero} non certifiée : {ex.Message}");
            return sale.FiscalStatut;
        }
    }

    /// <summary>Certifie un avoir (un seul appel lorsque le système le permet).</summary>
    public static async Task<string> CertifyCreditNoteAsync(AppDbContext db, int creditNoteId, CancellationToken ct = default)
    {
        var note = await db.CreditNotes.Include(c => c.Lines).FirstAsync(c => c.Id == creditNoteId, ct);
        if (note.FiscalStatut == "Certifiée") return "Certifiée";
        // The original sale is only read here, so it is loaded untracked.
        var original = await db.Sales.AsNoTracking().FirstAsync(s => s.Id == note.SaleId, ct);

        note.FiscalTentatives++;
        // The refund refers to the original's FiscalInvoiceId, so nothing is sent before the
        // original is certified. If the original ended in "Erreur", so does the note; otherwise
        // the note keeps its status and only the reason is stored.
        if (original.FiscalStatut != "Certifiée" || string.IsNullOrWhiteSpace(original.FiscalInvoiceId))
        {
            note.FiscalErreur = original.FiscalStatut == "Erreur"
                ? "La facture d'origine n'a pas été certifiée : corrigez-la d'abord."
                : "En attente de la certification de la facture d'origine.";
            if (original.FiscalStatut == "Erreur") note.FiscalStatut = "Erreur";
            await db.SaveChangesAsync(ct);
            return note.FiscalStatut;
        }

        var system = FiscalCatalog.System(note.FiscalSysteme ?? original.FiscalSysteme);
        // The note's own values come first, then the original's, then the current setting.
        var environment = note.FiscalEnvironnement ?? original.FiscalEnvironnement ?? FiscalConfig.Environment;
        var provider = FiscalProviders.For(system.Code);
        var apiKey = FiscalConfig.LoadApiKey(environment);
        var url = FiscalConfig.EffectiveUrl(environment);
        if (provider == null || !provider.SupportsRefunds || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(url))
        {
            note.FiscalErreur = provider == null || !provider.SupportsRefunds
                ? $"Avoirs non pris en charge pour {system.Name}."
                : "Clé d'API ou adresse de l'API manquante.";
            await db.SaveChangesAsync(ct);
            return "En attente";
        }

        // Correspondance lignes d'avoir -> articles certifiés de la facture d'origine.
        var certified = string.IsNullOrWhiteSpace(original.FiscalItemsJson)
            ? new List<FiscalCertifiedItem>()
            : System.Text.Json.JsonSerializer.Deserialize<List<FiscalCertifiedItem>>(original.FiscalItemsJson!) ?? new List<FiscalCertifiedItem>();
        var adjusted = new List<(string ItemId, decimal Quantity)>();
        // Each credit note line with a positive quantity must match a certified item through
        // SaleLineId. One missing match marks the whole note "Erreur" with no call sent, and the
        // counter still advances. With no stored items, any such line fails this way.
        foreach (var line in note.Lines.Where(l => l.Quantite > 0))
        {
            var match = certified.FirstOrDefault(i => i.SaleLineId == line.SaleLineId);
            if (match == null)
            {
                note.FiscalStatut = "Erreur";
                note.FiscalErreur = "Article de l'avoir introuvable dans la facture certifiée d'origine.";
                await db.SaveChangesAsync(ct);
                return "Erreur";
            }
            adjusted.Add((match.ItemId, line.Quantite));
        }

        try
        {
            // A single refund call carries every matched item id and its quantity against the
            // original invoice id.
            var cert = await provider.RefundAsync(url, apiKey, new FiscalRefund(original.FiscalInvoiceId!, adjusted), ct);
            note.FiscalStatut = "Certifiée";
            note.FiscalNumero = cert.Numero;
            note.FiscalQr = cert.QrPayload;
            note.FiscalDate = cert.CertifiedAt;
            note.FiscalErreur = null;
            await db.SaveChangesAsync(ct);
            if (cert.StickerBalance.HasValue) FiscalConfig.SaveStickerBalance(db, cert.StickerBalance, cert.StickerWarning);
            LoggerService.Log("FISCAL", $"Avoir {note.Numero} certifié ({system.Code}, {environment}) : {cert.Numero}.");
            CloudSync.RequestCatalogSync(false); // timbre restant partagé : le catalogue le redescend aux caisses
            return "Certifiée";
        }
        catch (FiscalCertificationException ex)
        {
            note.FiscalErreur = ex.Message;
            // Same retry rule as for sales: the note stays pending until MaxAttempts unless the
            // failure is not retryable.
            if (!ex.Retryable || note.FiscalTentatives >= MaxAttempts) note.FiscalStatut = "Erreur";
            await db.SaveChangesAsync(ct);
            LoggerService.LogWarning("FISCAL", $"Avoir {note.Numero} non certifié : {ex.Message}");
            return note.FiscalStatut;
        }
    }

    /// <summary>
    /// Decides only from the stored message text, so the words searched here must match those the
    /// providers put in their network error messages.
    /// </summary>
    private static bool IsNetworkError(string? message) =>
        message != null && (message.Contains("injoignable") || message.Contains("pas répondu") || message.Contains("indisponible"));

    /// <summary>Relance manuelle d'une vente.</summary>
    public static async Task RetryAsync(AppDbContext db, int saleId)
    {
        var sale = await db.Sales.FirstAsync(s => s.Id == saleId);
        // Certified sales, and sales that never entered certification, are left as they are; a
        // sale in "Erreur" can be sent again.
        if (sale.FiscalStatut is "Certifiée" or null) return;
        sale.FiscalStatut = "En attente";
        // Resetting the counter brings the sale back under MaxAttempts, so the next pass selects
        // it.
        sale.FiscalTentatives = 0;
        await db.SaveChangesAsync();
        Kick();
    }

    /// <summary>(en attente, en erreur, certifiées) — pour la page d'état.</summary>
    public static async Task<(int Pending, int Errors, int Certified)> GetCountsAsync(AppDbContext db)
    {
        // One grouped query on the status; sales with a null status are left out.
        var rows = await db.Sales.AsNoTracking()
            .Where(s => s.FiscalStatut != null)
            .GroupBy(s => s.FiscalStatut!)
            .Select(g => new { Key = g.Key!, N = g.Count() })
            .ToListAsync();
        // A status with no rows counts as 0.
        int Get(string k) => rows.FirstOrDefault(r => r.Key == k)?.N ?? 0;
        return (Get("En attente"), Get("Erreur"), Get("Certifiée"));
    }

    /// <summary>Dernières ventes en erreur ou en attente, pour diagnostiquer.</summary>
    public static Task<List<Sale>> GetErrorsAsync(AppDbContext db, int take = 50) =>
        db.Sales.AsNoTracking()
            .Where(s => s.FiscalStatut == "Erreur" || (s.FiscalStatut == "En attente" && s.FiscalErreur != null))
            .OrderByDescending(s => s.Id).Take(take).ToListAsync();

    /// <summary>Déclenché après chaque passe de rattrapage, pour rafraîchir l'affichage des états fiscaux.</summary>
    public static event Action? Processed;

    /// <summary>Fabrique de contextes de base de données.</summary>
    public static Func<AppDbContext> DbFactory { get; set; } = () => new AppDbContext();
}
