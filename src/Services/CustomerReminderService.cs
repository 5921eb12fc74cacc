/*
 * Builds payment reminders for account customers who have unpaid invoices that are overdue or
 * coming due soon. GetTargetsAsync groups those invoices into one ReminderTarget per customer and
 * attaches each customer's most recent reminder. BuildMessage turns a target into French reminder
 * text. WhatsAppUrl turns the target and message into a prefilled link, and RecordAsync logs the
 * reminder that was sent. GetHistoryAsync reads the stored reminders back, newest first.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Relances automatiques aux clients : factures en retard / bientôt dues, synthétisées
/// par client, message prêt à envoyer (WhatsApp, etc.), historique des relances.
/// </summary>
public static class CustomerReminderService
{
    /// <summary>
    /// Clients à relancer : comptes clients (jamais le « client comptant »), avec factures
    /// impayées échues ou dues dans les <paramref name="daysAhead"/> prochains jours.
    /// </summary>
    public static async Task<List<ReminderTarget>> GetTargetsAsync(
        AppDbContext db, int daysAhead = 3, DateTime? today = null)
    {
        // The date part only is kept, so the late-day counts below are whole calendar days.
        var day = (today ?? DateTime.Today).Date;
        // The cutoff is the day after the window ends, and a negative daysAhead is clamped to 0.
        // For example, today the 10th with daysAhead 3 gives the 14th; daysAhead -5 gives the
        // 11th.
        var rows = await CustomerDueDateService.GetOverdueAsync(
            db, null, day.AddDays(Math.Max(0, daysAhead) + 1));

        // Rows with no customer cannot be addressed to anyone, so they are dropped before any
        // other query runs.
        var lines = rows.Where(r => r.CustomerId.HasValue).ToList();
        // Returning early here also skips the two database queries below.
        if (lines.Count == 0) return new List<ReminderTarget>();

        var ids = lines.Select(r => r.CustomerId!.Value).Distinct().ToList();
        var customers = await db.Customers.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id);

        // Every reminder for these customers is loaded, and the latest one per customer is picked
        // in memory.
        var reminderRows = await db.CustomerReminders.AsNoTracking()
            .Where(r => ids.Contains(r.CustomerId))
            .Select(r => new { r.CustomerId, r.Date, r.Canal })
            .ToListAsync();
        var lastReminders = reminderRows
            .GroupBy(r => r.CustomerId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.Date).First());

        // A group is dropped if its customer record was not found or is the cash customer, so the
        // customers[g.Key] lookup below cannot fail.
        return lines
            .GroupBy(r => r.CustomerId!.Value)
            .Where(g => customers.TryGetValue(g.Key, out var c) && !c.IsClientComptant)
            .Select(g =>
            {
                var customer = customers[g.Key];
                lastReminders.TryGetValue(g.Key, out var last);
                // Days late is clamped at 0. An invoice due on the 8th, read on the 10th, gives 2;
                // one due on the 12th gives 0.
                return new ReminderTarget
                {
                    CustomerId = customer.Id,
                    Client = customer.Nom,
                    Telephone = customer.Telephone ?? string.Empty,
                    Factures = g.Select(r => new ReminderInvoice(
                            r.SaleId, r.Numero, r.DateEcheance, r.Reste,
                            Math.Max(0, (day - r.DateEcheance.Date).Days)))
                        .OrderBy(f => f.DateEcheance).ToList(),
                    DerniereRelance = last?.Date,
                    DernierCanal = last?.Canal,
                };
            })
            .OrderByDescending(t => t.RetardMax)
            .ThenByDescending(t => t.Total)
            .ToList();
    }

    /// <summary>
    /// Message de relance prêt à envoyer. Les dates sont dues : si des factures sont
    /// déjà bien en retard, on ne dit pas « bientôt » à leur sujet.
    /// </summary>
    public static string BuildMessage(ReminderTarget target,
        string? companyName = null, string? companyPhone = null, string? paymentInfo = null)
    {
        // Amounts are rounded to whole units. For example, 12500.6 formats as "12 501 FCFA" once
        // the non-breaking separators are replaced with plain spaces.
        var fr = CultureInfo.GetCultureInfo("fr-FR");
        string Amount(decimal v)
        {
            // Montants à la française, espaces insécables remplacés par des espaces simples.
            var s = Math.Round(v, 0).ToString("N0", fr).Replace('\u202F', ' ').Replace('\u00A0', ' ');
            return s + " FCFA";
        }

        // A blank company name or phone falls back to configuration. Payment info falls back only
        // when null, so passing an empty string leaves out the payment sentence.
        var shop = string.IsNullOrWhiteSpace(companyName) ? AppConfig.CompanyName : companyName;
        var phone = string.IsNullOrWhiteSpace(companyPhone) ? AppConfig.Telephone : companyPhone;
        var payment = paymentInfo ?? AppConfig.ReminderPaymentInfo;

        var sb = new StringBuilder();
        sb.Append("Bonjour ").Append(target.Client.Trim()).Append(",\n\n");

        // Each invoice lands in exactly one of the two lists, depending on Echue.
        var echues = target.Factures.Where(f => f.Echue).ToList();
        var aVenir = target.Factures.Where(f => !f.Echue).ToList();

        if (echues.Count > 0)
        {
            sb.Append("Sauf erreur de notre part, ")
              .Append(echues.Count == 1 ? "la facture suivante reste à régler"
                                        : "les factures suivantes restent à régler")
              .Append(" :\n");
            foreach (var f in echues)
                sb.Append("- ").Append(f.Numero).Append(" : ").Append(Amount(f.Reste))
                  .Append(" (échue le ").Append(f.DateEcheance.ToString("dd/MM/yyyy")).Append(")\n");
        }
        if (aVenir.Count > 0)
        {
            // When overdue invoices were listed first, the upcoming ones get a short continuation
            // header. Otherwise the opening sentence is singular or plural to match the count.
            sb.Append(echues.Count > 0 ? "Et à échéance prochaine :\n"
                                       : "Petit rappel : ")
              .Append(echues.Count > 0 ? string.Empty
                                       : aVenir.Count == 1 ? "la facture suivante arrive à échéance :\n"
                                                           : "les factures suivantes arrivent à échéance :\n");
            foreach (var f in aVenir)
                sb.Append("- ").Append(f.Numero).Append(" : ").Append(Amount(f.Reste))
                  .Append(" (échéance le ").Append(f.DateEcheance.ToString("dd/MM/yyyy")).Append(")\n");
        }

        // The total comes from the target itself, not from summing the listed lines.
        sb.Append("Total : ").Append(Amount(target.Total)).Append(".\n");

        if (!string.IsNullOrWhiteSpace(payment))
        {
            sb.Append("\nVous pouvez régler par ").Append(payment.Trim()).Append(".\n");
        }

        sb.Append("\nSi le règlement a déjà été effectué, merci de ne pas tenir compte de ce message.\n")
          .Append("Merci de votre confiance.");

        if (!string.IsNullOrWhiteSpace(shop)) sb.Append("\n").Append(shop.Trim());
        // The phone is appended even when the shop name is blank, and it then follows the
        // thank-you line directly.
        if (!string.IsNullOrWhiteSpace(phone)) sb.Append(" — ").Append(phone.Trim());

        return sb.ToString();
    }

    /// <summary>Conversation WhatsApp pré-remplie (même logique/numérotation que les reçus).</summary>
    public static string? WhatsAppUrl(ReminderTarget target, string message)
        => WhatsAppReceiptService.BuildWhatsAppUrl(target.Telephone, message);

    /// <summary>Journalise une relance effectuée.</summary>
    public static async Task<CustomerReminder> RecordAsync(
        AppDbContext db, ReminderTarget target, string canal, string message, User? user)
    {
        // The timestamp is local time. A null message is stored as an empty string.
        var reminder = new CustomerReminder
        {
            CustomerId = target.CustomerId,
            Date = DateTime.Now,
            Canal = canal,
            Factures = target.FacturesDisplay,
            Montant = target.Total,
            Message = message ?? string.Empty,
            UserId = user?.Id,
            UserName = user?.DisplayName,
        };
        db.CustomerReminders.Add(reminder);
        await db.SaveChangesAsync();
        // A cloud sync is requested only after the save succeeds; if SaveChangesAsync throws, no
        // sync is requested.
        CloudSync.RequestCatalogSync();
        return reminder;
    }

    /// <summary>Historique des relances d'un client (plus récentes d'abord).</summary>
    public static Task<List<CustomerReminder>> GetHistoryAsync(AppDbContext db, int customerId)
        => db.CustomerReminders.AsNoTracking()
            .Where(r => r.CustomerId == customerId)
            .OrderByDescending(r => r.Date)
            .ThenByDescending(r => r.Id)
            .ToListAsync();
}
