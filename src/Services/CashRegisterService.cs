/*
 * Manages cash register sessions: opening and closing them, finding the open one for a register,
 * recording cash movements and safe drops, and computing the cash and non-cash amounts a drawer
 * should hold. Most methods accept an optional AppDbContext; when none is passed they create their
 * own and dispose it, otherwise they work inside the caller's context and transaction.
 * ComputeExpectedCash is the shared core: movements, closing and drawer-limit checks all go
 * through it. Writes run inside a nestable transaction that records a cloud outbox event before
 * committing. After a successful write, the static SessionChanged event is raised so listeners can
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Stateless apart from the SessionChanged event and the preset list; every query goes to the
    /// database, so results reflect whatever has been saved by the time of the call.
    /// </summary>
    public static class CashRegisterService
    {
        public const string DefaultRegisterCode = "CAISSE-1";
        public const string DefaultRegisterName = "Caisse principale";

        /// <summary>
        /// Turns free input into a stable register key: blank gives the default code; otherwise the
        /// value is trimmed, upper-cased and has spaces replaced by hyphens, then is cut to 32
        /// characters. For example " caisse 2 " becomes "CAISSE-2". Every lookup by RegisterCode in
        /// this class goes through here, so stored codes and queried codes match.
        /// </summary>
        public static string NormalizeRegisterCode(string registerCode)
        {
            if (string.IsNullOrWhiteSpace(registerCode)) return DefaultRegisterCode;
            var normalized = registerCode.Trim().ToUpperInvariant().Replace(' ', '-');
            return normalized.Length > 32 ? normalized.Substring(0, 32) : normalized;
        }

        /// <summary>
        /// An explicit non-blank name wins as given, only trimmed. Otherwise the code is normalized
        /// and matched against PresetRegisters ignoring case, and the code itself is the fallback.
        /// For example "caisse-4" gives "Comptoir annexe", while "BAR" with no name gives "BAR".
        /// </summary>
        public static string ResolveRegisterName(string registerCode, string? registerName)
        {
            if (!string.IsNullOrWhiteSpace(registerName))
            {
                return registerName.Trim();
            }
            var code = NormalizeRegisterCode(registerCode);
            return PresetRegisters.FirstOrDefault(p => p.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Name ?? code;
        }

        /// <summary>
        /// Static event raised after a session is opened or closed and after a movement is
        /// recorded; subscribers stay attached for the life of the process unless they unsubscribe.
        /// </summary>
        public static event Action? SessionChanged;

        public static void NotifySessionChanged()
        {
            SessionChanged?.Invoke();
        }

        /// <summary>
        /// Lists every open session with opener, movements (with their user and authorizer) and
        /// sales loaded, sorted by register code then opening time. A context is created only when
        /// the caller passes none, and only that one is disposed.
        /// </summary>
        public static async Task<System.Collections.Generic.List<CashSession>> GetOpenSessionsAsync(AppDbContext? existingContext = null)
        {
            await using var owned = existingContext == null ? new AppDbContext() : null;
            return await (existingContext ?? owned!)
                .CashSessions.Include(s => s.OuvertePar).Include(s => s.Movements).ThenInclude(m => m.User).Include(s => s.Movements).ThenInclude(m => m.AutorisePar).Include(s => s.Sales)
                .Where(s => s.Statut == "Ouverte")
                .OrderBy(s => s.RegisterCode).ThenBy(s => s.DateOuverture)
                .ToListAsync();
        }

        /// <summary>
        /// Picks one open session in three steps: the exact id if it is still open, then the open
        /// session on the requested register (or the configured one when registerCode is null),
        /// then the oldest open session on any register. For example, with sessionId 7 already
        /// closed and nothing open on CAISSE-1, it returns the earliest-opened session of any other
        /// register. Returns null only when no session is open at all. The returned entities come
        /// from a context disposed on return, so only the eagerly included navigations are usable.
        /// </summary>
        public static CashSession? GetActiveSession(string? registerCode = null, int? sessionId = null)
        {
            using var db = new AppDbContext();
            var baseQuery = db.CashSessions
                .Include(s => s.OuvertePar)
                .Include(s => s.Movements).ThenInclude(m => m.User)
                .Include(s => s.Movements).ThenInclude(m => m.AutorisePar)
                .Include(s => s.Sales)
                .Where(s => s.Statut == "Ouverte");

            if (sessionId.HasValue)
            {
                var exact = baseQuery.FirstOrDefault(s => s.Id == sessionId.Value);
                if (exact != null)
                {
                    return exact;
                }
            }

            var preferredCode = NormalizeRegisterCode(registerCode ?? Common.AppConfig.CashRegisterCode);
            var preferred = baseQuery.FirstOrDefault(s => s.RegisterCode == preferredCode);
            if (preferred != null)
            {
                return preferred;
            }

            return baseQuery.OrderBy(s => s.DateOuverture).FirstOrDefault();
        }

        /// <summary>
        /// Asynchronous twin of GetActiveSession with the same three-step fallback and the same
        /// eager loading; changes to one should be mirrored in the other.
        /// </summary>
        public static async Task<CashSession?> GetActiveSessionAsync(string? registerCode = null, int? sessionId = null)
        {
            await using var context = new AppDbContext();
            var baseQuery = context.CashSessions
                .Include(s => s.OuvertePar)
                .Include(s => s.Movements).ThenInclude(m => m.User)
                .Include(s => s.Movements).ThenInclude(m => m.AutorisePar)
                .Include(s => s.Sales)
                .Where(s => s.Statut == "Ouverte");

            if (sessionId.HasValue)
            {
                var exact = await baseQuery.FirstOrDefaultAsync(s => s.Id == sessionId.Value);
                if (exact != null)
                {
                    return exact;
                }
            }

            var preferredCode = NormalizeRegisterCode(registerCode ?? Common.AppConfig.CashRegisterCode);
            var preferred = await baseQuery.FirstOrDefaultAsync(s => s.RegisterCode == preferredCode);
            if (preferred != null)
            {
                return preferred;
            }

            return await baseQuery.OrderBy(s => s.DateOuverture).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Same fallback order as GetActiveSessionAsync but without includes and in the caller's
        /// context, so the session it returns is tracked there and can be modified and saved within
        /// the caller's transaction.
        /// </summary>
        public static async Task<CashSession?> ResolveActiveSessionAsync(AppDbContext db, string? registerCode = null, int? sessionId = null)
        {
            var openQuery = db.CashSessions.Where(s => s.Statut == "Ouverte");
            if (sessionId.HasValue)
            {
                var exact = await openQuery.FirstOrDefaultAsync(s => s.Id == sessionId.Value);
                if (exact != null)
                {
                    return exact;
                }
            }

            var preferredCode = NormalizeRegisterCode(registerCode ?? Common.AppConfig.CashRegisterCode);
            var preferred = await openQuery.FirstOrDefaultAsync(s => s.RegisterCode == preferredCode);
            if (preferred != null)
            {
                return preferred;
            }

            return await openQuery.OrderBy(s => s.DateOuverture).FirstOrDefaultAsync();
        }

        /// <summary>
        /// With a non-blank code, checks only that register; with a null or blank code, reports
        /// whether any register has an open session.
        /// </summary>
        public static bool HasActiveSession(string? registerCode = null)
        {
            using var db = new AppDbContext();
            if (!string.IsNullOrWhiteSpace(registerCode))
            {
                var code = NormalizeRegisterCode(registerCode);
                return db.CashSessions.Any(s => s.Statut == "Ouverte" && s.RegisterCode == code);
            }
            return db.CashSessions.Any(s => s.Statut == "Ouverte");
        }
        /// <summary>
        /// Closed sessions are ranked by closing date, or opening date when the closing date is
        /// empty. If a register code is given but that register has no closed session, the latest
        /// closed session of any register is returned instead of null.
        /// </summary>
        public static CashSession? GetLastClosedSession(string? registerCode = null)
        {
            using var db = new AppDbContext();
            var query = db.CashSessions
                .Where(s => s.Statut == "Cloturee");
            if (!string.IsNullOrWhiteSpace(registerCode))
            {
                var code = NormalizeRegisterCode(registerCode);
                var scoped = query
                    .Where(s => s.RegisterCode == code)
                    .OrderByDescending(s => s.DateCloture ?? s.DateOuverture)
                    .FirstOrDefault();
                if (scoped != null)
                {
                    return scoped;
                }
            }
            return query
                .OrderByDescending(s => s.DateCloture ?? s.DateOuverture)
                .FirstOrDefault();
        }

        /// <summary>Charge le détail complet d'une session (journal des ventes, mouvements, avoirs, remboursements).</summary>
        public static async Task<CashSessionDetailSnapshot?> GetSessionDetailAsync(
            int sessionId,
            AppDbContext? existingContext = null)
        {
            // Created only when no context is supplied; the owned instance is disposed when the
            // method returns, so the snapshot's entities must not lazily load afterwards.
            await using var owned = existingContext == null ? new AppDbContext() : null;
            var db = existingContext ?? owned!;

            var session = await db.CashSessions
                .Include(s => s.OuvertePar)
                .Include(s => s.CloturePar)
                .FirstOrDefaultAsync(s => s.Id == sessionId);
            if (session == null) return null;

            // Sales, movements, credit notes and refunds are each loaded with their own query
            // filtered on the session id, newest first, rather than through the session's
            // navigations.
            var sales = await db.Sales
                .Include(s => s.Customer)
                .Include(s => s.Lines)
                .Where(s => s.CashSessionId == sessionId)
                .OrderByDescending(s => s.DateVente)
                .ToListAsync();

            var movements = await db.CashMovements
                .Include(m => m.User)
                .Include(m => m.AutorisePar)
                .Where(m => m.SessionId == sessionId)
                .OrderByDescending(m => m.Date)
                .ToListAsync();

            var creditNotes = await db.CreditNotes
                .Include(cn => cn.Customer)
                .Include(cn => cn.Refunds)
                .Where(cn => cn.CashSessionId == sessionId)
                .OrderByDescending(cn => cn.Date)
                .ToListAsync();

            var refunds = await db.Refunds
                .Include(r => r.CreditNote)
                .Where(r => r.CashSessionId == sessionId)
                .OrderByDescending(r => r.Date)
                .ToListAsync();

            // Cancelled and draft sales stay in the Sales list for display, but the VAT breakdown,
            // the sales total and the sale count use only this filtered list. Credit notes are
            // totaled without any status filter.
            var validSales = sales
                .Where(s => s.Statut != "Annulée" && s.Statut != "Brouillon")
                .ToList();

            var vatBreakdown = ComputeSessionVatBreakdown(validSales);

            var countingRows = ParseCountingDetail(session.DetailComptage);

            // An open session's expected cash is recomputed from live records; a closed session
            // shows the value frozen at closing.
            decimal liveExpected = session.IsOpen ? ComputeExpectedCash(sessionId, db) : session.EspecesAttendues;

            // The reconciliation entered at closing, when present, takes precedence; otherwise the
            // expected non-cash amounts are computed from the session's payments and refunds.
            var persistedNonCash = ParseNonCashReconciliation(session.DetailRapprochementNonEspeces);
            var nonCashRows = persistedNonCash.Count > 0
                ? persistedNonCash
                : ComputeSessionNonCashExpected(sessionId, db);

            var risk = await Services.Pos.PosRiskService.GetSessionRiskSummaryAsync(sessionId, db);

            return new CashSessionDetailSnapshot
            {
                Session = session,
                Sales = sales,
                Movements = movements,
                CreditNotes = creditNotes,
                Refunds = refunds,
                VatBreakdown = vatBreakdown,
                CountingRows = countingRows,
                NonCashReconciliationRows = nonCashRows,
                RiskSummary = risk,
                LiveExpectedCash = liveExpected,
                TotalSalesTTC = validSales.Sum(s => s.Total),
                TotalCreditNotesTTC = creditNotes.Sum(c => c.TotalTTC),
                ValidSalesCount = validSales.Count
            };
        }

        /// <summary>
        /// Canonicalise un numéro/nom de chèque ou référence de virement/mobile money pour la détection de doublons.
        /// </summary>
        public static string NormalizePaymentReference(string? reference)
        {
            // Blank input gives an empty string. Otherwise the text is trimmed, upper-cased, and
            // all whitespace, hyphens and underscores are removed, so "chq 12-34" and "CHQ_1234"
            // both become "CHQ1234" and compare equal.
            if (string.IsNullOrWhiteSpace(reference)) return string.Empty;
            var text = reference.Trim().ToUpperInvariant();
            return System.Text.RegularExpressions.Regex.Replace(text, @"[\s\-_]+", string.Empty);
        }

        /// <summary>
        /// Recherche une référence de paiement non espèces déjà utilisée sur une autre vente non annulée.
        /// </summary>
        public static async Task<DuplicatePaymentReferenceMatch?> FindDuplicatePaymentReferenceAsync(
            string? effectiveMode,
            string? reference,
            int? excludeSaleId = null,
            AppDbContext? existingContext = null)
        {
            // References shorter than three characters after normalization are not checked, which
            // also covers null and blank references.
            var normalizedRef = NormalizePaymentReference(reference);
            if (normalizedRef.Length < 3)
            {
                return null;
            }

            // Cash payments never carry a reference worth checking, so the exact mode "Espèces"
            // returns no match.
            if (string.Equals(effectiveMode, "Espèces", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            await using var owned = existingContext == null ? new AppDbContext() : null;
            // Only the database can filter on raw references; the normalized comparison below
            // happens in memory, so every non-empty reference on qualifying payments is loaded.
            IQueryable<Payment> query = (existingContext ?? owned!).Payments
                .AsNoTracking()
                .Include(p => p.Sale)
                .Include(p => p.User)
                .Where(p => p.Reference != null && p.Reference != string.Empty);

            // Lets the sale being edited be excluded so its own existing payments are not reported
            // as duplicates of themselves.
            if (excludeSaleId.HasValue)
            {
                query = query.Where(p => p.SaleId != excludeSaleId.Value);
            }

            // Cash payments and payments on cancelled or draft sales are ignored; payments with no
            // sale still count. Newest first, so the first match found is the most recent use.
            var otherPayments = await query
                .Where(p => p.Mode != "Espèces" && (p.Sale == null || (p.Sale.Statut != "Annulée" && p.Sale.Statut != "Brouillon")))
                .OrderByDescending(p => p.Date)
                .ToListAsync();

            var incomingFamily = ResolvePaymentModeFamily(effectiveMode);

            foreach (var p in otherPayments)
            {
                // Both sides are normalized with the same rules, and the comparison is ordinal
                // because normalization has already upper-cased them.
                if (!string.Equals(NormalizePaymentReference(p.Reference), normalizedRef, StringComparison.Ordinal))
                {
                    continue;
                }

                var existingFamily = ResolvePaymentModeFamily(p.Mode);
                // A matching reference only counts within the same payment family, so a cheque
                // number equal to a transfer reference is not flagged, while two mobile money
                // operators sharing a reference are.
                if (!string.Equals(incomingFamily, existingFamily, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A payment with no sale id is reported with sale id 0; the display number falls
                // back to "Vente #" with the id, and the user name to a dash.
                return new DuplicatePaymentReferenceMatch(
                    p.SaleId ?? 0,
                    p.Sale?.NumeroDisplay ?? $"Vente #{p.SaleId}",
                    p.Date,
                    p.Mode,
                    p.Montant,
                    p.Reference ?? string.Empty,
                    p.User?.DisplayName ?? "—");
            }

            return null;
        }

        /// <summary>
        /// Groups mobile money modes into one family: anything starting with "Mobile Money" or
        /// containing Wave, Orange, MTN or Moov (ignoring case) maps to "Mobile Money". Every other
        /// mode is its own family, compared by its trimmed text.
        /// </summary>
        private static string ResolvePaymentModeFamily(string? mode)
        {
            if (string.IsNullOrWhiteSpace(mode)) return string.Empty;
            var m = mode.Trim();
            if (m.StartsWith("Mobile Money", StringComparison.OrdinalIgnoreCase)
                || m.Contains("Wave", StringComparison.OrdinalIgnoreCase)
                || m.Contains("Orange", StringComparison.OrdinalIgnoreCase)
                || m.Contains("MTN", StringComparison.OrdinalIgnoreCase)
                || m.Contains("Moov", StringComparison.OrdinalIgnoreCase))
            {
                return "Mobile Money";
            }
            return m;
        }

        /// <summary>
        /// Expected non-cash takings per payment mode for one session. A session id of zero or less
        /// returns an empty list without touching the database.
        /// </summary>
        public static List<CashSessionNonCashReconciliationRow> ComputeSessionNonCashExpected(
            int sessionId,
            AppDbContext? existingContext = null)
        {
            if (sessionId <= 0)
            {
                return new List<CashSessionNonCashReconciliationRow>();
            }

            using var owned = existingContext == null ? new AppDbContext() : null;
            var db = existingContext ?? owned!;

            // Payments whose mode starts with "Espèces" are counted as cash elsewhere, and "Avoir
            // client" payments are excluded here too.
            var paymentRows = db.Payments.AsNoTracking()
                .Where(p => p.CashSessionId == sessionId && !p.Mode.StartsWith("Espèces") && p.Mode != "Avoir client")
                .Select(p => new { p.Mode, p.Montant })
                .ToList();

            // Refunds are excluded only when their mode is exactly "Espèces"; any other refund
            // mode is subtracted from the matching payment mode below.
            var refundRows = db.Refunds.AsNoTracking()
                .Where(r => r.CashSessionId == sessionId && r.Mode != "Espèces")
                .Select(r => new { r.Mode, r.Montant })
                .ToList();

            // Keys ignore case, so "Carte" and "carte" fall in the same row; blank modes are
            // grouped under "Autre".
            var byMode = new Dictionary<string, (int tx, decimal amount)>(StringComparer.OrdinalIgnoreCase);

            // Each payment adds one transaction and its amount to its mode's running total.
            void AddPayment(string? mode, decimal amount)
            {
                var key = string.IsNullOrWhiteSpace(mode) ? "Autre" : mode.Trim();
                byMode.TryGetValue(key, out var cur);
                byMode[key] = (cur.tx + 1, cur.amount + amount);
            }

            // Refunds lower the amount without changing the transaction count, and the amount
            // never goes below zero. For example, Carte payments of 10000 and 5000 and a Carte
            // refund of 3000 give 2 transactions and 12000.
            void SubtractRefunds(string? mode, decimal amount)
            {
                var key = string.IsNullOrWhiteSpace(mode) ? "Autre" : mode.Trim();
                byMode.TryGetValue(key, out var cur);
                byMode[key] = (cur.tx, Math.Max(0m, cur.amount - amount));
            }

            foreach (var p in paymentRows)
            {
                AddPayment(p.Mode, p.Montant);
            }

            foreach (var r in refundRows)
            {
                SubtractRefunds(r.Mode, r.Montant);
            }

            // A mode that only had refunds ends with 0 transactions and amount 0 and is dropped
            // here. Rows are sorted by amount, largest first, then by mode name. The observed
            // amount starts equal to the expected one so a cashier only edits the modes that
            // differ.
            return byMode
                .Where(kv => kv.Value.tx > 0 || kv.Value.amount > 0m)
                .OrderByDescending(kv => kv.Value.amount)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new CashSessionNonCashReconciliationRow
                {
                    Mode = kv.Key,
                    TransactionCount = kv.Value.tx,
                    ExpectedAmount = kv.Value.amount,
                    ObservedAmount = kv.Value.amount
                })
                .ToList();
        }

        /// <summary>
        /// Both null and empty input give null, so a session with nothing to reconcile stores no
        /// JSON. GetSessionDetailAsync then falls back to computing the rows live.
        /// </summary>
        public static string? SerializeNonCashReconciliation(IEnumerable<CashSessionNonCashReconciliationRow>? rows)
        {
            if (rows == null)
            {
                return null;
            }

            var list = rows.ToList();
            return list.Count == 0
                ? null
                : System.Text.Json.JsonSerializer.Serialize(list);
        }

        /// <summary>
        /// Blank or unreadable JSON yields an empty list; a parse failure is logged, never
        /// rethrown, so a damaged stored value cannot stop a session from being displayed.
        /// </summary>
        public static List<CashSessionNonCashReconciliationRow> ParseNonCashReconciliation(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<CashSessionNonCashReconciliationRow>();
            }

            try
            {
                return System.Text.Json.JsonSerializer
                           .Deserialize<List<CashSessionNonCashReconciliationRow>>(json)
                       ?? new List<CashSessionNonCashReconciliationRow>();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "CashRegisterService.ParseNonCashReconciliation");
                return new List<CashSessionNonCashReconciliationRow>();
            }
        }

        /// <summary>
        /// Sale lines are grouped by VAT rate, in ascending order, with net base and VAT summed per
        /// rate. Sales whose Lines collection is null contribute nothing.
        /// </summary>
        public static List<CashSessionVatRow> ComputeSessionVatBreakdown(IEnumerable<Sale> validSales)
        {
            return validSales
                .SelectMany(s => (IEnumerable<SaleLine>?)s.Lines ?? Array.Empty<SaleLine>())
                .GroupBy(l => l.TauxTva)
                .OrderBy(g => g.Key)
                .Select(g => new CashSessionVatRow
                {
                    Taux = g.Key,
                    BaseHT = g.Sum(l => l.TotalHT),
                    MontantTVA = g.Sum(l => l.TotalTVA)
                })
                .ToList();
        }

        /// <summary>
        /// Reads the closing count stored as a map from denomination text to quantity. For example
        /// {"10000":2,"500":0,"x":3} gives one row, 10000 × 2: zero or negative quantities and
        /// non-numeric or non-positive denominations are skipped. Rows come out from the largest
        /// denomination down.
        /// </summary>
        public static List<CashSessionCountingRow> ParseCountingDetail(string? detailComptageJson)
        {
            var result = new List<CashSessionCountingRow>();
            if (string.IsNullOrWhiteSpace(detailComptageJson))
            {
                return result;
            }

            try
            {
                var raw = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(
                    detailComptageJson);
                if (raw == null)
                {
                    return result;
                }

                foreach (var kv in raw.OrderByDescending(k => int.TryParse(k.Key, out var d) ? d : 0))
                {
                    if (kv.Value <= 0)
                    {
                        continue;
                    }

                    if (!int.TryParse(kv.Key, out var denom) || denom <= 0)
                    {
                        continue;
                    }

                    result.Add(new CashSessionCountingRow
                    {
                        Denomination = denom,
                        Quantity = kv.Value
                    });
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON is logged and the method returns whatever rows were collected,
                // which is none when deserialization itself fails.
                LoggerService.LogException(ex, "CashRegisterService.ParseCountingDetail");
            }

            return result;
        }
        /// <summary>Calcule le montant théorique d'espèces dans la caisse à l'instant t.</summary>
        public static decimal ComputeExpectedCash(int sessionId, AppDbContext? existingContext = null)
        {
            // Tracks whether this call created the context so the finally block disposes only its
            // own, never the caller's.
            var owned = false;
            var context = existingContext;
            if (context == null)
            {
                context = new AppDbContext();
                owned = true;
            }
            try
            {
                // Find returns an entity already tracked by the context without a new query, so
                // within one unit of work it sees that instance's state. An unknown id yields zero
                // rather than an error.
                var session = context.CashSessions.Find(sessionId);
                if (session == null) return 0;

                // Tolère "Espèces", "Espèces (après ...de remise)", ou tout autre suffixe historique
                decimal saleCash = context.Payments
                    .Where(p => p.CashSessionId == sessionId && p.Mode.StartsWith("Espèces"))
                    .Sum(p => p.Montant);

                // Only movement types "Entree" and "Sortie" affect the drawer; any other type
                // value is not counted.
                decimal movementsIn = context.CashMovements
                    .Where(m => m.SessionId == sessionId && m.Type == "Entree")
                    .Sum(m => m.Montant);

                decimal movementsOut = context.CashMovements
                    .Where(m => m.SessionId == sessionId && m.Type == "Sortie")
                    .Sum(m => m.Montant);

                // Only refunds whose mode is exactly "Espèces" reduce the cash total.
                decimal refundsOut = context.Refunds
                    .Where(r => r.CashSessionId == sessionId && r.Mode == "Espèces")
                    .Sum(r => r.Montant);

                // Expected cash is float + cash takings + cash in − cash out − cash refunds,
                // floored at zero. For example, a float of 50000, takings of 120000, 10000 in,
                // 30000 out and 5000 refunded give 145000.
                return Math.Max(0, session.FondCaisse + saleCash + movementsIn - movementsOut - refundsOut);
            }
            finally
            {
                if (owned)
                {
                    context.Dispose();
                }
            }
        }


        /// <summary>
        /// Opens a session on one register. The float must not be negative, the user must be active
        /// and be an administrator or hold the "Vendeur" role, and the current date must not be in
        /// a locked accounting period.
        /// </summary>
        public static async Task<CashSession> OpenSessionAsync(
            int userId,
            decimal fondCaisse,
            string? notes,
            AppDbContext? existingContext = null,
            string? registerCode = null,
            string? registerName = null)
        {
            await using var ownedContext = existingContext == null
                ? new AppDbContext()
                : null;
            var context = existingContext ?? ownedContext!;

            if (fondCaisse < 0)
                throw new ArgumentException("Le fond de caisse ne peut pas être négatif.");

            var user = await context.Users.FindAsync(userId);
            if (user == null || !user.Actif || (!user.IsAdmin && user.Role != "Vendeur"))
            {
                throw new UnauthorizedAccessException("Vous n'avez pas l'autorisation d'ouvrir la caisse.");
            }
            AccountingService.AssertDateNotLocked(DateTime.Now, context);

            var resolvedCode = NormalizeRegisterCode(registerCode ?? Common.AppConfig.CashRegisterCode);
            // An explicit name wins. With no name and no code the configured register name is
            // used; with a code but no name, null is passed so the name comes from the presets or
            // from the code itself.
            var resolvedName = ResolveRegisterName(resolvedCode, registerName ?? (registerCode == null ? Common.AppConfig.CashRegisterName : null));

            var tx = await context.Database.BeginNestableTransactionAsync();
            string numero;
            CashSession session;
            try
            {
                // The "already open" check runs inside the transaction, so it and the insert are
                // committed together; only one open session per register code is allowed.
                if (await context.CashSessions.AnyAsync(s => s.Statut == "Ouverte" && s.RegisterCode == resolvedCode))
                    throw new InvalidOperationException($"Une session de caisse est déjà ouverte sur « {resolvedName} » ({resolvedCode}).");

                // The session number is taken inside the transaction so it is allocated together
                // with the insert.
                numero = AppDbContext.GetNextCashSessionNumber(context);
                session = new CashSession
                {
                    Numero = numero,
                    RegisterCode = resolvedCode,
                    RegisterName = resolvedName,
                    OuverteParUserId = userId,
                    DateOuverture = DateTime.Now,
                    FondCaisse = fondCaisse,
                    Statut = "Ouverte",
                    EspecesAttendues = fondCaisse,
                    EspecesComptees = 0,
                    Ecart = 0,
                    Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()
                };

                context.CashSessions.Add(session);
                // Saving first assigns session.Id, which the outbox payload callback below needs.
                await context.SaveChangesAsync();

                await Cloud.CloudOutbox.RecordAsync(context, "cash_session.opened",
                    () => Cloud.CloudPayloads.CashSessionOpenedAsync(context, session.Id),
                    session.DateOuverture);

                // Commits the session and its outbox event together; if anything before this
                // throws, the finally block disposes the transaction uncommitted.
                await tx.CommitAsync();
            }
            finally
            {
                await tx.DisposeAsync();
            }

            // Logging and the change notification happen only after the commit has succeeded.
            LoggerService.Log("CAISSE", $"Ouverture de la session {numero} ({resolvedName} / {resolvedCode}) par {user.Nom} avec un fond de caisse de {Common.AppConfig.FormatAmount(fondCaisse)}.");
            SessionChanged?.Invoke();
            return session;
        }

        /// <summary>
        /// Closes an open session: the session must exist and still be open, the counted cash must
        /// not be negative, and only the user who opened it or an administrator may close it.
        /// </summary>
        public static async Task<CashSession> CloseSessionAsync(
            int sessionId,
            int userId,
            decimal especesComptees,
            string? detailComptageJson,
            string? notes,
            AppDbContext? existingContext = null,
            string? detailRapprochementNonEspecesJson = null,
            decimal ecartNonEspeces = 0m)
        {
            await using var ownedContext = existingContext == null
                ? new AppDbContext()
                : null;
            var context = existingContext ?? ownedContext!;

            var session = await context.CashSessions
                .Include(s => s.OuvertePar)
                .FirstOrDefaultAsync(s => s.Id == sessionId);

            if (session == null) throw new InvalidOperationException("Session de caisse introuvable.");
            if (session.Statut != "Ouverte") throw new InvalidOperationException("Cette session de caisse est déjà clôturée.");
            if (especesComptees < 0) throw new ArgumentException("Le montant d'espèces comptées ne peut pas être négatif.");

            var user = await context.Users.FindAsync(userId);
            if (user == null || !user.Actif)
            {
                throw new UnauthorizedAccessException("Utilisateur non authentifié ou désactivé.");
            }

            if (session.OuverteParUserId != userId && !user.IsAdmin)
            {
                throw new UnauthorizedAccessException("Seul l'utilisateur qui a ouvert cette caisse ou un administrateur peut la clôturer.");
            }
            AccountingService.AssertDateNotLocked(DateTime.Now, context);

            var tx = await context.Database.BeginNestableTransactionAsync();
            decimal attendues;
            decimal ecart;
            try
            {
                // Refuser la clôture s'il reste des brouillons rattachés à la session
                var brouillons = await context.Sales.CountAsync(s => s.CashSessionId == sessionId && s.Statut == "Brouillon");
                if (brouillons > 0)
                {
                    throw new InvalidOperationException(
                        $"Il reste {brouillons} vente(s) en attente rattachée(s) à cette session. " +
                        "Veuillez les finaliser ou les supprimer avant de clôturer la caisse.");
                }

                // The expected amount is recomputed from records inside the transaction rather
                // than read from the cached value on the session. A positive difference means more
                // cash was counted than expected.
                attendues = ComputeExpectedCash(sessionId, context);
                ecart = especesComptees - attendues;

                // A comment is required only when the closing user is an administrator or has the
                // "Comptable" role and there is a cash or non-cash difference; the message names
                // the cash difference first when both exist.
                if ((user.IsAdmin || user.Role == "Comptable") && (ecart != 0 || ecartNonEspeces != 0))
                {
                    if (string.IsNullOrWhiteSpace(notes))
                    {
                        throw new InvalidOperationException(ecart != 0
                            ? "Un écart de caisse est constaté. La saisie d'un commentaire explicatif est obligatoire."
                            : "Un écart de rapprochement Mobile Money / hors espèces est constaté. La saisie d'un commentaire explicatif est obligatoire.");
                    }
                }

                session.Statut = "Cloturee";
                session.DateCloture = DateTime.Now;
                session.ClotureParUserId = userId;
                session.EspecesAttendues = attendues;
                session.EspecesComptees = especesComptees;
                session.Ecart = ecart;
                session.DetailComptage = detailComptageJson;
                session.DetailRapprochementNonEspeces = detailRapprochementNonEspecesJson;
                session.EcartNonEspeces = ecartNonEspeces;
                session.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

                // The closed session is saved before the difference entry is posted, and a second
                // save runs only when that posting returns an entry.
                await context.SaveChangesAsync();
                var cashCloseEntry = await AccountingService.PostCashCloseDifferenceEntryAsync(session, context, userId);
                if (cashCloseEntry != null)
                {
                    await context.SaveChangesAsync();
                }

                await Cloud.CloudOutbox.RecordAsync(context, "cash_session.closed",
                    () => Cloud.CloudPayloads.CashSessionClosedAsync(context, session.Id),
                    session.DateCloture);

                await tx.CommitAsync();
            }
            finally
            {
                await tx.DisposeAsync();
            }

            var ecartText = ecart == 0 ? "aucun écart" : ("écart: " + Common.AppConfig.FormatAmount(ecart));
            LoggerService.Log(
                "CAISSE",
                $"Clôture de la session {session.Numero} par {user.Nom} - Attendues: {Common.AppConfig.FormatAmount(attendues)}, Comptées: {Common.AppConfig.FormatAmount(especesComptees)}, {ecartText}.");
            AuditService.Log("Caisse", "CASH_SESSION_CLOSE",
                $"Clôture de session caisse {session.Numero} ({ecartText})",
                nameof(CashSession), session.Id.ToString(),
                null, user, context);

            // Backup automatique à la clôture de session pour protéger
            // l'historique fiscal contre une perte de fichier local. Best-effort, n'échoue
            // pas la clôture si le backup échoue.
            if (Common.AppConfig.BackupOnCashClose)
            {
                // The data source is read now, while the context is still alive; the background
                // task opens its own SQLite context because an owned context is disposed when this
                // method returns.
                var dataSource = context.Database.GetDbConnection().DataSource;
                // The backup runs in the background without being awaited, so closing returns
                // immediately and any backup failure is only logged.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<AppDbContext>()
                            .UseSqlite($"Data Source={dataSource}").Options;
                        await using var backupDb = new AppDbContext(options);
                        await BackupService.CreateBackupAsync(
                            type: "AvantOperation",
                            operation: $"Clôture session caisse {session.Numero}",
                            sourceDb: backupDb);
                    }
                    catch (Exception ex)
                    {
                        LoggerService.LogException(ex, "CashRegisterService.CloseSessionAsync - AutoBackup");
                    }
                });
            }

            SessionChanged?.Invoke();
            return session;
        }

        /// <summary>
        /// Records a cash entry or exit on an open session. Customer rules are applied first, then
        /// the amount and label are checked, then everything else is checked inside a transaction
        /// before the movement is saved.
        /// </summary>
        public static async Task<CashMovement> AddMovementAsync(
            int sessionId,
            int userId,
            string type,
            decimal montant,
            string motif,
            string libelle,
            int? autoriseParUserId,
            string? categorieDepense = null,
            AppDbContext? existingContext = null,
            int? customerId = null)
        {
            // Avance/acompte : le motif impose le sens (Entrée pour « Acompte client »,
            // Sortie pour « Remboursement/avoir client »), et un client identifié est obligatoire.
            if (Models.CashMovementMotif.RequiresCustomer(motif))
            {
                // For motifs that need a customer, "Acompte client" must be an entry and any other
                // such motif an exit, and a customer id is mandatory.
                var expectedType = motif == "Acompte client" ? "Entree" : "Sortie";
                if (type != expectedType)
                {
                    throw new ArgumentException($"Le motif « {motif} » ne correspond pas à ce type de mouvement.");
                }
                if (!customerId.HasValue)
                {
                    throw new ArgumentException("Choisissez le client concerné par l'acompte.");
                }
            }
            else if (motif != "Déconsignation emballage")
            {
                // Customer ids passed with other motifs are dropped, except for "Déconsignation
                // emballage", which keeps the customer it is given.
                customerId = null;
            }

            if (montant <= 0) throw new ArgumentException("Le montant du mouvement doit être strictement supérieur à zéro.");
            if (string.IsNullOrWhiteSpace(libelle)) throw new ArgumentException("Le libellé du mouvement est obligatoire.");

            await using var ownedContext = existingContext == null ? new AppDbContext() : null;
            var context = existingContext ?? ownedContext!;

            var tx = await context.Database.BeginNestableTransactionAsync();
            try
            {
                // Makes sure an open fiscal year exists for today before anything is written.
                await AccountingService.EnsureOpenFiscalYearAsync(DateTime.Now, context);
                var session = await context.CashSessions.FindAsync(sessionId);
                if (session == null || session.Statut != "Ouverte")
                    throw new InvalidOperationException("La session de caisse n'est pas active.");

                var user = await context.Users.FindAsync(userId);
                if (user == null || !user.Actif)
                {
                    throw new UnauthorizedAccessException("Utilisateur non reconnu ou désactivé.");
                }
                if (!user.CanCashIn)
                {
                    throw new UnauthorizedAccessException("Vous n'avez pas l'autorisation d'enregistrer un mouvement de caisse.");
                }

                // Every exit needs enough expected cash to cover it; an exit by a "Vendeur" also
                // needs an active authorizer whose role is exactly "Administrateur".
                if (type == "Sortie")
                {
                    var autoriseParUser = autoriseParUserId.HasValue ? await context.Users.FindAsync(autoriseParUserId.Value) : null;
                    if (user.Role == "Vendeur")
                    {
                        if (autoriseParUser == null || autoriseParUser.Role != "Administrateur" || !autoriseParUser.Actif)
                        {
                            throw new UnauthorizedAccessException("Une sortie de caisse effectuée par un vendeur requiert l'autorisation d'un administrateur.");
                        }
                    }

                    var expected = ComputeExpectedCash(sessionId, context);
                    if (montant > expected)
                    {
                        // Administrators and accountants see both amounts in the message; other
                        // users only learn that cash is insufficient.
                        throw new InvalidOperationException(user.IsAdmin || user.Role == "Comptable"
                            ? $"Le montant de la sortie ({Common.AppConfig.FormatAmount(montant)}) ne peut pas dépasser les espèces attendues en caisse ({Common.AppConfig.FormatAmount(expected)})."
                            : $"Le montant de la sortie ({Common.AppConfig.FormatAmount(montant)}) dépasse les espèces disponibles en caisse.");
                    }
                }

                if (customerId.HasValue)
                {
                    // Any kept customer, including on deposit returns, must exist and must not be
                    // the walk-in cash customer. Refunding an advance cannot exceed that
                    // customer's remaining advance balance.
                    var advanceCustomer = await context.Customers.FindAsync(customerId.Value);
                    if (advanceCustomer == null || advanceCustomer.IsClientComptant)
                    {
                        throw new InvalidOperationException("Un acompte doit être rattaché à un client identifié (pas au client comptant).");
                    }
                    if (motif == "Remboursement d'acompte")
                    {
                        var balance = await AccountingService.GetCustomerAdvanceBalanceAsync(context, advanceCustomer.Id);
                        if (montant > balance)
                        {
                            throw new InvalidOperationException($"Le remboursement ({Common.AppConfig.FormatAmount(montant)}) dépasse l'acompte encore disponible de {advanceCustomer.Nom} ({Common.AppConfig.FormatAmount(balance)}).");
                        }
                    }
                }

                var movement = new CashMovement
                {
                    SessionId = sessionId,
                    Type = type,
                    Montant = montant,
                    Motif = motif,
                    CategorieDepense = categorieDepense,
                    Libelle = libelle.Trim(),
                    Date = DateTime.Now,
                    UserId = userId,
                    AutoriseParUserId = autoriseParUserId,
                    CustomerId = customerId
                };
                context.CashMovements.Add(movement);
                // The movement is saved before the recount so that the database query in
                // ComputeExpectedCash includes it.
                await context.SaveChangesAsync();

                // Mettre à jour le cache des espèces attendues
                session.EspecesAttendues = ComputeExpectedCash(sessionId, context);
                await context.SaveChangesAsync();

                // The accounting entry is posted after the cache update and saved in the same
                // transaction, so the movement and its entry are committed together.
                await AccountingService.PostCashMovementEntryAsync(movement, session.Numero, context, userId);
                await context.SaveChangesAsync();

                await Cloud.CloudOutbox.RecordAsync(context, "cash_movement.recorded",
                    () => Cloud.CloudPayloads.CashMovementAsync(context, movement.Id),
                    movement.Date);

                await tx.CommitAsync();

                // The log and the change notification run only after a successful commit, still
                // inside the try, before the transaction is disposed.
                var typeLabel = type == "Entree" ? "Entrée" : "Sortie";
                var autoriseText = autoriseParUserId.HasValue ? $" (Autorisé par #{autoriseParUserId})" : "";
                LoggerService.Log(
                    "CAISSE",
                    $"{typeLabel} de caisse sur {session.Numero} : {Common.AppConfig.FormatAmount(montant)} [{motif} - {libelle}] par {user.Nom}{autoriseText}.");
                SessionChanged?.Invoke();
                return movement;
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }

        /// <summary>
        /// Indique si la caisse en cours dépasse ou égale le seuil de plafonnement configuré.
        /// </summary>
        public static bool IsDrawerOverLimit(int sessionId, out decimal expectedCash, AppDbContext? existingContext = null)
        {
            // The threshold is read from configuration; zero or less disables the check, and
            // reaching the limit exactly already counts as over.
            expectedCash = ComputeExpectedCash(sessionId, existingContext);
            var threshold = Common.AppConfig.CashDrawerLimitThreshold;
            return threshold > 0m && expectedCash >= threshold;
        }

        /// <summary>
        /// Dégagement (drop) de la caisse vers le coffre, avec enregistrement de la référence d'enveloppe / scellé.
        /// Wrapper autour de <see cref="AddMovementAsync"/> qui force Type="Sortie", Motif="Dégagement coffre".
        /// </summary>
        public static async Task<CashMovement> RecordCashDropAsync(
            int sessionId,
            int userId,
            decimal montant,
            string? sealReference,
            string? note,
            int? autoriseParUserId,
            AppDbContext? existingContext = null)
        {
            // Builds the label from its parts joined with " — ". For example, seal "A12" and note
            // "soir" give "Dégagement vers le coffre — Enveloppe/Scellé A12 — soir".
            var parts = new List<string> { "Dégagement vers le coffre" };
            if (!string.IsNullOrWhiteSpace(sealReference))
            {
                parts.Add("Enveloppe/Scellé " + sealReference.Trim());
            }
            if (!string.IsNullOrWhiteSpace(note))
            {
                parts.Add(note.Trim());
            }
            var libelle = string.Join(" — ", parts);

            // All checks of AddMovementAsync apply, including the authorizer rule for sellers and
            // the cap at the expected cash.
            var movement = await AddMovementAsync(
                sessionId, userId,
                type: "Sortie",
                montant: montant,
                motif: "Dégagement coffre",
                libelle: libelle,
                autoriseParUserId: autoriseParUserId,
                categorieDepense: null,
                existingContext: existingContext);

            // The audit entry is written only after the movement succeeded; it is logged with no
            // user object and with the caller's context, if one was given.
            AuditService.Log(
                "Caisse", "CASH_DROP",
                $"Dégagement coffre de {Common.AppConfig.FormatAmount(montant)} ({libelle})",
                nameof(CashMovement), movement.Id.ToString(),
                null, null, existingContext);

            return movement;
        }

        /// <summary>
        /// Known registers used by ResolveRegisterName to name a register when no name is supplied;
        /// codes are matched ignoring case after normalization.
        /// </summary>
        public static IReadOnlyList<CashRegisterPreset> PresetRegisters { get; } = new[]
        {
            new CashRegisterPreset("CAISSE-1", "Caisse principale"),
            new CashRegisterPreset("CAISSE-2", "Caisse 2"),
            new CashRegisterPreset("CAISSE-3", "Caisse 3"),
            new CashRegisterPreset("CAISSE-4", "Comptoir annexe")
        };
    }
}
