/*
 * Applies records pulled from the cloud to the local database for four modules: inventory counts,
 * stock movements, period closures and document settings. Each async applier loads the local rows
 * it needs once and builds an in-memory lookup on a natural key. It then deserializes each
 * record's PayloadJson and skips records that already exist or lose the conflict rule, and adds or
 * updates the rest. It saves once, only when something was applied, and returns the number
 * applied. Document settings differ: only the last pulled record is used, merged by last-modified
 * time and saved through DocumentSettingsManager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Matches inventory counts by trimmed Numero, ignoring case. An existing count only has its
    /// header updated (status, validation date, validator, notes); its lines are never touched. An
    /// unknown number creates a new count with all its lines. Returns how many counts were inserted
    /// or updated.
    /// </summary>
    private static async Task<int> ApplyInventoryCountsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        // Loaded with tracking and shared across every line of every record, so each product
        // lookup runs against this one list instead of querying per line.
        var products = await db.Products.ToListAsync(ct);
        // Read-only and used only to turn user names from the payload into local ids.
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var defaultCategory = await CatalogService.EnsureDefaultCategoryAsync(db);
        var existing = await db.InventoryCounts
            .Include(i => i.Lines)
            .ToListAsync(ct);
        // Local counts whose numbers differ only by case or surrounding spaces collapse to one
        // entry holding the first one loaded. For example, "INV-1" and " inv-1" map to the same
        // key.
        var byNum = existing
            .Where(i => !string.IsNullOrWhiteSpace(i.Numero))
            .GroupBy(i => i.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var applied = 0;
        foreach (var row in records)
        {
            var p = Deserialize<InventoryCountPayload>(row.PayloadJson);
            // Records that fail to deserialize or have a blank number are skipped silently and are
            // not counted.
            if (p == null || string.IsNullOrWhiteSpace(p.Numero))
                continue;

            var num = p.Numero.Trim();
            if (byNum.TryGetValue(num, out var entity))
            {
                // A locally validated count is only overwritten by a remote count that is also
                // "Valide". A local count in any other status always takes the remote state. For
                // example, local "Valide" with remote non-valid is skipped, while local non-valid
                // with remote "Valide" is applied.
                var remoteWins = !string.Equals(entity.Statut, "Valide", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Statut, "Valide", StringComparison.OrdinalIgnoreCase);
                if (!remoteWins)
                    continue;

                // The validator is not part of this check. A record whose only difference is
                // ValidePar is treated as unchanged and not counted.
                var changed = entity.Statut != p.Statut
                    || entity.DateValidation != p.DateValidationUtc?.ToLocalTime()
                    || entity.Notes != p.Notes;
                if (!changed)
                    continue;

                entity.Statut = p.Statut;
                entity.DateValidation = p.DateValidationUtc?.ToLocalTime();
                // If the remote validator name resolves to no local user, the current validator is
                // kept rather than cleared.
                entity.ValidePar = ResolveUserId(users, null, p.ValideParName) ?? entity.ValidePar;
                entity.Notes = p.Notes;
                applied++;
                continue;
            }

            // Payload timestamps are UTC and are converted with ToLocalTime before being stored on
            // the entity.
            entity = new InventoryCount
            {
                Numero = num,
                DateOuverture = p.DateOuvertureUtc.ToLocalTime(),
                Type = p.Type,
                Perimetre = p.Perimetre,
                ComptageAveugle = p.ComptageAveugle,
                Statut = p.Statut,
                UserId = ResolveUserId(users, null, p.UserName),
                DateValidation = p.DateValidationUtc?.ToLocalTime(),
                ValidePar = ResolveUserId(users, null, p.ValideParName),
                Notes = p.Notes,
            };

            foreach (var l in p.Lines)
            {
                // Each line's product is resolved from its reference, barcode and name, and the
                // line's unit cost is passed along, so lines point at a local product id.
                var product = await ResolveOrCreateProductAsync(db, products, defaultCategory,
                    l.ProductReference, l.ProductBarcode, l.ProductName, l.CoutUnitaire, 18m, ct);
                entity.Lines.Add(new InventoryCountLine
                {
                    ProductId = product.Id,
                    StockTheoriqueInstantane = l.StockTheoriqueInstantane,
                    QuantiteComptee = l.QuantiteComptee,
                    DateComptage = l.DateComptageUtc?.ToLocalTime(),
                    Ecart = l.Ecart,
                    CoutUnitaire = l.CoutUnitaire,
                    Commentaire = l.Commentaire,
                    ARecompter = l.ARecompter,
                });
            }

            db.InventoryCounts.Add(entity);
            // Registering the new count lets a later record with the same number in this batch
            // take the update path against this pending entity instead of inserting a duplicate.
            byNum[num] = entity;
            applied++;
        }

        // Nothing was added or modified when applied is zero, so the save round trip is skipped.
        if (applied > 0)
            await db.SaveChangesAsync(ct);
        return applied;
    }

    /// <summary>
    /// Stock movements are insert-only. A remote movement is skipped when its composite key (UTC
    /// date, product reference, type, variation, source number, resulting stock) matches an
    /// existing or already-inserted movement. Returns the number inserted.
    /// </summary>
    private static async Task<int> ApplyStockMovementsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        var products = await db.Products.ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var defaultCategory = await CatalogService.EnsureDefaultCategoryAsync(db);
        // Product is included because the key uses the product's reference or name rather than its
        // id.
        var existingMovements = await db.StockMovements
            .AsNoTracking()
            .Include(m => m.Product)
            .ToListAsync(ct);
        var existingKeys = existingMovements
            .Select(m =>
            {
                // Stored dates are converted back to UTC so they compare equal to the payload's
                // UTC date in the key.
                var date = ToUtc(m.DateMouvement);
                // The key uses Reference, then Name, then the numeric product id as text. The
                // remote side uses only Reference or Name, so a product with neither gives keys
                // that cannot match.
                var productRef = m.Product?.Reference ?? m.Product?.Name ?? m.ProductId.ToString(CultureInfo.InvariantCulture);
                return BuildStockMovementKey(date, productRef, m.TypeMouvement, m.Variation, m.SourceNumero, m.StockApres);
            })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only non-principal warehouses are mapped. A movement whose uid is unknown or belongs to
        // the principal warehouse is stored with a null WarehouseId.
        var warehouseIds = await db.Warehouses
            .AsNoTracking()
            .Where(w => !w.EstPrincipal)
            .ToDictionaryAsync(w => w.WarehouseUid, w => w.Id, StringComparer.OrdinalIgnoreCase, ct);

        var applied = 0;
        foreach (var row in records)
        {
            var dto = Deserialize<StockMovementPayload>(row.PayloadJson);
            if (dto == null)
                continue;

            // The product is resolved before the duplicate check, because the key needs the local
            // product's reference or name.
            var product = await ResolveOrCreateProductAsync(db, products, defaultCategory,
                dto.ProductReference, dto.ProductBarcode, dto.ProductName, dto.PrixAchatUnitaire, 18m, ct);
            var productRef = product.Reference ?? product.Name;
            // Built from the same fields, in the same order, as the keys of the existing rows. Any
            // change to one side of the key must be mirrored on the other.
            var key = BuildStockMovementKey(dto.DateMouvementUtc, productRef, dto.TypeMouvement, dto.Variation, dto.SourceNumero, dto.StockApres);
            if (existingKeys.Contains(key))
                continue;

            db.StockMovements.Add(new StockMovement
            {
                ProductId = product.Id,
                DateMouvement = dto.DateMouvementUtc.ToLocalTime(),
                TypeMouvement = dto.TypeMouvement,
                Quantite = dto.Quantite,
                PrixAchatUnitaire = dto.PrixAchatUnitaire,
                StockApres = dto.StockApres,
                PumpApres = dto.PumpApres,
                Motif = dto.Motif,
                MotifCode = dto.MotifCode,
                Variation = dto.Variation,
                SourceType = dto.SourceType,
                SourceNumero = dto.SourceNumero,
                UserId = ResolveUserId(users, null, dto.UserName),
                WarehouseId = dto.WarehouseUid != null && warehouseIds.TryGetValue(dto.WarehouseUid, out var whId)
                    ? whId
                    : null,
            });
            // Adding the key prevents the same remote movement, repeated within this batch, from
            // being inserted twice.
            existingKeys.Add(key);
            applied++;
        }

        if (applied > 0)
            await db.SaveChangesAsync(ct);
        return applied;
    }

    /// <summary>
    /// Period closures are insert-only and keyed by the closing day as yyyyMMdd plus "|" plus the
    /// trimmed integrity hash. Two closures on the same day with different hashes are both kept,
    /// and a null hash counts as empty. Returns the number inserted.
    /// </summary>
    private static async Task<int> ApplyPeriodClosuresAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        // Used when the remote closer's name matches no local user, so ClosedByUserId is still
        // filled.
        var fallbackUserId = ResolveFallbackUserId(users);
        var existing = await db.PeriodClosures.AsNoTracking().ToListAsync(ct);

        var existingKeys = existing
            .Select(c => $"{c.ClosedUntilDate:yyyyMMdd}|{(c.IntegrityHash ?? string.Empty).Trim()}")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var applied = 0;
        foreach (var row in records)
        {
            var dto = Deserialize<PeriodClosurePayload>(row.PayloadJson);
            if (dto == null)
                continue;

            // The UTC closing date is converted to local time and truncated to the day. It then
            // has the same form as the stored ClosedUntilDate, which the existing keys are built
            // from.
            var until = dto.ClosedUntilDateUtc.ToLocalTime().Date;
            var key = $"{until:yyyyMMdd}|{(dto.IntegrityHash ?? string.Empty).Trim()}";
            if (existingKeys.Contains(key))
                continue;

            var closure = new PeriodClosure
            {
                ClosedUntilDate = until,
                ClosedByUserId = ResolveUserId(users, null, dto.ClosedByUserName)
                    ?? fallbackUserId,
                ClosedByUserName = string.IsNullOrWhiteSpace(dto.ClosedByUserName) ? "Administrateur" : dto.ClosedByUserName,
                OriginDeviceCode = dto.OriginDeviceCode,
                OriginDeviceId = dto.OriginDeviceId,
                OriginDeviceName = dto.OriginDeviceName,
                ClosedAtUtc = dto.ClosedAtUtc,
                Motif = dto.Motif,
                SalesCount = dto.SalesCount,
                EntriesCount = dto.EntriesCount,
                IntegrityHash = dto.IntegrityHash ?? string.Empty,
            };
            db.PeriodClosures.Add(closure);
            // Prevents a duplicate closure within the same batch from being added twice before the
            // single save.
            existingKeys.Add(key);
            applied++;
        }

        if (applied > 0)
            await db.SaveChangesAsync(ct);
        return applied;
    }

    /// <summary>
    /// Uses only the last record in the list, so records must be non-empty, or Last throws
    /// InvalidOperationException. Returns false when the payload is unreadable, the local settings
    /// win, or nothing differs. Otherwise it returns the result of Save.
    /// </summary>
    private static bool ApplyDocumentSettings(AppDbContext db, List<CloudPulledModuleRecordDto> records)
    {
        var dto = Deserialize<DocumentSettingPayload>(records.Last().PayloadJson);
        if (dto == null)
            return false;

        var hasLocal = DocumentSettingsManager.HasStoredSettings(db);
        var current = DocumentSettingsManager.Load(db);
        // The timestamp rule applies only when settings are stored locally and carry a timestamp.
        // In that case a remote payload without a timestamp is ignored, and a strictly newer local
        // timestamp wins. Equal timestamps let the remote through to the field comparison below.
        if (hasLocal && current.LastModifiedUtc.HasValue)
        {
            var localLast = ToUtc(current.LastModifiedUtc.Value);
            if (!dto.LastModifiedUtc.HasValue)
                return false;
            var remoteLast = ToUtc(dto.LastModifiedUtc.Value);
            if (localLast > remoteLast)
                return false;
        }

        // Colors are normalized before both the comparison and the assignment, so a remote value
        // that normalizes to the stored one is not seen as a change.
        var primary = ColorContrastHelper.NormalizeHexOrDefault(dto.PrimaryColor, "#0066FF");
        var secondary = ColorContrastHelper.NormalizeHexOrDefault(dto.SecondaryColor, "#F1F5F9");
        // From how it is used, Item1 is the local image format and Item2 its base64 content. A
        // missing local file compares as null.
        var localSignature = CloudConfigurationService.ReadSignatureImageEncoded(current.SignatureImagePath);
        // Counts as changed when the base64 content differs, or when a non-empty remote image has
        // a different format, ignoring case. Format alone is not compared when the remote image is
        // empty.
        var signatureChanged = !string.Equals(localSignature?.Item2, dto.SignatureImageBase64, StringComparison.Ordinal)
            || (!string.IsNullOrWhiteSpace(dto.SignatureImageBase64)
                && !string.Equals(localSignature?.Item1, dto.SignatureImageFormat, StringComparison.OrdinalIgnoreCase));
        // Text fields are compared after applying the same null defaults used in the assignments
        // below, so a null remote text equals an empty local one. When hasLocal is false,
        // unchanged is false and the settings are always written.
        var unchanged = hasLocal
            && current.FactureTemplate == dto.FactureTemplate
            && current.AvoirTemplate == dto.AvoirTemplate
            && current.DevisTemplate == dto.DevisTemplate
            && current.BonLivraisonTemplate == dto.BonLivraisonTemplate
            && current.BonCommandeTemplate == dto.BonCommandeTemplate
            && current.RecuPaiementTemplate == dto.RecuPaiementTemplate
            && current.TicketCaisseTemplate == dto.TicketCaisseTemplate
            && current.BonPreparationTemplate == dto.BonPreparationTemplate
            && current.FactureFormat == dto.FactureFormat
            && current.AvoirFormat == dto.AvoirFormat
            && current.DevisFormat == dto.DevisFormat
            && current.BonLivraisonFormat == dto.BonLivraisonFormat
            && current.BonCommandeFormat == dto.BonCommandeFormat
            && current.RecuPaiementFormat == dto.RecuPaiementFormat
            && current.TicketCaisseFormat == dto.TicketCaisseFormat
            && current.BonPreparationFormat == dto.BonPreparationFormat
            && current.PrimaryColor == primary
            && current.SecondaryColor == secondary
            && current.FontFamilyName == dto.FontFamilyName
            && current.FontSizeOption == dto.FontSizeOption
            && current.LogoPosition == dto.LogoPosition
            && current.LogoSize == dto.LogoSize
            && current.Margins == dto.Margins
            && current.TableStyle == dto.TableStyle
            && current.EconomicPrinting == dto.EconomicPrinting
            && current.ApplyThemeToReports == dto.ApplyThemeToReports
            && current.ShowReference == dto.ShowReference
            && current.ShowUnit == dto.ShowUnit
            && current.ShowUnitPrice == dto.ShowUnitPrice
            && current.ShowDiscount == dto.ShowDiscount
            && current.ShowVatRate == dto.ShowVatRate
            && current.ShowSellerName == dto.ShowSellerName
            && current.ShowCustomerNcc == dto.ShowCustomerNcc
            && current.ShowPaymentConditions == dto.ShowPaymentConditions
            && current.ShowAmountInWords == dto.ShowAmountInWords
            && current.BankDetailsText == (dto.BankDetailsText ?? string.Empty)
            && current.MobilePaymentText == (dto.MobilePaymentText ?? string.Empty)
            && current.ShowPaymentDetailsOnInvoices == dto.ShowPaymentDetailsOnInvoices
            && current.ShowPaymentDetailsOnQuotes == dto.ShowPaymentDetailsOnQuotes
            && current.LegalMentions == (dto.LegalMentions ?? string.Empty)
            && current.TicketThankYouMessage == (dto.TicketThankYouMessage ?? string.Empty)
            && current.QuoteMention == (dto.QuoteMention ?? string.Empty)
            && current.InvoiceGeneralMention == (dto.InvoiceGeneralMention ?? string.Empty)
            && current.DocumentLanguage == (string.IsNullOrWhiteSpace(dto.DocumentLanguage) ? "fr" : dto.DocumentLanguage)
            && current.LegalMentionsEn == (dto.LegalMentionsEn ?? string.Empty)
            && current.TicketThankYouMessageEn == (dto.TicketThankYouMessageEn ?? string.Empty)
            && current.QuoteMentionEn == (dto.QuoteMentionEn ?? string.Empty)
            && current.ShowDuplicateMention == dto.ShowDuplicateMention
            && current.DuplicateText == (dto.DuplicateText ?? "DUPLICATA")
            && current.PrintDualCopiesOnInvoice == dto.PrintDualCopiesOnInvoice
            && current.ShowWatermarkDraft == dto.ShowWatermarkDraft
            && current.ShowWatermarkProforma == dto.ShowWatermarkProforma
            && current.ShowWatermarkCancelled == dto.ShowWatermarkCancelled
            && current.ShowWatermarkPaid == dto.ShowWatermarkPaid
            && current.ShowSignature == dto.ShowSignature
            && current.SignaturePosition == (dto.SignaturePosition ?? "Droite")
            && current.SignatureSize == (dto.SignatureSize ?? "Moyen");

        // Both the settings and the signature must match to skip the save.
        if (unchanged && !signatureChanged)
            return false;

        current.FactureTemplate = dto.FactureTemplate;
        current.AvoirTemplate = dto.AvoirTemplate;
        current.DevisTemplate = dto.DevisTemplate;
        current.BonLivraisonTemplate = dto.BonLivraisonTemplate;
        current.BonCommandeTemplate = dto.BonCommandeTemplate;
        current.RecuPaiementTemplate = dto.RecuPaiementTemplate;
        current.TicketCaisseTemplate = dto.TicketCaisseTemplate;
        current.BonPreparationTemplate = dto.BonPreparationTemplate;
        current.FactureFormat = dto.FactureFormat;
        current.AvoirFormat = dto.AvoirFormat;
        current.DevisFormat = dto.DevisFormat;
        current.BonLivraisonFormat = dto.BonLivraisonFormat;
        current.BonCommandeFormat = dto.BonCommandeFormat;
        current.RecuPaiementFormat = dto.RecuPaiementFormat;
        current.TicketCaisseFormat = dto.TicketCaisseFormat;
        current.BonPreparationFormat = dto.BonPreparationFormat;
        current.PrimaryColor = primary;
        current.SecondaryColor = secondary;
        current.FontFamilyName = dto.FontFamilyName;
        current.FontSizeOption = dto.FontSizeOption;
        current.LogoPosition = dto.LogoPosition;
        current.LogoSize = dto.LogoSize;
        current.Margins = dto.Margins;
        current.TableStyle = dto.TableStyle;
        current.EconomicPrinting = dto.EconomicPrinting;
        current.ApplyThemeToReports = dto.ApplyThemeToReports;
        current.ShowReference = dto.ShowReference;
        current.ShowUnit = dto.ShowUnit;
        current.ShowUnitPrice = dto.ShowUnitPrice;
        current.ShowDiscount = dto.ShowDiscount;
        current.ShowVatRate = dto.ShowVatRate;
        current.ShowSellerName = dto.ShowSellerName;
        current.ShowCustomerNcc = dto.ShowCustomerNcc;
        current.ShowPaymentConditions = dto.ShowPaymentConditions;
        current.ShowAmountInWords = dto.ShowAmountInWords;
        current.BankDetailsText = dto.BankDetailsText ?? string.Empty;
        current.MobilePaymentText = dto.MobilePaymentText ?? string.Empty;
        current.ShowPaymentDetailsOnInvoices = dto.ShowPaymentDetailsOnInvoices;
        current.ShowPaymentDetailsOnQuotes = dto.ShowPaymentDetailsOnQuotes;
        current.LegalMentions = dto.LegalMentions ?? string.Empty;
        current.TicketThankYouMessage = dto.TicketThankYouMessage ?? string.Empty;
        current.QuoteMention = dto.QuoteMention ?? string.Empty;
        current.InvoiceGeneralMention = dto.InvoiceGeneralMention ?? string.Empty;
        current.DocumentLanguage = string.IsNullOrWhiteSpace(dto.DocumentLanguage) ? "fr" : dto.DocumentLanguage;
        current.LegalMentionsEn = dto.LegalMentionsEn ?? string.Empty;
        current.TicketThankYouMessageEn = dto.TicketThankYouMessageEn ?? string.Empty;
        current.QuoteMentionEn = dto.QuoteMentionEn ?? string.Empty;
        current.ShowDuplicateMention = dto.ShowDuplicateMention;
        current.DuplicateText = dto.DuplicateText ?? "DUPLICATA";
        current.PrintDualCopiesOnInvoice = dto.PrintDualCopiesOnInvoice;
        current.ShowWatermarkDraft = dto.ShowWatermarkDraft;
        current.ShowWatermarkProforma = dto.ShowWatermarkProforma;
        current.ShowWatermarkCancelled = dto.ShowWatermarkCancelled;
        current.ShowWatermarkPaid = dto.ShowWatermarkPaid;
        current.ShowSignature = dto.ShowSignature;
        current.SignaturePosition = dto.SignaturePosition ?? "Droite";
        current.SignatureSize = dto.SignatureSize ?? "Moyen";
        // The signature file is written or cleared only when it changed, so an unchanged image
        // keeps its current path. An empty remote image sets the path to null. Otherwise the image
        // is written using the database connection's DataSource.
        if (signatureChanged)
        {
            current.SignatureImagePath = !string.IsNullOrWhiteSpace(dto.SignatureImageBase64)
                ? CloudConfigurationService.WriteSignatureImageLocally(
                    dto.SignatureImageFormat,
                    dto.SignatureImageBase64,
                    db.Database.GetDbConnection().DataSource)
                : null;
        }

        // The local timestamp is kept when the remote has none. This happens only when the
        // timestamp check above did not run, because no local settings or local timestamp existed.
        current.LastModifiedUtc = dto.LastModifiedUtc.HasValue
            ? ToUtc(dto.LastModifiedUtc.Value)
            : current.LastModifiedUtc;

        return DocumentSettingsManager.Save(current, db, false);
    }
}
