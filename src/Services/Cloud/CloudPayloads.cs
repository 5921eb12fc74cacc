/*
 * Builds the anonymous objects that describe synchronized business events: sales, credit notes,
 * customer and supplier payments, purchase receptions, stock adjustments, inventory counts, cash
 * sessions and movements, miscellaneous operations, expenses, company identity, baselines and
 * restores. Most public builders load one record with a no-tracking query and then fill in
 * references through shared private helpers for parties, users, products, accounts, treasury
 * accounts, lots and serial numbers. Every database call is awaited before the next one starts,
 * which a single EF Core DbContext requires. Lookups that find nothing usually give null fields or
 * empty strings, but a missing main record makes FirstAsync throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Construction des charges utiles JSON des opérations synchronisées.
/// </summary>
public static partial class CloudPayloads
{
    // ── Tiers / produit ───────────────────────────────────────────────

    public static object? Party(int? id, string? name) =>
        id != null || !string.IsNullOrWhiteSpace(name)
            ? new { id, name = name ?? "" } : null;

    /// <summary>
    /// Gives null only when no id is passed. If the id is set but no user has it, the result still
    /// carries the id with an empty name, so the payload shows the link even though the row is
    /// gone.
    /// </summary>
    private static async Task<object?> UserRefAsync(AppDbContext db, int? userId)
    {
        // Skipping the query for a null id keeps optional user fields such as authorizedBy null in
        // the payload, instead of an object with an empty name.
        if (userId == null) return null;
        // Only the name column is projected, and FirstOrDefaultAsync returns null for an unknown
        // id instead of throwing.
        var name = await db.Users.AsNoTracking().Where(u => u.Id == userId)
            .Select(u => u.Nom).FirstOrDefaultAsync();
        // userId.Value is safe here because null returned earlier.
        return new { id = userId.Value, name = name ?? "" };
    }

    /// <summary>
    /// A variant object is emitted only when both its id and a non-blank name are present. For
    /// example, variantId 4 with name "Rouge" gives { id = 4, name = "Rouge" }, while variantId 4
    /// with a null name gives variant = null. Reference and name default to "" so the JSON always
    /// has strings.
    /// </summary>
    private static object ProductRef(int productId, string? reference, string? name,
        int? variantId, string? variantName) =>
        new
        {
            productId, reference = reference ?? "", name = name ?? "",
            variant = variantId != null && !string.IsNullOrWhiteSpace(variantName)
                ? new { id = variantId.Value, name = variantName } : null,
        };

    /// <summary>
    /// Looks up the reference, name and variant flag of a product that has no stored snapshot. An
    /// unknown productId still yields a ProductRef with empty reference and name, because p is
    /// null.
    /// </summary>
    private static async Task<object> ProductRefAsync(AppDbContext db, int productId, int? variantId)
    {
        // HasVariants is read so that a variant label is fetched only for products that actually
        // use variants.
        var p = await db.Products.AsNoTracking().Where(x => x.Id == productId)
            .Select(x => new { x.Reference, x.Name, x.HasVariants }).FirstOrDefaultAsync();
        // Stays null when the product has no variants or the variant row is missing, and
        // ProductRef then drops the variant object.
        string? vlib = null;
        // p?.HasVariants == true treats a missing product as having no variants, so no second
        // query runs.
        if (variantId != null && p?.HasVariants == true)
            vlib = await db.ProductVariants.AsNoTracking().Where(v => v.Id == variantId)
                .Select(v => v.Libelle).FirstOrDefaultAsync();
        // The variant id is passed even when no label was found; ProductRef uses it only together
        // with a non-blank label.
        return ProductRef(productId, p?.Reference, p?.Name, variantId, vlib);
    }

    /// <summary>
    /// Maps an account to id, number and label, or to null when no account is given. The helper
    /// methods that follow rely on this null passing through.
    /// </summary>
    private static object? AccountRef(Account? account)
    => account == null ? null : new
    {
        id = account.Id,
        numero = account.Numero,
        libelle = account.Libelle
    };

    /// <summary>
    /// A null id skips the query. An id with no matching account also ends up null, because
    /// FirstOrDefaultAsync gives null and AccountRef passes it through.
    /// </summary>
    private static async Task<object?> AccountByIdAsync(
        AppDbContext db, int? accountId) =>
        accountId == null ? null : AccountRef(await db.Accounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == accountId));


    /// <summary>
    /// Account types counted as treasury. TreasuryFromEntryAsync compares Account.Type against
    /// these strings exactly, so another type name would not be picked up as a cash, bank or
    /// mobile-money account.
    /// </summary>
    private static readonly string[] TreasuryTypes =
    {
        "Caisse",
        "Banque",
        "MobileMoney"
    };

    /// <summary>
    /// Compte de trésorerie (caisse, banque, mobile money) mouvementé par l'écriture de la pièce
    /// source ; null quand la pièce n'a pas d'écriture ou que l'écriture ne touche aucune trésorerie.
    /// </summary>
    private static async Task<object?> TreasuryFromEntryAsync(
        AppDbContext db, string sourceType, int sourceId)
    {
        // Entries of the source are taken in id order, and their lines are then flattened. The
        // first line whose account has a treasury type decides the result. When several entries or
        // lines touch treasury, only that first one is reported.
        var account = await db.JournalEntries.AsNoTracking()
            .Where(e => e.SourceType == sourceType && e.SourceId == sourceId)
            .OrderBy(e => e.Id)
            .SelectMany(e => e.Lines)
            .Select(l => l.Account)
            .Where(a => a != null && TreasuryTypes.Contains(a.Type))
            .FirstOrDefaultAsync();
        // AccountRef turns a missing account into null, which covers a source with no entry and an
        // entry with no treasury line.
        return AccountRef(account);
    }

    /// <summary>
    /// Lots sortis ou entrés par les mouvements de stock de la pièce source, limités à un article
    /// (et à sa variante) quand il est donné ; quantités envoyées en valeur absolue.
    /// </summary>
    private static async Task<List<object>> MovementLotsAsync(
        AppDbContext db, string sourceType, int sourceId, int? productId = null, int? variantId = null)
    {
        // Joins each lot movement to its lot so that the lot number and expiry travel with the
        // moved quantity. The movement's SourceType and SourceId tie it to the document. A null
        // productId or variantId disables that part of the filter, so a whole-document call
        // returns the lots of every line.
        var rows = await db.StockMovementLots.AsNoTracking()
            .Join(db.ProductLots.AsNoTracking(), ml => ml.LotId, lot => lot.Id,
                (ml, lot) => new { ml, lot })
            .Where(x => x.ml.StockMovement!.SourceType == sourceType && x.ml.StockMovement.SourceId == sourceId
                && (productId == null || x.ml.StockMovement.ProductId == productId)
                && (variantId == null || x.ml.StockMovement.VariantId == variantId))
            .OrderBy(x => x.ml.Id)
            .Select(x => new
            {
                x.lot.Id, x.lot.Numero, x.ml.Quantity, x.lot.DateExpiration
            })
            .ToListAsync();
        // The projection happens in memory after ToListAsync, where Math.Abs and CloudJson.Day are
        // plain C# calls.
        return rows.Select(x => (object)new
        {
            // Quantity is sent as an absolute value. A lot movement stored as -3 for an outgoing
            // lot is reported as 3, so the direction has to be read from the event type.
            id = x.Id,
            number = x.Numero,
            quantity = Math.Abs(x.Quantity),
            expiryDate = CloudJson.Day(x.DateExpiration),
        }).ToList();
    }

    /// <summary>
    /// Collects lots through the movement lot's SaleLineId instead of a source document, so each
    /// sale line gets only its own lots even when two lines share a product.
    /// </summary>
    private static async Task<List<object>> SaleLineLotsAsync(
        AppDbContext db, int saleLineId)
    {
        // Same join and projection as MovementLotsAsync, with only the filter changed. Results are
        // ordered by movement-lot id so repeated builds list lots the same way.
        var rows = await db.StockMovementLots.AsNoTracking()
            .Join(db.ProductLots.AsNoTracking(), ml => ml.LotId, lot => lot.Id,
                (ml, lot) => new { ml, lot })
            .Where(x => x.ml.SaleLineId == saleLineId)
            .OrderBy(x => x.ml.Id)
            .Select(x => new
            {
                x.lot.Id, x.lot.Numero, x.ml.Quantity, x.lot.DateExpiration
            })
            .ToListAsync();
        // The order from the query is kept, and quantities are made positive in the same way as in
        // MovementLotsAsync.
        return rows.Select(x => (object)new
        {
            // The lot id and number come from ProductLots; only the quantity comes from the
            // movement row.
            id = x.Id,
            number = x.Numero,
            quantity = Math.Abs(x.Quantity),
            expiryDate = CloudJson.Day(x.DateExpiration),
        }).ToList();
    }

    /// <summary>
    /// Always returns an array, either empty or with one element, so the serials field is [] rather
    /// than null when the line has no serial number.
    /// </summary>
    private static object Serials(SerialNumber? serial) => serial == null
        ? Array.Empty<object>()
        : new object[] { new { id = serial.Id, number = serial.Numero } };

    // ── Ventes ────────────────────────────────────────────────────────

    public static async Task<object> SaleCompletedAsync(AppDbContext db, int saleId)
    {
        // Split queries load lines, variants, options, serial numbers and payments in separate SQL
        // statements, so the result is not one row per line × option × payment combination.
        // FirstAsync throws if the sale id does not exist.
        var sale = await db.Sales.AsNoTracking().AsSplitQuery()
            .Include(s => s.Lines)!.ThenInclude(l => l.Variant)
            .Include(s => s.Lines)!.ThenInclude(l => l.Options)
            .Include(s => s.Lines)!.ThenInclude(l => l.SerialNumber)
            .Include(s => s.Payments)
            .FirstAsync(s => s.Id == saleId);

        // Lines are processed in id order so the payload order is stable between builds.
        var lines = new List<object>();
        // SaleLineLotsAsync is awaited inside the loop, which runs one query per line, one after
        // another.
        foreach (var line in sale.Lines.OrderBy(l => l.Id))
            lines.Add(new
            {
                id = line.Id,
                product = ProductRef(line.ProductId, line.ProductReference, line.ProductName,
                    line.VariantId, line.Variant is { IsDefault: false } ? line.Variant.Libelle : null),
                quantity = line.Quantite,
                unitPriceHT = line.PrixUnitaire,
                discount = line.Remise,
                taxRate = line.TauxTva,
                totalHT = line.TotalHT,
                totalTax = line.TotalTVA,
                totalTTC = line.TotalTTC,
                unitCostHT = line.CoutUnitaire,
                lots = await SaleLineLotsAsync(db, line.Id),
                serials = Serials(line.SerialNumber),
                options = line.Options.OrderBy(o => o.SortOrder)
                    .Select(o => new { group = o.GroupName, choice = o.ChoiceName,
                        unitExtraPriceHT = o.Supplement }).ToList(),
            });

        // Each payment triggers its own journal-entry lookup to find the treasury account it
        // moved.
        var payments = new List<object>();
        // nameof(Payment) yields "Payment", the SourceType string under which the payment's
        // journal entry is searched.
        foreach (var x in sale.Payments.OrderBy(p => p.Id))
            payments.Add(new
            {
                mode = x.Mode,
                amount = x.Montant,
                reference = x.Reference,
                notes = x.Notes,
                creditNoteId = x.CreditNoteId,
                treasury = await TreasuryFromEntryAsync(db, nameof(Payment), x.Id),
            });

        // customer is set only when CustomerId is present; a walk-in name with no id gives null.
        // dueAmount never goes negative: a total of 100 with 120 paid gives 0, not -20. createdAt
        // falls back to the current UTC time when CreatedAtUtc was never set. origin.userId falls
        // back to the salesperson when the creator is unknown. delivery is null unless delivery
        // terms or a delivery-note reference is filled in.
        return new
        {
            saleId = sale.Id,
            saleUid = sale.SaleUid,
            number = sale.Numero,
            occurredAt = CloudJson.Iso(sale.DateVente),
            businessDay = CloudJson.Day(sale.DateVente),
            customer = sale.CustomerId != null ? Party(sale.CustomerId, sale.NomClient) : null,
            salesperson = await UserRefAsync(db, sale.VendeurId),
            origin = new
            {
                deviceCode = sale.OriginDeviceCode,
                deviceId = sale.OriginDeviceId,
                deviceName = sale.OriginDeviceName,
                userId = sale.CreatedByUserId ?? sale.VendeurId,
                userName = sale.CreatedByUserName,
                createdAt = CloudJson.Iso(sale.CreatedAtUtc == default ? DateTime.UtcNow : sale.CreatedAtUtc),
            },
            cashSessionId = sale.CashSessionId,
            status = sale.Statut,
            lines,
            totals = new { ht = sale.TotalHT, tax = sale.TotalTVA, ttc = sale.Total,
                discount = sale.Remise, commercialRounding = sale.ArrondiCommercial,
                htDiscount = sale.EscompteHT,
                htShipping = sale.FraisTransportHT,
                taxShipping = sale.FraisTransportTVA,
                htPackaging = sale.EmballagesHT,
                packagingReturnable = sale.EmballagesConsignes,
                htOtherTaxes = sale.AutresTaxes,
                depositPaid = sale.AcompteVerse },
            delivery = string.IsNullOrWhiteSpace(sale.ConditionsLivraison)
                && string.IsNullOrWhiteSpace(sale.ReferenceBonLivraison) ? null : new
                {
                    terms = sale.ConditionsLivraison,
                    deliveryNoteReference = sale.ReferenceBonLivraison,
                    purchaseReference = sale.ReferenceBonCommande,
                },
            payments,
            paidAmount = sale.MontantPaye,
            dueAmount = Math.Max(0, sale.Total - sale.MontantPaye),
            receivedAmount = sale.MontantRecu,
            changeGiven = sale.MonnaieRendue,
        };
    }

    // ── Avoirs ────────────────────────────────────────────────────────

    public static async Task<object> CreditNoteIssuedAsync(AppDbContext db, int creditNoteId)
    {
        // Loads the credit note with its lines, the sale lines and serial numbers behind them, its
        // refunds and the original sale, using split queries. FirstAsync throws for an unknown id.
        var note = await db.CreditNotes.AsNoTracking().AsSplitQuery()
            .Include(c => c.Lines)!.ThenInclude(l => l.SaleLine)
            .Include(c => c.Lines)!.ThenInclude(l => l.SerialNumber)
            .Include(c => c.Refunds)
            .Include(c => c.Sale)
            .FirstAsync(c => c.Id == creditNoteId);

        // Lines are emitted in id order.
        var lines = new List<object>();
        // The product reference comes from the sale-line snapshot when the credit line is linked
        // to a sale line, and then no variant label is given. Otherwise it is read from the
        // current product tables. Lots are filtered by this credit note plus the line's product
        // and variant.
        foreach (var line in note.Lines.OrderBy(l => l.Id))
            lines.Add(new
            {
                saleLineId = line.SaleLineId,
                product = line.SaleLine != null
                    ? ProductRef(line.ProductId, line.SaleLine.ProductReference, line.SaleLine.ProductName,
                        line.VariantId, null)
                    : await ProductRefAsync(db, line.ProductId, line.VariantId),
                quantity = line.Quantite,
                totalHT = line.TotalHT,
                totalTax = line.TotalTVA,
                totalTTC = line.TotalTTC,
                returnState = line.EtatRetour,
                lots = await MovementLotsAsync(db, nameof(CreditNote), note.Id,
                    line.ProductId, line.VariantId),
                serials = Serials(line.SerialNumber),
            });

        // Refunds are listed in id order.
        var refunds = new List<object>();
        // Each refund's treasury account is found through the journal entry stored under the
        // source type "Refund".
        foreach (var r in note.Refunds.OrderBy(r => r.Id))
            refunds.Add(new
            {
                mode = r.Mode,
                amount = r.Montant,
                treasury = await TreasuryFromEntryAsync(db, nameof(Refund), r.Id),
            });

        // occurredAt is the moment the payload is built, while businessDay comes from the credit
        // note's own date. The customer name is queried only when a customer id exists, so Party
        // returns null when there is no customer. sale.uid and sale.number are null when the Sale
        // navigation did not load.
        return new
        {
            creditNoteId = note.Id,
            creditNoteUid = note.CreditNoteUid,
            number = note.Numero,
            occurredAt = CloudJson.Iso(DateTime.Now),
            businessDay = CloudJson.Day(note.Date),
            sale = new { id = note.SaleId, uid = note.Sale?.SaleUid, number = note.Sale?.Numero },
            customer = Party(note.CustomerId,
                note.CustomerId != null
                    ? await db.Customers.AsNoTracking().Where(c => c.Id == note.CustomerId).Select(c => c.Nom).FirstOrDefaultAsync()
                    : null),
            reason = note.Motif,
            comment = note.Commentaire,
            authorizedBy = note.AutorisePar,
            user = await UserRefAsync(db, note.UserId),
            origin = new
            {
                deviceCode = note.OriginDeviceCode,
                deviceId = note.OriginDeviceId,
                deviceName = note.OriginDeviceName,
                userId = note.UserId,
                userName = note.CreatedByUserName,
                createdAt = CloudJson.Iso(note.CreatedAtUtc == default ? DateTime.UtcNow : note.CreatedAtUtc),
            },
            lines,
            totals = new { ht = note.TotalHT, tax = note.TotalTVA, ttc = note.TotalTTC },
            refunds,
            remainingToApply = note.MontantImputeReste,
            appliedAmount = note.MontantUtilise,
        };
    }

    // ── Règlements ────────────────────────────────────────────────────

    public static async Task<object> CustomerPaymentAsync(
        AppDbContext db, IReadOnlyList<int> paymentIds)
    {
        // Builds one event for several payment rows, for example a single customer payment spread
        // over several sales. The rows are sorted by id, so ids [7, 5] give the order 5, 7, and
        // payment 5 becomes the representative.
        var payments = await db.Payments.AsNoTracking().Include(p => p.Sale)
            .Where(p => paymentIds.Contains(p.Id)).OrderBy(p => p.Id).ToListAsync();
        // First throws when none of the ids match, so the caller must pass at least one existing
        // payment id.
        var first = payments.First();
        // The customer is taken from the first payment's sale. The other payments are assumed to
        // belong to the same customer, and their customers are not checked.
        var customerId = first.Sale?.CustomerId;
        // The name comes from the sale's stored customer name, not from the Customers table.
        var customerName = first.Sale?.NomClient;
        // A payment against an opening balance has no sale, so the customer is resolved through
        // the balance item's TiersId instead.
        if (customerId == null && first.OpeningBalanceItemId != null)
        {
            // FirstOrDefaultAsync gives null for a missing item, and the customer then stays null.
            var item = await db.OpeningBalanceItems.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Id == first.OpeningBalanceItemId);
            // With no item or no TiersId, customerId stays null and the name query is skipped.
            customerId = item?.TiersId;
            // Replaces the earlier name so that id and name always come from the same source.
            customerName = customerId == null ? null : await db.Customers.AsNoTracking()
                .Where(c => c.Id == customerId)
                .Select(c => c.Nom).FirstOrDefaultAsync();
        }
        // One allocation per payment row, showing where each part of the amount went.
        var allocations = new List<object>();
        // Queries for opening-balance items run one after another inside this loop.
        foreach (var p in payments)
        {
            // Stays null for payments that settle a sale rather than an opening balance.
            object? balanceItem = null;
            // Only payments linked to an opening-balance item get a balanceItem object.
            if (p.OpeningBalanceItemId != null)
            {
                // Reloaded per payment, even when the first payment's item was read above.
                var i = await db.OpeningBalanceItems.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == p.OpeningBalanceItemId);
                // The id comes from the payment itself, so the allocation keeps it even when the
                // item row is missing and the reference is null.
                balanceItem = new { id = p.OpeningBalanceItemId.Value, reference = i?.ReferenceDisplay };
            }
            // sale is null for opening-balance payments, and a payment could in principle carry
            // both links.
            allocations.Add(new
            {
                sale = p.Sale == null ? null : new { id = p.Sale.Id, number = p.Sale.Numero },
                openingBalanceItem = balanceItem,
                amount = p.Montant,
            });
        }
        // amount is the sum of all the grouped payments. Mode, reference, date, cash session, user
        // and treasury all come from the first payment only. paymentIds lists only the ids
        // actually found, so unknown ids drop out silently.
        return new
        {
            paymentId = first.Id,
            paymentIds = payments.Select(p => p.Id).ToList(),
            customer = Party(customerId, customerName),
            occurredAt = CloudJson.Iso(first.Date),
            businessDay = CloudJson.Day(first.Date),
            mode = first.Mode,
            amount = payments.Sum(p => p.Montant),
            reference = first.Reference,
            treasury = await TreasuryFromEntryAsync(db,
                nameof(Payment), first.Id),
            cashSessionId = first.CashSessionId,
            user = await UserRefAsync(db, first.UserId),
            allocations,
        };
    }

    /// <summary>
    /// Loads a supplier payment with its supplier, its treasury account and its allocations.
    /// FirstAsync throws for an unknown id.
    /// </summary>
    public static async Task<object> SupplierPaymentAsync(AppDbContext db, int paymentId)
    {
        // Including TreasuryAccount lets the payment's own account be used before any
        // journal-entry search.
        var p = await db.SupplierPayments.AsNoTracking()
            .Include(x => x.Supplier).Include(x => x.TreasuryAccount)
            .Include(x => x.Allocations).FirstAsync(x => x.Id == paymentId);
        // treasury prefers the account stored on the payment and queries the journal entry only
        // when that account is null. Allocations are emitted in id order, and sourceUid is always
        // null.
        return new
        {
            paymentId = p.Id,
            number = p.Numero,
            supplier = Party(p.SupplierId, p.Supplier?.Name),
            occurredAt = CloudJson.Iso(p.Date),
            businessDay = CloudJson.Day(p.Date),
            mode = p.Mode,
            amount = p.Montant,
            reference = p.Reference,
            treasury = AccountRef(p.TreasuryAccount) ?? await TreasuryFromEntryAsync(
                db, nameof(SupplierPayment), p.Id),
            cashSessionId = p.CashSessionId,
            user = await UserRefAsync(db, p.UserId),
            allocations = p.Allocations.OrderBy(a => a.Id).Select(a => new
            {
                sourceType = a.SourceType, sourceId = a.SourceId,
                sourceUid = (string?)null, amount = a.Montant
            }).ToList(),
        };
    }

    // ── Achats / stock / inventaire ───────────────────────────────────

    public static async Task<object> PurchaseReceivedAsync(AppDbContext db, int receptionId)
    {
        // Loads the reception with its lines, their purchase lines, and the purchase order with
        // its supplier, using split queries.
        var reception = await db.PurchaseReceptions.AsNoTracking().AsSplitQuery()
            .Include(r => r.Lines)!.ThenInclude(l => l.PurchaseLine)
            .Include(r => r.PurchaseOrder)!.ThenInclude(o => o.Supplier)
            .FirstAsync(r => r.Id == receptionId);
        // The null-forgiving operator only silences the compiler. A reception without a loaded
        // order would fail when order.Id is read below.
        var order = reception.PurchaseOrder!;

        // Serial numbers are loaded once for the whole reception and then shared out to lines in
        // memory, so there is no query per line.
        var serials = await db.SerialNumbers.AsNoTracking()
            .Where(s => s.ReceptionId == reception.Id)
            .Select(s => new { s.Id, s.Numero, s.ProductId, s.VariantId })
            .ToListAsync();

        // Lines without a purchase line are skipped, because product and cost come from it.
        var lines = new List<object>();
        // Filtering on PurchaseLine != null is what makes the later pl! access hold.
        foreach (var l in reception.Lines.Where(l => l.PurchaseLine != null).OrderBy(l => l.Id))
        {
            // Product, cost and tax rate are read from the ordered purchase line, while the
            // quantity comes from the reception line.
            var pl = l.PurchaseLine!;
            // Lots are found through movements with the source type "Reception" for this
            // reception, narrowed to the line's product and variant. Serials match by product, and
            // when the purchase line has no variant, every serial of that product in the reception
            // is listed.
            lines.Add(new
            {
                product = ProductRef(pl.ProductId, pl.Reference, pl.ProductName, pl.VariantId, null),
                quantity = l.Quantite,
                unitCostHT = pl.CoutUnitaireHT,
                taxRate = pl.TauxTVA,
                lots = await MovementLotsAsync(
                    db, "Reception", reception.Id,
                    pl.ProductId, pl.VariantId),
                serials = serials
                    .Where(s => s.ProductId == pl.ProductId
                             && (pl.VariantId == null || s.VariantId == pl.VariantId))
                    .Select(s => new { id = s.Id, number = s.Numero }).ToList(),
            });
        }

        // The supplier name prefers the loaded Supplier entity and falls back to the name stored
        // on the order. The totals are the reception's own figures, not a sum of the emitted
        // lines.
        return new
        {
            receptionId = reception.Id,
            purchaseOrder = new { id = order.Id, number = order.Numero },
            supplier = Party(order.SupplierId, order.Supplier?.Name ?? order.SupplierName),
            receivedAt = CloudJson.Iso(reception.DateReception),
            businessDay = CloudJson.Day(reception.DateReception),
            supplierInvoiceNumber = reception.NumeroFactureFournisseur,
            supplierInvoiceDueDate = CloudJson.Day(reception.DateEcheance),
            user = await UserRefAsync(db, reception.UserId),
            lines,
            totals = new { ht = reception.TotalHT, tax = reception.TotalTVA, ttc = reception.TotalTTC },
        };
    }

    /// <summary>
    /// Builds the payload for a stored stock adjustment. FirstAsync throws for an unknown id.
    /// </summary>
    public static async Task<object> StockAdjustedAsync(AppDbContext db, int adjustmentId)
    {
        // SerialNumber is included so Serials can build the one-element array without another
        // query.
        var a = await db.StockAdjustments.AsNoTracking()
            .Include(x => x.SerialNumber).FirstAsync(x => x.Id == adjustmentId);
        // Lots are taken from every movement of this adjustment, with no product filter.
        // authorizedBy is null when AutorisePar is null, through UserRefAsync.
        return new
        {
            adjustmentId = a.Id,
            number = a.Numero,
            occurredAt = CloudJson.Iso(a.Date),
            businessDay = CloudJson.Day(a.Date),
            product = await ProductRefAsync(db, a.ProductId, a.VariantId),
            quantityDelta = a.QuantiteDelta,
            motif = a.Motif,
            comment = a.Commentaire,
            unitCost = a.CoutUnitaire,
            valueDelta = a.ValeurDelta,
            lots = await MovementLotsAsync(
                db, nameof(StockAdjustment), a.Id),
            serials = Serials(a.SerialNumber),
            user = await UserRefAsync(db, a.UserId),
            authorizedBy = await UserRefAsync(db, a.AutorisePar),
        };
    }

    /// <summary>
    /// Mouvement de stock (ajustement). Charge utile pure : aucun accès SQL.
    /// </summary>
    public static object StockMovementAdjusted(
        string numero, DateTime occurredAt, Product product, ProductVariant? variant,
        decimal quantiteDelta, string motif, string commentaire, decimal coutUnitaire,
        int? userId = null, string? userName = null)
    {
        // The variant id is sent only for products that use variants; otherwise it is null even if
        // a variant object was passed.
        var vid = product.HasVariants ? variant?.Id : null;
        // The default variant gets no label, so ProductRef emits variant = null for it.
        var vlib = product.HasVariants && variant is { IsDefault: false } ? variant.Libelle : null;
        // For products with variants, the variant's reference replaces the product's reference.
        var refer = product.HasVariants && variant != null ? variant.Reference : product.Reference;
        // Has the same shape as StockAdjustedAsync but adjustmentId is null, lots and serials are
        // empty arrays and authorizedBy is null. valueDelta is rounded to two decimals: 3 × 0.333
        // = 0.999 becomes 1.00.
        return new
        {
            adjustmentId = (int?)null,
            number = numero,
            occurredAt = CloudJson.Iso(occurredAt),
            businessDay = CloudJson.Day(occurredAt),
            product = ProductRef(product.Id, refer, product.Name, vid, vlib),
            quantityDelta = quantiteDelta,
            motif,
            comment = commentaire,
            unitCost = coutUnitaire,
            valueDelta = Math.Round(quantiteDelta * coutUnitaire, 2),
            lots = Array.Empty<object>(),
            serials = Array.Empty<object>(),
            user = userId != null ? new { id = userId.Value, name = userName ?? "" } : null,
            authorizedBy = (object?)null,
        };
    }

    /// <summary>
    /// Builds the payload for a validated inventory count. FirstAsync throws for an unknown id.
    /// </summary>
    public static async Task<object> InventoryValidatedAsync(
        AppDbContext db, int countId)
    {
        // Lines are included so their ids can filter the lot query below.
        var count = await db.InventoryCounts.AsNoTracking().Include(c => c.Lines)
            .FirstAsync(c => c.Id == countId);
        // The list of line ids is used in the lot query so that only this count's lots are
        // fetched.
        var lineIds = count.Lines.Select(l => l.Id).ToList();
        // All lot rows for the count are loaded at once and matched to lines in memory.
        var lots = await db.InventoryCountLots.AsNoTracking()
            .Where(l => lineIds.Contains(l.CountLineId)).ToListAsync();
        // Only serials marked as not found (Trouve false) are kept; they are the serials the count
        // reports as missing.
        var missingSerials = await db.InventoryCountSerials.AsNoTracking()
            .Include(s => s.SerialNumber)
            .Where(s => s.CountId == countId && !s.Trouve).ToListAsync();

        // Holds only the lines with a difference; lineCount below still counts every line of the
        // count.
        var lines = new List<object>();
        // Running value of all differences at unit cost.
        decimal ecartValeur = 0;
        // Lines with Ecart 0 are skipped, since they would add nothing to the value and carry no
        // change.
        foreach (var line in count.Lines.Where(l => l.Ecart != 0).OrderBy(l => l.Id))
        {
            // Signed value: a difference of -2 at a unit cost of 1500 adds -3000.
            ecartValeur += line.Ecart * line.CoutUnitaire;
            // A counted quantity that was never entered is sent as 0. Lots are listed only where
            // counted and expected differ, with a signed quantity, unlike the absolute values in
            // MovementLotsAsync: counted null against expected 4 gives -4. Missing serials are
            // matched by product and, when the line has one, by variant.
            lines.Add(new
            {
                product = await ProductRefAsync(db, line.ProductId, line.VariantId),
                expectedQuantity = line.StockTheoriqueInstantane,
                countedQuantity = line.QuantiteComptee ?? 0,
                deltaQuantity = line.Ecart,
                unitCost = line.CoutUnitaire,
                lots = lots.Where(l => l.CountLineId == line.Id
                        && l.QuantiteComptee.GetValueOrDefault() != l.StockTheorique)
                    .Select(l => new
                    {
                        id = l.LotId,
                        number = l.Numero,
                        quantity = l.QuantiteComptee.GetValueOrDefault()
                            - l.StockTheorique,
                        expiryDate = CloudJson.Day(l.DateExpiration),
                    }).ToList(),
                serials = missingSerials
                    .Where(s => s.ProductId == line.ProductId
                        && (line.VariantId == null || s.VariantId == line.VariantId))
                    .Select(s => new { id = s.SerialNumberId,
                        number = s.SerialNumber?.Numero }).ToList(),
            });
        }

        // validatedAt and businessDay fall back to the current time when the count has no
        // validation date.
        return new
        {
            countId = count.Id,
            number = count.Numero,
            type = count.Type,
            scope = count.Perimetre,
            validatedAt = CloudJson.Iso(count.DateValidation ?? DateTime.Now),
            businessDay = CloudJson.Day(count.DateValidation ?? DateTime.Now),
            lineCount = count.Lines.Count,
            valueDelta = ecartValeur,
            validatedBy = await UserRefAsync(db, count.ValidePar),
            lines,
        };
    }

    // ── Caisse ────────────────────────────────────────────────────────

    public static async Task<object> CashSessionOpenedAsync(AppDbContext db, int sessionId)
    {
        // Loads the session; FirstAsync throws for an unknown id.
        var s = await db.CashSessions.AsNoTracking().FirstAsync(x => x.Id == sessionId);
        // Reports the opening float and the user who opened the session.
        return new
        {
            sessionId = s.Id,
            number = s.Numero,
            openedAt = CloudJson.Iso(s.DateOuverture),
            businessDay = CloudJson.Day(s.DateOuverture),
            openingFloat = s.FondCaisse,
            user = await UserRefAsync(db, s.OuverteParUserId),
        };
    }

    /// <summary>
    /// Builds the payload for one cash movement. FirstAsync throws for an unknown id.
    /// </summary>
    public static async Task<object> CashMovementAsync(AppDbContext db, int movementId)
    {
        // Only the movement row is loaded; user names and treasury come from separate lookups.
        var mvt = await db.CashMovements.AsNoTracking().FirstAsync(x => x.Id == movementId);
        // treasury is looked up through the journal entry with the source type "CashMovement".
        // authorizedBy is null when AutoriseParUserId is null.
        return new
        {
            movementId = mvt.Id,
            sessionId = mvt.SessionId,
            occurredAt = CloudJson.Iso(mvt.Date),
            businessDay = CloudJson.Day(mvt.Date),
            type = mvt.Type,
            motif = mvt.Motif,
            description = mvt.Libelle,
            expenseCategory = mvt.CategorieDepense,
            customerId = mvt.CustomerId,
            amount = mvt.Montant,
            taxAmount = mvt.MontantTVA,
            treasury = await TreasuryFromEntryAsync(db,
                nameof(CashMovement), mvt.Id),
            user = await UserRefAsync(db, mvt.UserId),
            authorizedBy = await UserRefAsync(db, mvt.AutoriseParUserId),
        };
    }

    /// <summary>
    /// Builds the payload for a closed cash session. FirstAsync throws for an unknown id.
    /// </summary>
    public static async Task<object> CashSessionClosedAsync(AppDbContext db, int sessionId)
    {
        // The session row gives the expected cash, counted cash and difference figures.
        var s = await db.CashSessions.AsNoTracking().FirstAsync(x => x.Id == sessionId);
        // Amounts are summed per payment mode as double in the query and turned back into decimal
        // later.
        var methods = await db.Payments.AsNoTracking()
            .Where(p => p.CashSessionId == sessionId)
            .GroupBy(p => p.Mode)
            .Select(g => new { mode = g.Key, montant = g.Sum(p => (double)p.Montant) })
            .ToListAsync();
        // Counts the session's sales whose status is neither "Annulée" nor "Brouillon"; this
        // number is sent as methodsNonCash.
        var methodsNonCash = await db.Sales.AsNoTracking()
            .Where(s => s.CashSessionId == sessionId
                && s.Statut != "Annulée" && s.Statut != "Brouillon")
            .CountAsync();
        // Payment modes are sorted by name, and each sum is rounded to two decimals after the
        // conversion back from double. closedAt falls back to the current time when no closing
        // date is set.
        return new
        {
            sessionId = s.Id,
            number = s.Numero,
            closedAt = CloudJson.Iso(s.DateCloture ?? DateTime.Now),
            businessDay = CloudJson.Day(s.DateCloture ?? DateTime.Now),
            openingFloat = s.FondCaisse,
            expectedCash = s.EspecesAttendues,
            countedCash = s.EspecesComptees,
            difference = s.Ecart,
            nonCashReconciliationDetails = s.DetailRapprochementNonEspeces,
            paymentMethods = methods.OrderBy(m => m.mode).Select(m => new
            {
                mode = m.mode,
                montant = Math.Round((decimal)m.montant, 2)
            }).ToList(),
            methodsNonCash,
            closedBy = await UserRefAsync(db, s.ClotureParUserId),
        };
    }

    /// <summary>
    /// Builds the payload for a validated miscellaneous operation, with its nature, account,
    /// treasury account and destination account. FirstAsync throws for an unknown id.
    /// </summary>
    public static async Task<object> MiscOperationValidatedAsync(
        AppDbContext db, int operationId)
    {
        // All four navigations are included so the payload needs no further queries except the
        // user name.
        var o = await db.MiscOperations.AsNoTracking()
            .Include(o => o.Nature)
            .Include(o => o.Account)
            .Include(o => o.TreasuryAccount)
            .Include(o => o.DestinationAccount)
            .FirstAsync(o => o.Id == operationId);

        // account carries number and label but no id, unlike AccountRef. echeance is null when no
        // due date is set. beneficiary is null only when both party type and name are blank; a set
        // id alone is not enough. validatedAt falls back to now, while businessDay uses the
        // operation date.
        return new
        {
            domain = (string?)"MiscOperations",
            entityId = o.Id,
            number = o.Numero,
            type = o.Type,
            validatedAt = CloudJson.Iso(o.DateValidation ?? DateTime.Now),
            businessDay = CloudJson.Day(o.Date),
            title = o.Libelle,
            nature = o.Nature == null ? null : new
            {
                id = o.Nature.Id,
                libelle = o.Nature.Libelle
            },
            account = o.Account == null ? null : new
            {
                numero = o.Account.Numero,
                libelle = o.Account.Libelle
            },
            montantHT = o.MontantHT,
            taux = o.TauxTVA,
            tva = o.MontantTVA,
            ttc = o.MontantTTC,
            modePaiement = o.ModePaiement,
            echeance = o.DateEcheance == null
                ? null : CloudJson.Day(o.DateEcheance.Value),
            treasury = AccountRef(o.TreasuryAccount),
            destination = AccountRef(o.DestinationAccount),
            beneficiary = string.IsNullOrWhiteSpace(o.TiersType)
                && string.IsNullOrWhiteSpace(o.TiersNom) ? null : new
                {
                    type = o.TiersType,
                    id = o.TiersId,
                    name = o.TiersNom
                },
            referencePiece = o.ReferencePiece,
            cashSessionId = o.CashSessionId,
            user = await UserRefAsync(db, o.ValideParUserId)
        };
    }

    /// <summary>
    /// Builds the payload for a cancelled miscellaneous operation.
    /// </summary>
    public static async Task<object> MiscOperationCancelledAsync(
        AppDbContext db, int operationId)
    {
        // FirstAsync throws for an unknown id.
        var o = await db.MiscOperations.AsNoTracking()
            .FirstAsync(o => o.Id == operationId);
        // cancelledAt and businessDay both fall back to the current time when no cancellation date
        // is stored.
        return new
        {
            domain = (string?)"MiscOperations",
            entityId = o.Id,
            number = o.Numero,
            cancelledAt = CloudJson.Iso(o.DateAnnulation ?? DateTime.Now),
            businessDay = CloudJson.Day(o.DateAnnulation ?? DateTime.Now),
            reason = o.MotifAnnulation,
            montantTTC = o.MontantTTC,
            user = await UserRefAsync(db, o.AnnuleParUserId)
        };
    }

    /// <summary>
    /// Builds an expense payload using the same field names as MiscOperationValidatedAsync, with
    /// domain "Expenses" and type "Depense".
    /// </summary>
    public static async Task<object> ExpenseValidatedAsync(AppDbContext db, int expenseId)
    {
        // The category's account is loaded through ThenInclude so the account field can be filled
        // without another query.
        var e = await db.Expenses.AsNoTracking()
            .Include(x => x.Category)!.ThenInclude(c => c!.Account)
            .Include(x => x.TreasuryAccount)
            .Include(x => x.Supplier)
            .FirstAsync(x => x.Id == expenseId);

        // validatedAt is always the build time. treasury prefers the expense's own account and
        // falls back to the journal entry with the source type "Expense". beneficiary prefers the
        // supplier, then a named beneficiary, and is otherwise null. destination is always null.
        return new
        {
            domain = (string?)"Expenses",
            entityId = e.Id,
            number = e.Numero,
            type = "Depense",
            validatedAt = CloudJson.Iso(DateTime.Now),
            businessDay = CloudJson.Day(e.Date),
            title = e.Libelle,
            nature = e.Category == null ? null : new
            {
                id = e.Category.Id,
                libelle = e.Category.Libelle
            },
            account = e.Category?.Account == null ? null : new
            {
                numero = e.Category.Account.Numero,
                libelle = e.Category.Account.Libelle
            },
            montantHT = e.MontantHT,
            taux = e.TauxTVA,
            tva = e.MontantTVA,
            ttc = e.MontantTTC,
            modePaiement = e.ModeReglement,
            treasury = AccountRef(e.TreasuryAccount) ?? await TreasuryFromEntryAsync(
                db, "Expense", e.Id),
            destination = (object?)null,
            beneficiary = e.SupplierId != null
                ? new { type = "Fournisseur", id = e.SupplierId, name = e.Supplier?.Name }
                : !string.IsNullOrWhiteSpace(e.NomBeneficiaire)
                    ? new { type = "Beneficiaire", id = (int?)null, name = e.NomBeneficiaire }
                    : null,
            referencePiece = e.NumeroPiece,
            cashSessionId = e.CashSessionId,
            user = await UserRefAsync(db, e.UserId)
        };
    }

    /// <summary>
    /// The cancelling user is passed in by the caller instead of being read from the expense.
    /// </summary>
    public static async Task<object> ExpenseCancelledAsync(
        AppDbContext db, int expenseId, int userId)
    {
        // Only the expense row is loaded; FirstAsync throws for an unknown id.
        var e = await db.Expenses.AsNoTracking()
            .FirstAsync(x => x.Id == expenseId);
        // Both timestamps are the build time, and reason is always null.
        return new
        {
            domain = (string?)"Expenses",
            entityId = e.Id,
            number = e.Numero,
            cancelledAt = CloudJson.Iso(DateTime.Now),
            businessDay = CloudJson.Day(DateTime.Now),
            reason = (string?)null,
            montantTTC = e.MontantTTC,
            user = await UserRefAsync(db, userId)
        };
    }

    // ── Entreprise / restauration ─────────────────────────────────────

    public static object Company() => new
    {
        name = AppConfig.CompanyName,
        legalForm = AppConfig.FormeJuridique,
        register = AppConfig.Rccm,
        taxId = AppConfig.Ncc,
        address = AppConfig.Adresse,
        phone = AppConfig.Telephone,
        email = AppConfig.Email,
        currency = AppConfig.Currency,
    };

    /// <summary>
    /// Hashes the serialized company object, so a change to any field that alters the serialized
    /// text gives a different fingerprint.
    /// </summary>
    public static string CompanyFingerprint() => CloudJson.Sha256Hex(CloudJson.Serialize(Company()));

    /// <summary>
    /// Builds a snapshot that records the reason, the app version, a fixed baseline schema version
    /// of 50 and the last device sequence passed in. The counts leave out archived products, draft
    /// sales and draft miscellaneous operations, and each count runs as its own query, one after
    /// another.
    /// </summary>
    public static async Task<object> BaselineAsync(AppDbContext db, string reason, long seq) => new
    {
        reason,
        appVersion = AppConfig.AppVersion,
        baselineSchemaVersion = 50,
        lastDeviceSeq = seq,
        counts = new
        {
            products = await db.Products.AsNoTracking().CountAsync(p => !p.IsArchived),
            customers = await db.Customers.AsNoTracking().CountAsync(),
            suppliers = await db.Suppliers.AsNoTracking().CountAsync(),
            sales = await db.Sales.AsNoTracking().CountAsync(s => s.Statut != "Brouillon"),
            creditNotes = await db.CreditNotes.AsNoTracking().CountAsync(),
            purchaseReceptions = await db.PurchaseReceptions.AsNoTracking().CountAsync(),
            cashSessions = await db.CashSessions.AsNoTracking().CountAsync(),
            miscOperations = await db.MiscOperations.AsNoTracking().CountAsync(
                o => o.Statut != "Brouillon"),
        },
        company = Company(),
    };

    /// <summary>
    /// Makes no database access. user is null when no user id is given, and a null name becomes "".
    /// </summary>
    public static object RestorePerformed(
        string source, DateTime backupCreatedAt, string? cloudBackupId,
        long? lastDeviceSeqInBackup, int? userId, string userName)
        => new
        {
            source,
            backupCreatedAt = CloudJson.Iso(backupCreatedAt),
            cloudBackupId,
            lastDeviceSeqInBackup,
            user = userId != null ? new { id = userId.Value, name = userName ?? "" } : null,
        };
}
