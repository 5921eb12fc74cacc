/*
 * Applies a manual stock adjustment to one product and variant, either adding or removing stock.
 * Before writing, it checks the user's right, the reason code, the serial numbers, the quantity
 * precision and the available stock, and asks for an administrator's approval when needed.
 * AdjustAsync does all its work inside a transaction, on a context the caller supplies or one it
 * creates and disposes itself. It saves the adjustment rows first so they get ids, then updates
 * quantities and records stock movements that point to those ids. It then saves again, queues one
 * cloud outbox event per adjustment and commits.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services;

public static class StockAdjustmentService
{
    /// <summary>Hors administrateur, un ajout demande toujours une autorisation, un retrait dès que sa valeur dépasse le plafond.</summary>
    public static bool RequiresAuthorization(User user, bool ajouter, decimal valeur)
        => !user.IsAdmin && (ajouter || valeur > AppConfig.MaxAdjustmentWithoutAuth);

    /// <summary>
    /// Only a removal message shows amounts: an addition needs approval whatever its value, so its
    /// message mentions no figure.
    /// </summary>
    public static string AuthorizationReason(bool ajouter, decimal valeur)
        => ajouter
            ? "Un ajustement en augmentation du stock demande l'autorisation d'un administrateur."
            : $"La valeur de l'ajustement ({AppConfig.FormatAmount(valeur)}) dépasse le plafond sans autorisation ({AppConfig.FormatAmount(AppConfig.MaxAdjustmentWithoutAuth)}).";

    /// <summary>Trace une autorisation refusée pour l'audit.</summary>
    public static void LogAuthorizationRefused(User user, string productName, string reason)
        => LoggerService.Log("STOCK", $"Autorisation non accordée pour un ajustement de « {productName} » demandé par {user.Nom} (#{user.Id}). {reason}");

    /// <summary>
    /// Applique un ajustement manuel : contrôles, autorisation éventuelle, mise à jour du
    /// stock, des n° de série et des mouvements — le tout dans une transaction.
    /// Chaque unité d'un produit stocké par série est un ajustement distinct, tous partageant
    /// le même motif et la même autorisation.
    /// </summary>
    public static async Task<List<StockAdjustment>> AdjustAsync(StockAdjustmentRequest request, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);

        // The profile check comes before any database work, so a refused user never opens a
        // context or transaction.
        if (!currentUser.CanAdjustStock)
            throw new UnauthorizedAccessException("Votre profil ne vous autorise pas à ajuster le stock.");

        // The accepted reasons depend on direction, so a reason valid for a removal is rejected on
        // an addition and vice versa.
        var motifsValides = request.Ajouter ? StockAdjustmentMotif.Ajout : StockAdjustmentMotif.Retrait;
        if (!motifsValides.Contains(request.Motif))
            throw new InvalidOperationException(request.Ajouter
                ? "Choisissez un motif d'ajout : « Retrouvé » ou « Autre »."
                : "Choisissez un motif de retrait : Perte, Casse, Vol, Don ou échantillon, ou Autre.");

        // A comment made only of spaces becomes null, so "Autre" with a blank comment fails the
        // next check. Null is also what gets stored and tested when building movement
        // descriptions.
        var comment = string.IsNullOrWhiteSpace(request.Commentaire) ? null : request.Commentaire.Trim();
        if (request.Motif == "Autre" && comment is null)
            throw new InvalidOperationException("Un commentaire est obligatoire pour le motif « Autre ».");

        // When existingDb is supplied, ownedDb is null and nothing is disposed here, so the caller
        // keeps its context; a context created here is disposed on exit.
        await using var ownedDb = existingDb is null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;

        // Every write below happens before CommitAsync, and any exception thrown along the way
        // skips that commit.
        await using var transaction = await db.Database.BeginNestableTransactionAsync();

        var product = await db.Products.FirstOrDefaultAsync(p => p.Id == request.ProductId)
            ?? throw new InvalidOperationException("Produit introuvable.");
        if (!product.IsStocked)
            throw new InvalidOperationException($"« {product.Name} » n'est pas un article stocké : il n'a ni stock ni mouvement.");

        // Numéros de série concernés (obligatoires pour un produit qui en est suivi).
        var serialEntries = new List<SerialNumber>();
        if (product.TracksSerialNumbers)
        {
            // Duplicates are removed first so the count comparison only catches ids that are
            // unknown or belong to another product. For example, [5,5,7] becomes [5,7]; if only 5
            // matches, one row comes back and the call fails.
            var ids = request.SerialNumberIds.Distinct().ToList();
            if (ids.Count == 0)
                throw new InvalidOperationException($"« {product.Name} » est suivi par numéro de série : choisissez les numéros concernés.");
            serialEntries = await db.SerialNumbers.Where(s => ids.Contains(s.Id) && s.ProductId == product.Id).ToListAsync();
            if (serialEntries.Count != ids.Count)
                throw new InvalidOperationException($"Un numéro de série choisi n'appartient pas à « {product.Name} ».");

            if (request.Ajouter)
            {
                // An addition of serials can only restore numbers marked "Manquant"; it never
                // creates new ones.
                if (request.Motif != "Retrouvé")
                    throw new InvalidOperationException("Pour un produit suivi par numéro de série, seul un numéro « Manquant » peut être ajouté, avec le motif « Retrouvé ». Les nouveaux numéros entrent par une réception.");
                var alreadyPresent = serialEntries.FirstOrDefault(s => s.Statut != "Manquant");
                if (alreadyPresent is not null)
                    throw new InvalidOperationException($"Le numéro « {alreadyPresent.Numero} » est « {alreadyPresent.Statut} » : seul un numéro « Manquant » peut être retrouvé.");
            }
            else if (request.Motif is not ("Casse" or "Perte" or "Vol"))
                throw new InvalidOperationException("Pour un produit suivi par numéro de série, le retrait se fait avec le motif Casse (numéro mis au rebut), Perte ou Vol (numéro manquant).");
            else
            {
                // A removal needs every chosen serial to be "En stock", so a number already
                // scrapped or missing cannot be removed twice.
                var notAvailable = serialEntries.FirstOrDefault(s => s.Statut != "En stock");
                if (notAvailable is not null)
                    throw new InvalidOperationException($"Le numéro « {notAvailable.Numero} » est « {notAvailable.Statut} » : seul un numéro « En stock » peut être retiré.");
            }
        }

        // With no requested variant on a variant product, the first serial's variant is used. The
        // check below then rejects a selection spread over several variants.
        var variant = await VariantService.ResolveAsync(db, product, request.VariantId
            ?? (product.HasVariants ? serialEntries.FirstOrDefault()?.VariantId : null));
        if (product.HasVariants && serialEntries.Any(s => s.VariantId != variant.Id))
            throw new InvalidOperationException($"Les numéros de série choisis doivent tous appartenir à la variante « {variant.FullName(product)} ».");

        var itemName = VariantService.LineName(product, variant);
        // Les n° de série ne sont pas de la matière : chacun est une unité entière.
        decimal quantity = product.TracksSerialNumbers ? serialEntries.Count : request.Quantite;
        // For serial products, request.Quantite is ignored and the serial count is used instead,
        // which is never zero here. Zero or a negative value can therefore only come from a
        // non-serial request.
        if (quantity <= 0)
            throw new InvalidOperationException("La quantité doit être supérieure à 0.");
        // A serial count is checked against zero decimals; other products are checked against
        // their own configured decimals.
        if (Qty.ExceedsDecimals(quantity, product.TracksSerialNumbers ? 0 : product.DecimalesQuantite))
            throw new InvalidOperationException(Qty.DecimalsError(itemName, product.UniteMesure, product.DecimalesQuantite));

        var available = VariantService.Available(product, variant);
        // Only removals are bounded by the available stock; additions have no upper limit here.
        if (!request.Ajouter && quantity > available)
            throw new InvalidOperationException(
                $"Le stock ne peut pas devenir négatif : « {itemName} » n'a que {Qty.Format(available, product.UniteMesure)} en stock.");

        var unitCost = VariantService.Cost(product, variant);
        // Math.Round defaults to rounding half to even, so 1.5 × 25 = 37.5 gives 38 while 0.5 × 5
        // = 2.5 gives 2. This rounded value is what is compared with the ceiling.
        var value = Math.Round(quantity * unitCost, 0);

        // Autorisation d'un administrateur actif.
        User? authorizer = null;
        if (RequiresAuthorization(currentUser, request.Ajouter, value))
        {
            var reason = AuthorizationReason(request.Ajouter, value);
            // A missing authorizer id and an unknown id throw the same exception with the reason,
            // so the caller can ask for an authorizer and retry.
            authorizer = request.AutoriseParUserId is int authorizerId
                ? await db.Users.FindAsync(authorizerId)
                : null;
            if (authorizer is null)
                throw new StockAdjustmentAuthorizationRequiredException(reason);
            // A user who is found but is not an active administrator is logged before being
            // rejected, with the same exception as a missing authorizer.
            if (!authorizer.IsAdmin || !authorizer.Actif)
            {
                LoggerService.Log("STOCK", $"Autorisation refusée pour un ajustement de « {product.Name} » demandé par {currentUser.Nom} (#{currentUser.Id}) : {authorizer.Nom} n'est pas un administrateur actif.");
                throw new StockAdjustmentAuthorizationRequiredException(reason);
            }
            LoggerService.Log("STOCK", $"Autorisation accordée par {authorizer.Nom} (#{authorizer.Id}) pour un ajustement de « {product.Name} » demandé par {currentUser.Nom} (#{currentUser.Id}). {reason}");
        }

        // One timestamp is shared by every adjustment, movement and outbox entry of this call, and
        // its year selects the numbering sequence.
        var now = DateTime.Now;
        var sign = request.Ajouter ? 1 : -1;
        var adjustments = new List<StockAdjustment>();

        // Builds one adjustment, queues it for insert and appends it to the returned list.
        // ValeurDelta is signed and rounded per record: removing one unit at 12.4 gives -12.
        StockAdjustment NewAdjustment(decimal delta, int? serialId)
        {
            var adjustment = new StockAdjustment
            {
                Numero = AppDbContext.GetNextStockAdjustmentNumber(db, now.Year),
                Date = now,
                ProductId = product.Id,
                VariantId = variant.Id,
                SerialNumberId = serialId,
                QuantiteDelta = delta,
                Motif = request.Motif,
                Commentaire = comment,
                CoutUnitaire = unitCost,
                ValeurDelta = Math.Round(delta * unitCost, 0),
                UserId = currentUser.Id,
                AutorisePar = authorizer?.Id,
            };
            db.StockAdjustments.Add(adjustment);
            adjustments.Add(adjustment);
            return adjustment;
        }

        if (product.TracksSerialNumbers)
        {
            // Serials are handled in order of their number, so adjustment numbers follow that
            // order.
            foreach (var serial in serialEntries.OrderBy(s => s.Numero))
            {
                // Casse sends the serial to "Rebut", while Perte and Vol mark it "Manquant". Each
                // serial gets its own adjustment of +1 or -1.
                serial.Statut = request.Ajouter ? "En stock" : (request.Motif == "Casse" ? "Rebut" : "Manquant");
                NewAdjustment(sign, serial.Id);
            }
        }
        else
            NewAdjustment(sign * quantity, null);

        // This first save gives the adjustments their ids, which the stock movements below
        // reference.
        await db.SaveChangesAsync();

        foreach (var adjustment in adjustments)
        {
            // Stock changes by each adjustment's delta in turn, so removing three serials gives
            // three steps of -1, each with its own movement.
            VariantService.AddQuantity(product, variant, adjustment.QuantiteDelta);
            // First cannot fail, since every serial id on an adjustment came from serialEntries.
            var serial = adjustment.SerialNumberId.HasValue ? serialEntries.First(s => s.Id == adjustment.SerialNumberId.Value) : null;
            var description = $"Ajustement {adjustment.Numero} — {adjustment.Motif}"
                              + (serial is not null ? $" (n° {serial.Numero})" : string.Empty)
                              + (comment is not null ? $" : {comment}" : string.Empty);
            // Lots are passed only for lot-tracked products; otherwise null is sent.
            StockMovementService.Record(db, product, adjustment.QuantiteDelta, "Ajustement", description,
                "StockAdjustment", adjustment.Id, adjustment.Numero, currentUser.Id, unitCost, now, variant,
                lots: product.TracksLots ? request.Lots : null);
        }
        // This second save stores the quantity changes and movements; the outbox entries follow.
        await db.SaveChangesAsync();

        // The payload is built through a delegate from the adjustment's id, which exists only
        // after the first save.
        foreach (var adjustment in adjustments)
            await CloudOutbox.RecordAsync(db, "stock.adjusted",
                () => CloudPayloads.StockAdjustedAsync(db, adjustment.Id), adjustment.Date);

        // The commit comes before the summary log, so a failed commit logs nothing.
        await transaction.CommitAsync();

        // Numéro de l'ajustement : une plage « première à dernière » s'il y en a plusieurs.
        var numeroLot = adjustments.Count == 1
            ? adjustments[0].Numero
            : $"{adjustments[0].Numero} à {adjustments[^1].Numero}";
        // The quantity shown is the total for the call, and product.Quantity is the stock after
        // all deltas were applied.
        LoggerService.Log("STOCK",
            $"Ajustement {numeroLot} : {(request.Ajouter ? "+" : "−")}{Qty.Format(quantity)} × « {product.Name} » ({request.Motif}), valeur {AppConfig.FormatAmount(value)}, stock {Qty.Format(product.Quantity)}, par {currentUser.Nom} (#{currentUser.Id})"
            + (authorizer is null ? "." : $", autorisé par {authorizer.Nom} (#{authorizer.Id})."));
        return adjustments;
    }
}
