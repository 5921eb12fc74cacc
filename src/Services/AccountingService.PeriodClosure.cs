using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Service Comptabilité : journal, plan comptable et balance (conventions SYSCOHADA).
    /// </summary>
    public static partial class AccountingService
    {
        // ============================================================================
        // Clôture définitive de période : figer la comptabilité des jours passés
        // (les chiffres déjà arrêtés ne doivent jamais changer).
        // ============================================================================

        /// <summary>
        /// Clôture DÉFINITIVE de période : fige tout ce qui est antérieur à la date basse.
        /// Chaînage cryptographique des clôtures (GENESIS puis empreinte de la clôture précédente) :
        /// toute ligne antidatée devient détectable (anomalie d'intégrité).
        ///
        /// Règles : seul l'administrateur ; la date doit être au plus la veille (on clôture le passé,
        /// jamais aujourd'hui ni le futur) ; chaque écriture de la période doit être équilibrée ;
        /// les brouillons de vente sont exclus ; l'empreinte couvre les pièces
        /// de ventes ET les écritures comptables de la période.
        /// </summary>
        public static async Task<PeriodClosure> CloturerPeriodeDefinitivementAsync(
            int userId, DateTime closedUntilDate, string? motif, AppDbContext? existingDb = null)
        {
            bool ownDb = existingDb == null;
            var db = existingDb ?? new AppDbContext();
            try
            {
                var user = await db.Users.FindAsync(userId);
                if (user == null || !user.IsAdmin)
                    throw new UnauthorizedAccessException("Seul un administrateur peut clôturer définitivement une période.");

                var date = closedUntilDate.Date;
                // Only past days can be closed; today and future dates are rejected.
                if (date >= DateTime.Today.Date)
                    throw new ArgumentException("La date de clôture de période doit être au plus la veille (date passée).");

                await using var tx = await db.Database.BeginNestableTransactionAsync();

                // The latest closure is read inside the transaction, so the duplicate-date check
                // and the chained hash both rely on it.
                var derniere = await db.PeriodClosures.OrderByDescending(c => c.ClosedUntilDate).FirstOrDefaultAsync();
                // Closures must move strictly forward: a date equal to or before the last closed
                // date is refused.
                if (derniere != null && date <= derniere.ClosedUntilDate.Date)
                    throw new InvalidOperationException(
                        $"Une clôture définitive existe déjà jusqu'au {derniere.ClosedUntilDate:dd/MM/yyyy}. Choisissez une date postérieure.");

                // Entries and sales are taken strictly before the day after the closing date, so
                // anything timestamped during the closing day itself is included.
                var borneSupExclue = date.AddDays(1);
                var ecritures = await db.JournalEntries.AsNoTracking()
                    .Include(e => e.Lines)
                    .Where(e => e.Date < borneSupExclue)
                    .OrderBy(e => e.Id)
                    .ToListAsync();

                // Garde-fou comptable : on ne fige QUE ce qui est sain.
                foreach (var e in ecritures)
                {
                    var debit = e.Lines.Sum(l => l.Debit);
                    var credit = e.Lines.Sum(l => l.Credit);
                    // A gap of at most 0.01 between debit and credit is accepted; one entry beyond
                    // it aborts the whole closure before anything is written.
                    if (Math.Abs(debit - credit) > 0.01m)
                        throw new InvalidOperationException(
                            $"Clôture impossible : l'écriture {e.Numero} du {e.Date:dd/MM/yyyy} n'est pas équilibrée (Débit {debit:N0} ≠ Crédit {credit:N0}).");
                }

                var ventes = await db.Sales.AsNoTracking()
                    .Where(s => s.DateVente < borneSupExclue && s.Statut != "Brouillon")
                    .OrderBy(s => s.Id)
                    .Select(s => new { s.Id, s.SaleUid, s.Numero, s.DateVente, s.Total })
                    .ToListAsync();

                // Empreinte : chaînage → ventes (par UID stable) → écritures.
                var sb = new StringBuilder();
                // The first closure chains from the literal GENESIS; each later one embeds the
                // previous hash, so changing an earlier closure's hash changes every hash after
                // it.
                sb.Append("PREV=").Append(derniere?.IntegrityHash ?? "GENESIS").Append('|');
                sb.Append("UNTIL=").Append(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('|');
                // Sales and entries come in ascending Id order, and amounts and dates use
                // invariant formats, so the same data always yields the same hash whatever the
                // machine culture.
                foreach (var v in ventes)
                    sb.Append("S:").Append(v.Id).Append(':').Append(v.SaleUid).Append(':').Append(v.Numero).Append(':')
                      .Append(v.DateVente.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)).Append(':')
                      .Append(v.Total.ToString("0.00", CultureInfo.InvariantCulture)).Append(';');
                foreach (var e in ecritures)
                {
                    // Totals are recomputed here because the balance loop above keeps no per-entry
                    // values.
                    var debit = e.Lines.Sum(l => l.Debit);
                    var credit = e.Lines.Sum(l => l.Credit);
                    sb.Append("E:").Append(e.Id).Append(':').Append(e.Numero).Append(':')
                      .Append(e.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(':')
                      .Append(debit.ToString("0.00", CultureInfo.InvariantCulture)).Append(':')
                      .Append(credit.ToString("0.00", CultureInfo.InvariantCulture)).Append(';');
                }
                var digest = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
                // Stored as 64 lowercase hex characters; the log shows only the first 12.
                var empreinte = Convert.ToHexString(digest).ToLowerInvariant();

                var origine = DocumentNumberingService.CaptureOrigin(db, userId);
                var cloture = new PeriodClosure
                {
                    ClosedUntilDate = date,
                    ClosedByUserId = user.Id,
                    ClosedByUserName = user.Nom,
                    OriginDeviceCode = origine.DeviceCode,
                    OriginDeviceId = origine.DeviceId,
                    OriginDeviceName = origine.DeviceName,
                    ClosedAtUtc = origine.CreatedAtUtc,
                    Motif = string.IsNullOrWhiteSpace(motif) ? null : motif.Trim(),
                    SalesCount = ventes.Count,
                    EntriesCount = ecritures.Count,
                    IntegrityHash = empreinte
                };
                db.PeriodClosures.Add(cloture);

                // La date de verrouillage avance jusqu'à la date clôturée si elle est antérieure.
                var settings = await GetSettingsAsync(db);
                // The lock date only moves forward; an existing lock later than this date stays
                // unchanged.
                if (!settings.DateVerrouillage.HasValue || settings.DateVerrouillage.Value.Date < date)
                {
                    settings.DateVerrouillage = date;
                    settings.DerniereMiseAJour = DateTime.Now;
                }
                // The closure row and the new lock date are saved together and committed as one
                // unit.
                await db.SaveChangesAsync();
                await tx.CommitAsync();

                // The cloud sync request and the log run only after the commit succeeds; an
                // exception earlier skips both.
                CloudSync.RequestCatalogSync(false);
                LoggerService.Log("COMPTA_CLOTURE_PERIODE",
                    $"Clôture définitive jusqu'au {date:dd/MM/yyyy} par {user.Nom} (#{user.Id}) sur poste {origine.DeviceCode} ({origine.DeviceName}) — {ventes.Count} vente(s), {ecritures.Count} écriture(s), empreinte {empreinte[..12]}…");

                return cloture;
            }
            finally
            {
                // The context is disposed only when this method created it; a caller-supplied
                // context stays open for its owner.
                if (ownDb) await db.DisposeAsync();
            }
        }
    }
}
