/*
 * Issues credit notes against validated sales and computes their amounts. CalculatePreviewAsync
 * prices the requested return quantities line by line and adds transport, packaging and other-tax
 * amounts from ComputeExtras. It then splits the total between the sale's outstanding balance and
 * a refund, and flags when a user with role "Vendeur" needs an administrator's approval.
 * CreateCreditNoteAsync runs under a process-wide semaphore and a database transaction. It reloads
 * the sale, reruns the preview on the same context, and saves the note to obtain its Id. It then
 * writes credit lines, sale-line return counters, stock, an optional refund, journal entries and
 * an outbox event before committing. Each public method that accepts an optional context disposes
 * it only when it created one itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Fiscal;

namespace Mon_Gestionnaire_Pro.Services;

public static class CreditNoteService
{
    /// <summary>
    /// Shared by every call of CreateCreditNoteAsync in this process. It is held from before the
    /// transaction opens until after it is disposed, so two credit notes are never built at the
    /// same time from the same sale counters or cash balance within the process.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Fee and discount amounts for one credit note as returned by ComputeExtras; the two Restants
    /// values are what is still creditable on the sale whether or not this note takes them.
    /// </summary>
    private sealed record CreditNoteExtras(
        decimal EscompteHT, decimal FraisTransportHT, decimal FraisTransportTVA, decimal EmballagesHT,
        decimal EmballagesTVA, decimal AutresTaxes, decimal EmballagesRestantsTTC, decimal PortEtTaxesRestantsTTC);

    /// <summary>
    /// Computes amounts without saving anything. A passed context is reused and left open;
    /// otherwise a new one is created and disposed in the finally block. Throws
    /// InvalidOperationException when the sale does not exist. Unlike CreateCreditNoteAsync, excess
    /// quantities are clamped here rather than rejected.
    /// </summary>
    public static async Task<CreditNoteCalculationPreview> CalculatePreviewAsync(CreditNoteCreateRequest request, User currentUser, AppDbContext? existingDb = null)
    {
        bool ownsDb = existingDb == null;
        var db = existingDb ?? new AppDbContext();
        try
        {
            // AsNoTracking reads the stored rows, so figures reflect the database rather than
            // edits pending on a shared context; CreateCreditNoteAsync calls this before it
            // changes any sale line. Earlier credit notes with their lines and refunds feed the
            // TVA, refund and imputation sums below.
            var sale = await db.Sales.Include(s => s.Lines).Include(s => s.CreditNotes).ThenInclude(cn => cn.Lines).Include(s => s.CreditNotes).ThenInclude(cn => cn.Refunds).AsNoTracking().FirstOrDefaultAsync(s => s.Id == request.SaleId);
            if (sale == null) throw new InvalidOperationException("Vente introuvable.");

            decimal calcHT = 0;
            decimal calcTVA = 0;
            decimal calcTTC = 0;

            // Lines with a quantity of zero or less are ignored, and a SaleLineId that is not on
            // this sale is skipped silently.
            foreach (var reqLine in request.Lines.Where(l => l.Quantite > 0))
            {
                var saleLine = sale.Lines.FirstOrDefault(l => l.Id == reqLine.SaleLineId);
                if (saleLine == null) continue;

                // Available quantity is floored at zero and the requested quantity is capped to
                // it; e.g. sold 5, already returned 4, request 3 gives 1.
                decimal quantiteDisponible = Math.Max(0, saleLine.Quantite - saleLine.QuantiteRetournee);
                decimal quantiteRetournee = Math.Min(reqLine.Quantite, quantiteDisponible);
                if (quantiteRetournee <= 0) continue;

                decimal lineTTC;
                decimal lineTVA;
                decimal lineHT;

                // When this return brings the line to its full quantity, the line gets exactly
                // what remains of its TTC and TVA instead of a pro-rata share. Rounding left over
                // by earlier partial returns is absorbed. Example: a line of 3 for 3000 TTC / 450
                // TVA with 1 returned earlier at 1000 / 150; returning the other 2 gives 2000 TTC,
                // 300 TVA, 1700 HT.
                if (saleLine.QuantiteRetournee + quantiteRetournee >= saleLine.Quantite)
                {
                    decimal prevTTC = saleLine.MontantTTCRetourne;
                    // Earlier TVA for this line is summed from the credit note lines, because the
                    // sale line only keeps a returned TTC counter.
                    decimal prevTVA = sale.CreditNotes.SelectMany(cn => cn.Lines).Where(cl => cl.SaleLineId == saleLine.Id).Sum(cl => cl.TotalTVA);
                    lineTTC = Math.Max(0, saleLine.TotalTTC - prevTTC);
                    decimal rawTVA = Math.Max(0, saleLine.TotalTVA - prevTVA);
                    lineTVA = rawTVA;
                    lineHT = lineTTC - lineTVA;
                }
                else
                {
                    // Partial return: unit TTC times quantity, rounded to a whole amount with
                    // Math.Round's default banker's rounding. Example: 3 sold for 1000 TTC gives
                    // 333.33… per unit, so returning 1 credits 333.
                    decimal unitPriceTTC = saleLine.Quantite > 0 ? (saleLine.TotalTTC / saleLine.Quantite) : 0;
                    lineTTC = Math.Round(unitPriceTTC * quantiteRetournee);

                    // TVA is pro-rated the same way only when the line carried TVA; HT is always
                    // TTC minus TVA, so the three figures stay consistent.
                    if (saleLine.TotalTVA > 0)
                    {
                        decimal unitTVA = saleLine.Quantite > 0 ? (saleLine.TotalTVA / saleLine.Quantite) : 0;
                        lineTVA = Math.Round(unitTVA * quantiteRetournee);
                        lineHT = lineTTC - lineTVA;
                    }
                    else
                    {
                        lineTVA = 0;
                        lineHT = lineTTC;
                    }
                }

                calcHT += lineHT;
                calcTVA += lineTVA;
                calcTTC += lineTTC;
            }

            // Extras receive the summed line HT so the cash discount can be apportioned against
            // it.
            var extras = ComputeExtras(sale, request, calcHT);
            calcHT += extras.FraisTransportHT + extras.EmballagesHT;
            calcTVA += extras.FraisTransportTVA + extras.EmballagesTVA;
            // AutresTaxes enters the TTC only, while HT and TVA take transport and packaging. The
            // apportioned discount is returned separately and is not added to any total here.
            calcTTC += extras.FraisTransportHT + extras.FraisTransportTVA + extras.EmballagesHT + extras.EmballagesTVA + extras.AutresTaxes;

            // ── 2. TTC already credited on THIS invoice through previous credit notes
            decimal previouslyCreditedOnSale = sale.CreditNotes.Sum(cn => cn.TotalTTC);
            // Refunds already paid out on earlier credit notes of this sale.
            decimal previouslyRefunded = sale.CreditNotes.SelectMany(cn => cn.Refunds).Sum(r => r.Montant);
            // For each earlier note: its TTC less the part imputed on the invoice and less its
            // refunds, floored at zero per note. This is subtracted from the amount paid together
            // with the earlier refunds.
            decimal previouslyApplied = sale.CreditNotes.Sum(cn => Math.Max(0, cn.TotalTTC - cn.MontantImputeReste - cn.Refunds.Sum(r => r.Montant)));

            // ── 3. Net to pay and outstanding balance
            decimal netToRemain = Math.Max(0, sale.NetAPayer - previouslyCreditedOnSale);
            // Invoice net once this note is also deducted, floored at zero.
            decimal netAfterCredit = Math.Max(0, sale.NetAPayer - (previouslyCreditedOnSale + calcTTC));
            // Amount paid, less earlier refunds and earlier applied amounts, floored at zero.
            decimal payeNet = Math.Max(0, sale.MontantPaye - previouslyRefunded - previouslyApplied);
            // Balance still owed on the invoice before this note.
            decimal resteBalanceAvant = Math.Max(0, netToRemain - payeNet);

            // Amount to impute on the invoice vs amount to refund
            decimal mImpute = Math.Min(calcTTC, resteBalanceAvant);
            // The note first covers what is still owed; a refund comes only from the excess,
            // capped by how far the net paid exceeds the new invoice net. Example: net 10000, paid
            // 9000, this note 3000, nothing earlier: owed before 1000, imputed 1000, refund
            // min(2000, 9000 − 7000) = 2000. With 4000 paid instead, 6000 is owed, all 3000 is
            // imputed and the refund is 0.
            decimal mRembourse = Math.Min(Math.Max(0, calcTTC - mImpute), Math.Max(0, payeNet - netAfterCredit));

            // ── 5. Authorization rules (Deadline)
            bool deadlineExceeded = false;
            // A ReturnDeadlineDays of zero or less disables the deadline check. Days are counted
            // between calendar dates and only a strictly greater count exceeds it: with 30 days, a
            // sale 30 days old is still in time, one 31 days old is not.
            if (AppConfig.ReturnDeadlineDays > 0)
            {
                var daysSinceSale = (DateTime.Today - sale.DateVente.Date).TotalDays;
                if (daysSinceSale > AppConfig.ReturnDeadlineDays) deadlineExceeded = true;
            }

            // Only a refund strictly above the configured ceiling counts; amounts imputed on the
            // invoice never trigger it.
            bool thresholdExceeded = mRembourse > AppConfig.MaxRefundWithoutAuth;
            // Both authorization flags are raised only for the "Vendeur" role. For any other role
            // or a null user they stay false even when the deadline or ceiling is exceeded.
            bool isVendor = currentUser != null && currentUser.Role == "Vendeur";

            bool requiresAdminAuthForDeadline = deadlineExceeded && isVendor;
            bool requiresAdminAuthForThreshold = thresholdExceeded && isVendor;

            // When both rules fire, one combined message is used; the reason stays null when no
            // authorization is needed.
            string? authReason = null;
            if (requiresAdminAuthForDeadline && requiresAdminAuthForThreshold)
                authReason = $"Délai de retour ({AppConfig.ReturnDeadlineDays} j) et plafond de remboursement ({AppConfig.FormatAmount(AppConfig.MaxRefundWithoutAuth)}) dépassés.";
            else if (requiresAdminAuthForDeadline)
                authReason = $"Délai de retour dépassé (> {AppConfig.ReturnDeadlineDays} jours).";
            else if (requiresAdminAuthForThreshold)
                authReason = $"Montant à rembourser ({AppConfig.FormatAmount(mRembourse)}) supérieur au plafond vendeur ({AppConfig.FormatAmount(AppConfig.MaxRefundWithoutAuth)}).";

            return new CreditNoteCalculationPreview
            {
                TotalHT = calcHT,
                TotalTVA = calcTVA,
                TotalTTC = calcTTC,
                NetFactureAvant = netToRemain,
                NetFactureApres = netAfterCredit,
                PayeNetAvant = payeNet,
                ResteAPayerAvant = resteBalanceAvant,
                MontantImputeReste = mImpute,
                MontantRembourse = mRembourse,
                RequiresAdminAuthForDeadline = requiresAdminAuthForDeadline,
                RequiresAdminAuthForThreshold = requiresAdminAuthForThreshold,
                AdminAuthReason = authReason,
                EscompteHT = extras.EscompteHT,
                FraisTransportHT = extras.FraisTransportHT,
                FraisTransportTVA = extras.FraisTransportTVA,
                EmballagesHT = extras.EmballagesHT,
                EmballagesTVA = extras.EmballagesTVA,
                AutresTaxes = extras.AutresTaxes,
                EmballagesRestantsTTC = extras.EmballagesRestantsTTC,
                PortEtTaxesRestantsTTC = extras.PortEtTaxesRestantsTTC
            };
        }
        finally
        {
            // Only a context created here is disposed; a caller's context stays open for its own
            // transaction.
            if (ownsDb) await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Remaining packaging / transport-and-taxes amounts still refundable on the sale,
    /// after deducting what earlier credit notes already gave back.
    /// </summary>
    public static async Task<(decimal Emballages, decimal PortEtTaxes)> GetRemainingFeesAsync(int saleId, AppDbContext? existingDb = null)
    {
        // owned is non-null only when this method created the context, and only that context is
        // disposed.
        var owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var sale = await (existingDb ?? owned!).Sales
                .Include(s => s.Lines).Include(s => s.CreditNotes)
                .AsNoTracking().FirstOrDefaultAsync(s => s.Id == saleId);
            // An unknown sale reports nothing remaining rather than throwing.
            if (sale == null) return (0m, 0m);
            // Zero line HT keeps the apportioned discount at zero; only the two Restants values
            // are read from the result.
            var f = ComputeExtras(sale, new CreditNoteCreateRequest { SaleId = saleId }, 0m);
            return (f.EmballagesRestantsTTC, f.PortEtTaxesRestantsTTC);
        }
        finally
        {
            if (owned != null) await owned.DisposeAsync();
        }
    }

    /// <summary>
    /// Computes the packaging / transport-and-taxes portions of a credit note (fees are never
    /// tied to a specific article line). When every line ends up fully returned, the remaining
    /// fees and discount are attributed automatically and entirely.
    /// </summary>
    private static CreditNoteExtras ComputeExtras(Sale sale, CreditNoteCreateRequest request, decimal linesHT)
    {
        // A null collection counts as no earlier credit notes.
        var credited = sale.CreditNotes ?? new List<CreditNote>();
        // Each remaining amount is the sale's figure minus what earlier credit notes took, floored
        // at zero, so nothing is credited twice.
        decimal frais = Math.Max(0, sale.FraisTransportHT - credited.Sum(c => c.FraisTransportHT));
        decimal fraisTVA = Math.Max(0, sale.FraisTransportTVA - credited.Sum(c => c.FraisTransportTVA));
        decimal emballages = Math.Max(0, sale.EmballagesHT - credited.Sum(c => c.EmballagesHT));
        decimal emballagesTVA = Math.Max(0, sale.EmballagesTVA - credited.Sum(c => c.EmballagesTVA));
        decimal autresTaxes = Math.Max(0, sale.AutresTaxes - credited.Sum(c => c.AutresTaxes));
        decimal escompte = Math.Max(0, sale.EscompteHT - credited.Sum(c => c.EscompteHT));

        // Auto-full only when EVERY line of the ticket ends up fully returned with this request
        // included; amounts already credited in earlier credit notes are never credited twice.
        bool allLinesFull = sale.Lines.Count > 0
                         && sale.Lines.All(l => l.QuantiteRetournee
                                + request.Lines.Where(r => r.SaleLineId == l.Id && r.Quantite > 0).Sum(r => r.Quantite) >= l.Quantite)
                         && request.Lines.Any(r => r.Quantite > 0);
        // Fees are included when the request asks for them or automatically on a full return.
        // Example: a single line of 4 with 1 already returned, and this request returning 3,
        // counts as full, so all remaining transport, packaging and other taxes are added.
        bool addEmb = request.IncludeEmballages || allLinesFull;
        bool addFrais = request.IncludePortEtTaxes || allLinesFull;

        // Cash discount apportioned by THIS credit note's line HT relative to the invoice lines' HT,
        // capped at what remains of it.
        decimal discountApportioned = 0;
        // Nothing is apportioned without remaining discount or without line HT, so a fees-only
        // note carries no discount.
        if (escompte > 0 && linesHT > 0)
        {
            if (allLinesFull)
            {
                // A full return takes the whole remaining discount, leaving none behind.
                discountApportioned = escompte;
            }
            else
            {
                // Invoice line HT is derived as TTC minus TVA for each line.
                decimal invoiceLinesHT = sale.Lines.Sum(l => l.TotalTTC - l.TotalTVA);
                // The share is taken from the original discount, rounded to a whole amount away
                // from zero, then capped at what remains. Example: discount 100, this note's line
                // HT 850, invoice lines HT 2550 gives 33.33, rounded to 33.
                discountApportioned = invoiceLinesHT > 0
                    ? Math.Min(escompte, Math.Round(sale.EscompteHT * linesHT / invoiceLinesHT, MidpointRounding.AwayFromZero))
                    : 0;
            }
        }

        // Unselected fees are zeroed, but the Restants totals always report everything still
        // creditable, HT and TVA together.
        return new CreditNoteExtras(
            discountApportioned,
            addFrais ? frais : 0,
            addFrais ? fraisTVA : 0,
            addEmb ? emballages : 0,
            addEmb ? emballagesTVA : 0,
            addFrais ? autresTaxes : 0,
            emballages + emballagesTVA,
            frais + fraisTVA + autresTaxes);
    }

    /// <summary>
    /// Validates the user and request before taking the semaphore, so rejected calls never wait for
    /// it. authorizedByAdmin is checked only when a "Vendeur" needs approval, and is stored trimmed
    /// on the note whenever given. Returns the saved note; an exception before the commit leaves
    /// the transaction uncommitted.
    /// </summary>
    public static async Task<CreditNote> CreateCreditNoteAsync(CreditNoteCreateRequest request, User currentUser, string? authorizedByAdmin = null, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);
        // Inactive accounts and the "Stock" and "Comptable" roles are refused outright; any other
        // active role continues.
        if (!currentUser.Actif)
            throw new UnauthorizedAccessException("Votre compte utilisateur est désactivé.");
        if (currentUser.Role == "Stock")
            throw new UnauthorizedAccessException("Le rôle Stock n'a pas accès à la gestion des retours et des avoirs.");
        if (currentUser.Role == "Comptable")
            throw new UnauthorizedAccessException("Le rôle Comptable peut consulter et exporter les avoirs, mais ne peut pas en créer.");
        // The "Autre" reason requires a non-blank comment.
        if (request.Motif == "Autre" && string.IsNullOrWhiteSpace(request.Commentaire))
            throw new InvalidOperationException("Un commentaire explicatif est obligatoire pour le motif « Autre ».");

        // A null line list becomes empty so the checks below and the preview can enumerate it.
        request.Lines ??= new List<CreditNoteLineRequest>();
        // A request without returned quantities is accepted only when it asks for packaging or
        // transport fees.
        if (!request.Lines.Any(l => l.Quantite > 0) && !request.IncludeEmballages && !request.IncludePortEtTaxes)
            throw new InvalidOperationException("Veuillez sélectionner au moins un article à retourner.");

        await _semaphore.WaitAsync();
        try
        {
            bool ownsDb = existingDb == null;
            var db = existingDb ?? new AppDbContext();
            IDbContextTransaction? dbTransaction = null;
            CreditNote? creditNote = null;

            try
            {
                // Everything written below, including the outbox record, belongs to this
                // transaction and is committed together at the end.
                dbTransaction = await db.Database.BeginNestableTransactionAsync();

                // Loaded with tracking because its lines, return counters and state are changed
                // and saved later in this method; earlier credit notes with their refunds and
                // lines feed the preview and the TVA sums.
                var sale = await db.Sales
                    .Include(s => s.Lines)
                        .ThenInclude(l => l.Product)
                    .Include(s => s.Lines)
                        .ThenInclude(l => l.SerialNumber)
                    .Include(s => s.Customer)
                    .Include(s => s.CreditNotes)
                        .ThenInclude(cn => cn.Refunds)
                    .Include(s => s.CreditNotes)
                        .ThenInclude(cn => cn.Lines)
                    .FirstOrDefaultAsync(s => s.Id == request.SaleId);

                if (sale == null)
                    throw new InvalidOperationException($"La vente #{request.SaleId} est introuvable.");

                // Draft and cancelled sales cannot be credited, and a sale already marked as fully
                // credited takes no further notes.
                if (sale.Statut == "Brouillon" || sale.Statut == "Annulée")
                    throw new InvalidOperationException("Impossible de créer un avoir sur une vente non validée ou annulée.");

                if (sale.EtatAvoir == "Total")
                    throw new InvalidOperationException("Cette vente fait déjà l'objet d'un avoir total.");

                // The preview runs on this context before any sale line is changed. Its amounts,
                // refund split and authorization flags are therefore based on the same counters
                // the loop below starts from.
                var preview = await CalculatePreviewAsync(request, currentUser, db);
                // A note with no positive TTC is rejected, e.g. when every requested line is
                // already fully returned.
                if (preview.TotalTTC <= 0)
                    throw new InvalidOperationException("Le montant total de l'avoir doit être strictement supérieur à 0 FCFA.");

                if (currentUser.Role == "Vendeur" && preview.RequiresAdminAuth)
                {
                    // The named administrator must exist under the exact trimmed name, with the
                    // "Administrateur" role and an active account; any failure reports the
                    // preview's reason.
                    if (string.IsNullOrWhiteSpace(authorizedByAdmin) || !await db.Users.AnyAsync(u => u.Nom == authorizedByAdmin.Trim() && u.Role == "Administrateur" && u.Actif))
                        throw new UnauthorizedAccessException("Autorisation requise : " + preview.AdminAuthReason);
                }

                // The active cash session, if any, is linked to the note and the refund and bounds
                // cash refunds.
                var cashSession = await CashRegisterService.ResolveActiveSessionAsync(db);

                if (!request.KeepAsVoucher && preview.MontantRembourse > 0)
                {
                    // A missing refund mode defaults to cash, and the request is updated so the
                    // refund below uses it.
                    if (string.IsNullOrWhiteSpace(request.ModeRemboursement)) request.ModeRemboursement = "Espèces";
                    // Without an active session there is no cash check.
                    if (request.ModeRemboursement == "Espèces" && cashSession != null)
                    {
                        decimal expectedCash = CashRegisterService.ComputeExpectedCash(cashSession.Id, db);
                        // A cash refund may not exceed the cash the session expects in the drawer.
                        if (preview.MontantRembourse > expectedCash)
                            throw new InvalidOperationException(
                                $"Le montant à rembourser en espèces ({AppConfig.FormatAmount(preview.MontantRembourse)}) " +
                                $"dépasse les espèces actuellement attendues en caisse ({AppConfig.FormatAmount(expectedCash)}).");
                    }
                }

                var today = DateTime.Today;
                // The date is checked against locked accounting periods before a number is
                // allocated.
                AccountingService.AssertDateNotLocked(today, db);
                // The number is allocated inside this transaction, per year of the note's date.
                var numero = AppDbContext.AllocateNextCreditNoteNumber(db, today.Year);

                var origin = DocumentNumberingService.CaptureOrigin(db, currentUser.Id);

                creditNote = new CreditNote
                {
                    CreditNoteUid = Guid.NewGuid().ToString("D"),
                    Numero = numero,
                    SaleId = sale.Id,
                    CustomerId = sale.CustomerId,
                    Date = today,
                    Motif = request.Motif,
                    Commentaire = string.IsNullOrWhiteSpace(request.Commentaire) ? null : request.Commentaire.Trim(),
                    TotalHT = preview.TotalHT,
                    TotalTVA = preview.TotalTVA,
                    TotalTTC = preview.TotalTTC,
                    MontantImputeReste = preview.MontantImputeReste,
                    MontantRembourse = request.KeepAsVoucher ? 0 : preview.MontantRembourse,
                    MontantUtilise = 0,
                    CashSessionId = cashSession?.Id,
                    UserId = currentUser.Id,
                    OriginDeviceCode = origin.DeviceCode,
                    OriginDeviceId = origin.DeviceId,
                    OriginDeviceName = origin.DeviceName,
                    CreatedByUserName = origin.UserName,
                    CreatedAtUtc = origin.CreatedAtUtc,
                    AutorisePar = string.IsNullOrWhiteSpace(authorizedByAdmin) ? null : authorizedByAdmin.Trim(),
                    // Credit notes have their own immutable issuer identity, independent
                    // from later changes to company settings.
                    DocumentSnapshotJson = DocumentSnapshot
                        .CaptureCurrent("Facture d'avoir", sale.Customer, null)
                        .ToJson()
                };

                // Mark the credit note as pending fiscal certification
                Services.Fiscal.FiscalCertificationService.MarkPending(creditNote, sale);

                // Saved once here so creditNote.Id exists for the credit lines, stock movements
                // and refund that reference it. Its totals hold the preview figures until the loop
                // results replace them.
                db.CreditNotes.Add(creditNote);
                await db.SaveChangesAsync();

                // ── Process Return Lines
                decimal calcHT = 0;
                decimal calcTVA = 0;
                decimal calcTTC = 0;

                // Same filter and line lookup as the preview, so both walk the same lines.
                foreach (var reqLine in request.Lines.Where(l => l.Quantite > 0))
                {
                    var saleLine = sale.Lines.FirstOrDefault(l => l.Id == reqLine.SaleLineId);
                    if (saleLine == null) continue;

                    // Returned quantities across all credit notes can never exceed the quantity sold.
                    decimal quantiteDisponible = Math.Max(0, saleLine.Quantite - saleLine.QuantiteRetournee);
                    // Here an excess quantity throws instead of being clamped as in the preview.
                    // Example: sold 5 with 4 returned, a request for 2 fails with 1 available.
                    if (reqLine.Quantite > quantiteDisponible)
                    {
                        throw new InvalidOperationException(
                            $"La quantité à retourner ({Qty.Format(reqLine.Quantite)}) pour « {saleLine.EffectiveProductName} » dépasse la quantité disponible ({Qty.Format(quantiteDisponible)}).");
                    }

                    decimal quantiteRetournee = reqLine.Quantite;
                    SerialNumber? serial = null;

                    // Handle line TTC/TVA/HT based on full or partial
                    decimal lineTTC;
                    decimal lineTVA;
                    decimal lineHT;

                    // Same formulas as the preview, evaluated on the tracked line before its
                    // counters are incremented below.
                    if (saleLine.QuantiteRetournee + quantiteRetournee >= saleLine.Quantite)
                    {
                        // Full return - use precise remaining balance
                        decimal prevTTC = saleLine.MontantTTCRetourne;
                        decimal prevTVA = sale.CreditNotes.SelectMany(cn => cn.Lines).Where(cl => cl.SaleLineId == saleLine.Id).Sum(cl => cl.TotalTVA);

                        lineTTC = Math.Max(0, saleLine.TotalTTC - prevTTC);
                        lineTVA = Math.Max(0, saleLine.TotalTVA - prevTVA);
                        lineHT = lineTTC - lineTVA;
                    }
                    else
                    {
                        // Partial return - cross-multiplying
                        decimal unitPriceTTC = saleLine.Quantite > 0 ? (saleLine.TotalTTC / saleLine.Quantite) : 0;
                        lineTTC = Math.Round(unitPriceTTC * quantiteRetournee);

                        if (saleLine.TotalTVA > 0)
                        {
                            decimal unitTVA = saleLine.Quantite > 0 ? (saleLine.TotalTVA / saleLine.Quantite) : 0;
                            lineTVA = Math.Round(unitTVA * quantiteRetournee);
                            lineHT = lineTTC - lineTVA;
                        }
                        else
                        {
                            lineTVA = 0;
                            lineHT = lineTTC;
                        }
                    }

                    // Verify serial number validation
                    if (reqLine.SerialNumberId.HasValue)
                    {
                        // The serial must exist, belong to the line's product and have the status
                        // "Vendu"; otherwise the whole creation fails.
                        serial = (await db.SerialNumbers.FindAsync(reqLine.SerialNumberId.Value)) ?? null;
                        if (serial == null || serial.ProductId != saleLine.ProductId || serial.Statut != "Vendu")
                        {
                            throw new InvalidOperationException($"Le numéro de série spécifié pour « {saleLine.EffectiveProductName} » est invalide ou n'est pas au statut Vendu.");
                        }
                    }

                    // Compute average cost per unit
                    decimal coutUnitaire = saleLine.CoutUnitaire > 0 ? saleLine.CoutUnitaire : (saleLine.CoutAchatUnitaire > 0 ? saleLine.CoutAchatUnitaire : 0);
                    // CoutUnitaire is used first, then the purchase cost, else zero.
                    // avgConsumedCost spreads the cost of the stock consumptions recorded for this
                    // sale line over the quantity sold.
                    decimal avgConsumedCost = 0;
                    if (saleLine.Quantite > 0)
                    {
                        var consumptions = await db.StockConsumptions.Where(c => c.SaleLineId == saleLine.Id).Select(c => new { c.QuantityExact, c.UnitCost }).ToListAsync();
                        avgConsumedCost = consumptions.Sum(c => c.QuantityExact * c.UnitCost) / saleLine.Quantite;
                    }
                    // coutNet is the unit cost less that average rounded to 4 places, floored at
                    // zero; it is the cost put on the stock movement, while the credit line keeps
                    // coutUnitaire. Example: unit cost 500 and consumptions of 3 × 200 = 600 over
                    // 3 sold give 200, so the net cost is 300.
                    decimal coutNet = Math.Max(0, coutUnitaire - Math.Round(avgConsumedCost, 4));

                    var creditLine = new CreditNoteLine
                    {
                        CreditNoteId = creditNote.Id,
                        SaleLineId = saleLine.Id,
                        ProductId = saleLine.ProductId,
                        VariantId = saleLine.VariantId,
                        SerialNumberId = reqLine.SerialNumberId,
                        Quantite = quantiteRetournee,
                        TotalHT = lineHT,
                        TotalTVA = lineTVA,
                        TotalTTC = lineTTC,
                        EtatRetour = reqLine.EtatRetour,
                        CoutUnitaire = coutUnitaire
                    };
                    db.CreditNoteLines.Add(creditLine);

                    calcHT += lineHT;
                    calcTVA += lineTVA;
                    calcTTC += lineTTC;

                    // Update true sale line tracking
                    saleLine.QuantiteRetournee += quantiteRetournee;
                    // Counters are updated after pricing, so the next request line or a later note
                    // sees this return; MontantTTCRetourne feeds the full-return branch on the
                    // next pass.
                    saleLine.MontantTTCRetourne += lineTTC;

                    // Inventory restoration
                    var product = await db.Products.FindAsync(saleLine.ProductId);
                    // Stock is touched only for stocked products; the variant is resolved so
                    // quantities land on the right one.
                    if (product != null && product.IsStocked)
                    {
                        var variant = await VariantService.ResolveAsync(db, product, saleLine.VariantId);

                        // Resaleable goods go back to stock, "Défectueux" goods are tracked as
                        // defective, and any other state changes only the serial status.
                        if (reqLine.EtatRetour == "Revendable")
                        {
                            // Restoring to physical inventory
                            VariantService.AddQuantity(product, variant, quantiteRetournee);
                            // A returned serial is made available again.
                            if (serial != null) serial.Statut = "En stock";

                            // Lot-tracked products get back the lots picked at the sale.
                            StockMovementService.Record(db, product, quantiteRetournee, "RetourClient",
                                $"Retour client (Avoir {creditNote.Numero} — Vente {sale.NumeroDisplay})", "CreditNote", creditNote.Id, creditNote.Numero,
                                currentUser.Id, coutNet, variant: variant, saleLine: saleLine,
                                lots: product.TracksLots
                                    ? await LotService.ReturnPicksAsync(db, saleLine.Id, variant.Id, quantiteRetournee)
                                      ?? LotService.RegularizationPick(quantiteRetournee, creditNote.Date)
                                    : null);
                        }
                        else if (reqLine.EtatRetour == "Défectueux")
                        {
                            // Serialized products record defects through the serial status; only
                            // products without serial tracking add to the defective count.
                            if (serial != null) serial.Statut = "Défectueux";
                            else if (!product.TracksSerialNumbers) VariantService.AddDefective(product, variant, quantiteRetournee);
                        }
                        else // Rebut
                        {
                            // Scrapped goods restore no quantity.
                            if (serial != null) serial.Statut = "Rebut";
                        }
                    }

                    // Resaleable returns also restore the consumptions attached to this sale line.
                    if (reqLine.EtatRetour == "Revendable")
                        await Catalog.ConsumptionService.RestoreAsync(db, saleLine, quantiteRetournee, creditNote, currentUser.Id);
                }

                // The totals are rebuilt from the amounts actually written on the lines plus the
                // preview's fees; otherwise the preview totals saved earlier remain.
                if (calcTTC > 0 || preview.FraisTTC > 0)
                {
                    creditNote.TotalHT = calcHT + preview.FraisTransportHT + preview.EmballagesHT;
                    creditNote.TotalTVA = calcTVA + preview.FraisTransportTVA + preview.EmballagesTVA;
                    creditNote.TotalTTC = calcTTC + preview.FraisTTC;
                }

                // Persist applied extras so the preview and future calculations deduct them.
                creditNote.EscompteHT = preview.EscompteHT;
                creditNote.FraisTransportHT = preview.FraisTransportHT;
                creditNote.FraisTransportTVA = preview.FraisTransportTVA;
                creditNote.EmballagesHT = preview.EmballagesHT;
                creditNote.EmballagesTVA = preview.EmballagesTVA;
                creditNote.AutresTaxes = preview.AutresTaxes;

                // Update sale-level cumulative return states
                bool allLinesReturned = sale.Lines.Count > 0 && sale.Lines.All(l => l.QuantiteRetournee >= l.Quantite);
                // The new note is excluded by Id and then added once, so the total is counted
                // correctly whether or not the tracked collection already holds it.
                decimal totalCreditedTTC = sale.CreditNotes.Where(c => c.Id != creditNote.Id).Sum(c => c.TotalTTC) + creditNote.TotalTTC;

                // The sale is fully credited when every line is fully returned or the credited TTC
                // reaches its total; otherwise it is partially credited.
                if (allLinesReturned || totalCreditedTTC >= sale.Total)
                {
                    sale.EtatAvoir = "Total";
                }
                else
                {
                    sale.EtatAvoir = "Partiel";
                }

                // Persist the refund operation
                Mon_Gestionnaire_Pro.Models.Refund? refund = null;
                // Keeping the note as a voucher creates no refund row and sets the note's refunded
                // amount to zero.
                if (!request.KeepAsVoucher && preview.MontantRembourse > 0 && !string.IsNullOrWhiteSpace(request.ModeRemboursement))
                {
                    refund = new Mon_Gestionnaire_Pro.Models.Refund
                    {
                        CreditNoteId = creditNote.Id,
                        Date = DateTime.Now,
                        Mode = request.ModeRemboursement!,
                        Montant = preview.MontantRembourse,
                        Reference = string.IsNullOrWhiteSpace(request.ReferenceRemboursement) ? null : request.ReferenceRemboursement.Trim(),
                        CashSessionId = cashSession?.Id,
                        TreasuryAccountId = request.TreasuryAccountId,
                        UserId = currentUser.Id
                    };

                    db.Refunds.Add(refund);
                    // Saved so the refund has an Id before the session's expected cash is
                    // recomputed.
                    await db.SaveChangesAsync();

                    if (cashSession != null && refund.Mode == "Espèces")
                    {
                        // Only cash refunds made while a session is active update that session's
                        // expected cash.
                        cashSession.EspecesAttendues =
                            CashRegisterService.ComputeExpectedCash(cashSession.Id, db);
                        await db.SaveChangesAsync(); // Save updated session
                    }
                }

                // Saves the remaining line, stock, sale and extras changes before the journal
                // entries are posted.
                await db.SaveChangesAsync();

                // Post the credit note and refund entries in the journal
                await AccountingService.PostCreditNoteEntriesAsync(creditNote, sale, sale.Customer, db, currentUser.Id);
                // A refund journal entry is posted only when a refund was created.
                if (refund != null)
                {
                    await AccountingService.PostRefundEntryAsync(refund, creditNote, sale, sale.Customer, db, currentUser.Id);
                }
                await db.SaveChangesAsync();

                // The event is recorded inside the transaction, so it is committed or dropped
                // together with the note; the payload is built by the callback.
                await CloudOutbox.RecordAsync(db, "credit_note.issued",
                    () => CloudPayloads.CreditNoteIssuedAsync(db, creditNote.Id));

                // Steps after the commit do not undo it if they fail.
                await dbTransaction.CommitAsync();

                // Certification is started only when MarkPending set a fiscal status.
                if (creditNote.FiscalStatut != null)
                    FiscalCertificationService.Kick();

                LoggerService.Log("AVOIR", $"Avoir {creditNote.Numero} créé pour la facture {sale.NumeroDisplay} (TTC: {AppConfig.FormatAmount(creditNote.TotalTTC)}) par {currentUser.Nom}"
                    + (!string.IsNullOrEmpty(authorizedByAdmin) ? $" [Autorisé par {authorizedByAdmin}]" : string.Empty));

                // Archive the validated document in the background.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Runs without being awaited; failures are logged and never reach the
                        // caller.
                        await DocumentArchiveService.ArchiveValidatedDocumentAsync(DocumentModel.FromCreditNote(creditNote));
                    }
                    catch (Exception ex)
                    {
                        LoggerService.LogException(ex, "CreditNoteService.ArchiveValidatedDocument");
                    }
                });

                // Logged only after the commit, so the log line matches a saved refund.
                if (refund != null)
                {
                    LoggerService.Log("REMBOURSEMENT", $"Remboursement de {AppConfig.FormatAmount(refund.Montant)} en {refund.Mode} effectué pour l'avoir {creditNote.Numero} par {currentUser.Nom}.");
                }

                // Refresh the cash session views when the refund took cash out of the drawer.
                if (refund?.Mode == "Espèces")
                    CashRegisterService.NotifySessionChanged();

                return creditNote;
            }
            finally
            {
                // Disposing a transaction that was never committed discards its work; the context
                // is disposed only if it was created here.
                if (dbTransaction != null)
                {
                    await dbTransaction.DisposeAsync();
                }
                if (ownsDb)
                {
                    await db.DisposeAsync();
                }
            }
        }
        finally
        {
            // Released in the outer finally so a failure anywhere inside does not block later
            // creations.
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Lists credit notes with an available balance. An optional case-insensitive search filters on
    /// number, customer and origin invoice, and the given customer's notes are put first.
    /// </summary>
    public static async Task<List<CreditNote>> GetAvailableVouchersAsync(int? customerId = null, string? search = null, AppDbContext? existingDb = null)
    {
        var owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            // All credit notes are loaded first and then filtered in memory on SoldeDisponible, so
            // the filter runs on the loaded objects rather than in the database query.
            var query = (await (existingDb ?? owned)!.CreditNotes.Include(c => c.Customer).Include(c => c.Sale)
                .AsNoTracking().OrderByDescending(c => c.Date).ThenByDescending(c => c.Id).ToListAsync())
                .Where(c => c.SoldeDisponible > 0);
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The search text is trimmed and lower-cased with the invariant culture, then
                // matched as a substring of any of the three display strings.
                var q = search.Trim().ToLowerInvariant();
                query = query.Where(c => c.NumeroDisplay.ToLowerInvariant().Contains(q)
                    || c.ClientAffiche.ToLowerInvariant().Contains(q) || c.FactureOrigineDisplay.ToLowerInvariant().Contains(q));
            }
            // Les avoirs du client en cours sont placés en tête de liste ;
            // à date égale, le plus récent reste en premier.
            return query
                .OrderByDescending(c => customerId.HasValue && c.CustomerId == customerId.Value)
                .ThenByDescending(c => c.Date)
                .ThenByDescending(c => c.Id)
                .ToList();
        }
        finally { if (owned != null) await owned.DisposeAsync(); }
    }
}
