/*
 * Tracks the life of quotes and proforma invoices: it expires overdue ones, accepts them, records
 * deposits through the cash register, lists quotes to chase and computes conversion figures. Every
 * method works on the caller's AppDbContext. The methods that change data save through that
 * context, and AcceptAsync and RecordDepositAsync then request a cloud sync. BuildSummaryAsync
 * passes one reference day to both GetConversionStatsAsync and GetToFollowUpAsync, so the two
 * figures cover the same date.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services;

public static class QuoteTrackingService
{
    /// <summary>
    /// Both spellings count as open: a "Devis" takes the masculine status form and a "Facture
    /// proforma" the feminine one.
    /// </summary>
    private static readonly string[] OpenStatuses = ["Envoyé", "Envoyée"];
    private static readonly string[] QuoteTypes = ["Devis", "Facture proforma"];

    public static async Task<int> ExpireOverdueQuotesAsync(AppDbContext db, DateTime? today = null)
    {
        var day = (today ?? DateTime.Today).Date;

        // Type, draft flag and status are filtered in the database, but the due-date test runs in
        // memory after ToListAsync. Only calendar dates are compared, so a quote due on the 10th
        // is still open on the 10th and expires from the 11th.
        var expired = (await db.SalesDocuments
                .Where(d => !d.EstBrouillon
                         && QuoteTypes.Contains(d.TypeDocument)
                         && d.DateEcheance != null
                         && OpenStatuses.Contains(d.Statut))
                .ToListAsync())
            .Where(d => d.DateEcheance!.Value.Date < day)
            .ToList();

        foreach (var quote in expired)
        {
            // The expired status keeps the same gender agreement as the open status.
            quote.Statut = quote.TypeDocument == "Devis" ? "Expiré" : "Expirée";
            quote.DerniereModification = DateTime.Now;
        }

        // When nothing expired, no save happens and 0 is returned.
        if (expired.Count > 0) await db.SaveChangesAsync();
        return expired.Count;
    }

    public static async Task AcceptAsync(AppDbContext db, int documentId, User currentUser)
    {
        // Administrators skip the CanCreateSales check, but an inactive account is refused
        // whatever its role.
        if (!currentUser.Actif || (currentUser.Role != "Administrateur" && !currentUser.CanCreateSales))
            throw new UnauthorizedAccessException("Vous n'avez pas la permission de modifier ce document.");

        var doc = await db.SalesDocuments.FirstOrDefaultAsync(d => d.Id == documentId)
                  ?? throw new InvalidOperationException("Document introuvable.");
        if (doc.EstBrouillon || !QuoteTypes.Contains(doc.TypeDocument))
            throw new InvalidOperationException("Seuls les devis et factures proforma envoyés peuvent être acceptés.");
        if (doc.IsClosedOrConverted)
            throw new InvalidOperationException("Ce document a déjà été converti, refusé ou annulé.");

        // Acceptance applies only to the two quote types, not to delivery notes.
        doc.Statut = doc.TypeDocument == "Devis" ? "Accepté" : "Acceptée";
        doc.DerniereModification = DateTime.Now;
        await db.SaveChangesAsync();
        // The sync is requested only after the save, so it runs on the stored status.
        CloudSync.RequestCatalogSync();
    }

    /// <summary>
    /// Encaisse un acompte sur le document : une entrée de caisse est enregistrée et le total versé
    /// est reporté sur le document, qui sait ainsi afficher acompte versé et reste à payer.
    /// </summary>
    public static async Task<CashMovement> RecordDepositAsync(AppDbContext db, int documentId, decimal amount, User currentUser)
    {
        if (!currentUser.Actif || !currentUser.CanEncaisserReglements)
            throw new UnauthorizedAccessException("Vous n'avez pas la permission d'encaisser un règlement.");

        // The amount is rounded to a whole unit before validation. 12.5 becomes 13, and 0.4
        // becomes 0, which the next line rejects.
        amount = Math.Round(amount, 0, MidpointRounding.AwayFromZero);
        if (amount <= 0) throw new ArgumentException("Saisissez le montant de l'acompte.");

        var doc = await db.SalesDocuments.Include(d => d.Customer)
                      .FirstOrDefaultAsync(d => d.Id == documentId)
                  ?? throw new InvalidOperationException("Document introuvable.");
        // Unlike acceptance, a deposit may also be recorded on a validated delivery note.
        if (doc.EstBrouillon || doc.TypeDocument is not ("Devis" or "Facture proforma" or "Bon de livraison"))
            throw new InvalidOperationException("Un acompte s'encaisse sur un devis, une facture proforma ou un bon de livraison validé.");
        if (doc.IsClosedOrConverted || doc.Statut is "Expiré" or "Expirée")
            throw new InvalidOperationException("Ce document est converti, refusé, expiré ou annulé : l'acompte ne peut plus y être porté.");
        if (doc.Customer == null || doc.Customer.IsClientComptant)
            throw new InvalidOperationException("Un acompte doit être rattaché à un client identifié : choisissez le client du document.");

        // The 0.05 tolerance matters when the remaining balance has a fraction. With 599.96 left,
        // a rounded 600 is accepted, while 601 is rejected.
        var restant = doc.TotalTtc - doc.AcompteVerse;
        if (amount > restant + 0.05m)
            throw new ArgumentException($"L'acompte dépasse le reste à payer du document ({AppConfig.FormatAmount(Math.Max(0, restant))}).");

        // A deposit needs an open cash session, because the money is logged as a cash-register
        // entry.
        var session = await CashRegisterService.ResolveActiveSessionAsync(db)
                      ?? throw new InvalidOperationException("Ouvrez une session de caisse pour encaisser l'acompte.");
        // The document's context and customer id are passed so the cash movement is linked to the
        // same client as the document.
        var movement = await CashRegisterService.AddMovementAsync(
            session.Id, currentUser.Id,
            "Entree", amount,
            "Acompte client",
            $"Acompte sur {doc.TypeDocument.ToLowerInvariant()} {doc.Numero}",
            null,
            existingContext: db,
            customerId: doc.CustomerId);

        // This cap keeps AcompteVerse at or below TotalTtc even when the tolerance let the amount
        // go slightly over. In the 599.96 case, the total paid ends exactly at TotalTtc.
        doc.AcompteVerse = Math.Min(doc.TotalTtc, doc.AcompteVerse + amount);
        doc.DerniereModification = DateTime.Now;
        await db.SaveChangesAsync();
        CloudSync.RequestCatalogSync();
        return movement;
    }

    /// <summary>Devis encore ouverts à relancer : bientôt expirés ou sans réponse depuis 7 jours ou plus.</summary>
    public static async Task<List<SalesDocument>> GetToFollowUpAsync(AppDbContext db, DateTime? today = null, int daysAhead = 3)
    {
        var day = (today ?? DateTime.Today).Date;
        // AsNoTracking returns detached documents, so any changes made to them are not saved by
        // this context. Only quotes whose status is "Envoyé" are listed; proforma invoices are
        // excluded.
        var open = await db.SalesDocuments.AsNoTracking()
            .Include(d => d.Customer)
            .Where(d => !d.EstBrouillon && d.TypeDocument == "Devis" && d.Statut == "Envoyé")
            .ToListAsync();
        // With day 10 and daysAhead 3, a quote qualifies if it is due on or before the 13th
        // (including overdue ones) or was issued on or before the 3rd. Results are sorted by due
        // date, with undated quotes last, then by issue date.
        return open
            .Where(d => (d.DateEcheance.HasValue && d.DateEcheance.Value.Date <= day.AddDays(daysAhead))
                     || d.DateEmission.Date <= day.AddDays(-7))
            .OrderBy(d => d.DateEcheance ?? DateTime.MaxValue)
            .ThenBy(d => d.DateEmission)
            .ToList();
    }

    /// <summary>
    /// Taux de transformation des devis émis sur une période : un devis compte comme transformé
    /// s'il est passé en « Converti » ou s'il a donné naissance à un document enfant (bon de commande,
    /// facture...), même au-delà de la période de calcul.
    /// </summary>
    public static async Task<QuoteConversionStats> GetConversionStatsAsync(AppDbContext db, DateTime from, DateTime to)
    {
        var start = from.Date;
        // The end bound is the day after `to` and is exclusive, so the whole last day is included.
        var end = to.Date.AddDays(1);

        // All non-draft quotes are loaded and the period filter is applied in memory.
        var emitted = await db.SalesDocuments.AsNoTracking()
            .Where(d => !d.EstBrouillon && d.TypeDocument == "Devis")
            .Select(d => new { d.Id, d.Statut, d.DateEmission, d.TotalTtc })
            .ToListAsync();

        var inPeriod = emitted
            .Where(d => d.DateEmission >= start && d.DateEmission < end)
            .ToList();

        var ids = inPeriod.Select(q => q.Id).ToList();
        HashSet<int> withChild;
        // With no quotes in the period, the child-document query is skipped.
        if (ids.Count == 0)
        {
            withChild = [];
        }
        else
        {
            // A non-draft child document marks its source as converted, whatever the child's own
            // date.
            var convertedIds = await db.SalesDocuments.AsNoTracking()
                .Where(d => d.SourceDocumentId != null && ids.Contains(d.SourceDocumentId!.Value) && !d.EstBrouillon)
                .Select(d => d.SourceDocumentId!.Value)
                .ToListAsync();
            withChild = convertedIds.ToHashSet();
        }

        // Conversion takes priority over status. An "Accepté" quote that has a child counts only
        // as converted, so the per-status counts never overlap with the converted count.
        bool Converted(int id, string statut) => statut == "Converti" || withChild.Contains(id);

        var converted = inPeriod.Where(q => Converted(q.Id, q.Statut)).ToList();
        return new QuoteConversionStats(
            inPeriod.Count,
            converted.Count,
            inPeriod.Count(q => !Converted(q.Id, q.Statut) && q.Statut == "Accepté"),
            inPeriod.Count(q => !Converted(q.Id, q.Statut) && q.Statut == "Refusé"),
            inPeriod.Count(q => !Converted(q.Id, q.Statut) && q.Statut == "Expiré"),
            inPeriod.Count(q => !Converted(q.Id, q.Statut) && q.Statut == "Envoyé"),
            inPeriod.Sum(q => q.TotalTtc),
            converted.Sum(q => q.TotalTtc));
    }

    public static async Task<string> BuildSummaryAsync(AppDbContext db, DateTime? today = null)
    {
        var day = (today ?? DateTime.Today).Date;
        // The range from day minus 89 to day, both inclusive, covers exactly 90 days.
        var stats = await GetConversionStatsAsync(db, day.AddDays(-89), day);
        var toFollowUp = (await GetToFollowUpAsync(db, day)).Count;
        // An empty string means there is nothing to report.
        if (stats.Emis == 0 && toFollowUp == 0) return string.Empty;

        return $"90 derniers jours : {stats.Emis} devis, {stats.Convertis} transformé(s) en vente " +
               $"({stats.TauxTransformation:0.#} %), {AppConfig.FormatAmount(stats.MontantConverti)} " +
               $"sur {AppConfig.FormatAmount(stats.MontantEmis)}. " +
               (toFollowUp > 0
                   ? $"{toFollowUp} devis à relancer (bientôt expirés ou sans réponse depuis 7 jours)."
                   : "Aucun devis à relancer.");
    }
}
