/*
 * Turns the local settings, document options, catalogue, treasury accounts and role permissions
 * into one JSON-ready dictionary. It wraps that dictionary in a versioned envelope and uploads it
 * only when its hash differs from the last published one, unless forced. On the receiving side,
 * Parse size-checks and reads an envelope, and ApplyAsync writes each section back into AppConfig,
 * the document settings (ApplyDocuments), the catalogue (ApplyCatalogueAsync) and the chart of
 * accounts. Logo and signature images travel as a format plus base64, shrunk by TryCompressLogo
 * when they exceed their limits. Str and Get read received values and fall back to a default
 * instead of throwing when a field is absent or has the wrong type.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Cloud settings synchronisation: builds the configuration snapshot from the local settings and catalogue,
/// publishes it when it changed, and applies a received configuration locally.
/// </summary>
public static partial class CloudConfigurationService
{
    /// <summary>
    /// Used both as the envelope's kind field and as the snapshot name passed to PutSnapshotAsync.
    /// </summary>
    public const string Kind = "configuration";
    /// <summary>
    /// 512 * 1024 = 524288 bytes, measured on the UTF-8 form of the whole envelope;
    /// PublishIfChangedAsync refuses to send above it and Parse refuses to read above it, so both
    /// sides enforce the same ceiling.
    /// </summary>
    public const int MaxBytes = 512 * 1024;
    /// <summary>
    /// Limit on raw logo bytes before base64: 153600 bytes become 204800 base64 characters (4 per 3
    /// bytes), which leaves room in MaxBytes. Also the default target of TryCompressLogo and the
    /// import limit in ApplyAsync.
    /// </summary>
    public const int MaxLogoBytes = 150 * 1024;
    /// <summary>
    /// Same role for the signature image: 102400 raw bytes give about 136536 base64 characters; it
    /// is checked when reading, compressing and writing the signature.
    /// </summary>
    public const int MaxSignatureBytes = 100 * 1024;

    /// <summary>
    /// Builds the snapshot as a dictionary of anonymous objects whose property names are the JSON
    /// keys that ApplyAsync, ApplyDocuments and ApplyCatalogueAsync read back. Every catalogue
    /// query skips archived rows and sorts by SortOrder then Name, so unchanged data serialises to
    /// the same text and the same hash in PublishIfChangedAsync.
    /// </summary>
    public static async Task<Dictionary<string, object?>> BuildDataAsync(AppDbContext db)
    {
        // The document settings are read once here and supply every field of the documents
        // section.
        var docs = DocumentSettingsManager.Load(db);
        // Despite its name, this list holds only the distinct VAT rates of non-archived products;
        // it is merged with the category default rates under taxes.
        var products = await db.Products.AsNoTracking().Where(p => !p.IsArchived).Select(p => p.TauxTva)
            .Distinct().ToListAsync();
        // Categories serve twice: as catalogue entries, and as an extra source of VAT rates and
        // reference prefixes. Example for taxes: products using 18 and 0, plus categories
        // defaulting to 9 and 18, give tauxDisponibles [0, 9, 18].
        var categories = await db.ProductCategories.AsNoTracking().Where(c => !c.IsArchived)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();
        // Units are sent with decimales forced to 0 when AllowsDecimals is false;
        // ApplyCatalogueAsync treats any positive decimales as allowing decimals, so 0 is the only
        // "no decimals" signal.
        var units = await db.ProductUnits.AsNoTracking().Where(u => !u.IsArchived)
            .OrderBy(u => u.SortOrder).ThenBy(u => u.Name).ToListAsync();
        var attributes = await db.ProductAttributes.AsNoTracking().Where(a => !a.IsArchived)
            .OrderBy(a => a.SortOrder).ThenBy(a => a.Name).ToListAsync();
        // Values are nested under their attribute by AttributeId when the data is built, so a
        // value whose attribute is archived is left out of the snapshot.
        var values = await db.ProductAttributeValues.AsNoTracking().Where(v => !v.IsArchived)
            .OrderBy(v => v.SortOrder).ThenBy(v => v.Name).ToListAsync();
        var groups = await db.OptionGroups.AsNoTracking().Where(g => !g.IsArchived)
            .OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToListAsync();
        // Choices are nested by GroupId in the same way; choices of an archived group are not
        // sent.
        var choices = await db.OptionChoices.AsNoTracking().Where(c => !c.IsArchived)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();
        // The class-5 treasury accounts travel with the payment methods; missing ones are seeded on apply.
        var prefixes = await db.ReferenceSequences.AsNoTracking().Select(s => s.Prefix)
            .OrderBy(p => p).ToListAsync();
        // Only active accounts of class 5 are sent, ordered by number; ApplyAsync creates those
        // whose number is missing on the receiving side.
        var banks = await db.Accounts.AsNoTracking().Where(a => a.Actif && a.Classe == 5)
            .OrderBy(a => a.Numero).ToListAsync();
        // Each top-level key is the section name that ApplyAsync looks for with TryGetProperty, so
        // renaming one here makes the receiver skip that section without error. In
        // documents.mentions, duplicata is filled only when the mention is shown, while
        // afficherDuplicata and texteDuplicata are always sent; this lets ApplyDocuments tell the
        // two shapes apart.
        var data = new Dictionary<string, object?>
        {
            ["identite"] = new
            {
                nom = AppConfig.CompanyName,
                formeJuridique = AppConfig.FormeJuridique,
                secteurActivite = AppConfig.SecteurActivite,
                adresse = AppConfig.Adresse,
                telephone = AppConfig.Telephone,
                email = AppConfig.Email,
                rccm = AppConfig.Rccm,
                ncc = AppConfig.Ncc,
                siteWeb = AppConfig.SiteWeb,
                capitalSocial = AppConfig.CapitalSocial,
                regimeImposition = AppConfig.RegimeImposition,
                centreImpots = AppConfig.CentreImpots,
                logo = Logo()
            },
            ["devise"] = new { code = AppConfig.Currency, formatDate = AppConfig.DateFormat },
            ["taxes"] = new
            {
                tauxDisponibles = products.Concat(categories.Where(c => c.DefaultTvaRate.HasValue)
                    .Select(c => c.DefaultTvaRate!.Value)).Distinct().OrderBy(t => t).ToList()
            },
            ["documents"] = new
            {
                modeles = new
                {
                    facture = docs.FactureTemplate, avoir = docs.AvoirTemplate, devis = docs.DevisTemplate,
                    bonLivraison = docs.BonLivraisonTemplate, bonCommande = docs.BonCommandeTemplate,
                    recuPaiement = docs.RecuPaiementTemplate, ticketCaisse = docs.TicketCaisseTemplate,
                    bonPreparation = docs.BonPreparationTemplate
                },
                formats = new
                {
                    facture = docs.FactureFormat, avoir = docs.AvoirFormat, devis = docs.DevisFormat,
                    bonLivraison = docs.BonLivraisonFormat, bonCommande = docs.BonCommandeFormat,
                    recuPaiement = docs.RecuPaiementFormat, ticketCaisse = docs.TicketCaisseFormat,
                    bonPreparation = docs.BonPreparationFormat
                },
                couleurs = new { principale = docs.PrimaryColor, secondaire = docs.SecondaryColor },
                police = new { famille = docs.FontFamilyName, taille = docs.FontSizeOption },
                miseEnPage = new
                {
                    positionLogo = docs.LogoPosition, tailleLogo = docs.LogoSize, marges = docs.Margins,
                    styleTableau = docs.TableStyle, impressionEconomique = docs.EconomicPrinting,
                    appliquerThemeAuxRapports = docs.ApplyThemeToReports
                },
                colonnes = new
                {
                    reference = docs.ShowReference, unite = docs.ShowUnit, prixUnitaire = docs.ShowUnitPrice,
                    remise = docs.ShowDiscount, tauxTva = docs.ShowVatRate
                },
                informations = new
                {
                    vendeur = docs.ShowSellerName, nccClient = docs.ShowCustomerNcc,
                    conditionsPaiement = docs.ShowPaymentConditions, montantEnLettres = docs.ShowAmountInWords,
                    coordonneesSurFactures = docs.ShowPaymentDetailsOnInvoices,
                    coordonneesSurDevis = docs.ShowPaymentDetailsOnQuotes
                },
                coordonneesPaiement = new { banque = docs.BankDetailsText, mobile = docs.MobilePaymentText },
                mentions = new
                {
                    legales = docs.LegalMentions, remerciementTicket = docs.TicketThankYouMessage,
                    devis = docs.QuoteMention, facture = docs.InvoiceGeneralMention,
                    duplicata = docs.ShowDuplicateMention ? docs.DuplicateText : null,
                    // Le champ `duplicata` ci-dessus est conservé pour un client plus ancien ;
                    // ces champs portent le sens métier dans son état actuel.
                    afficherDuplicata = docs.ShowDuplicateMention, texteDuplicata = docs.DuplicateText,
                    doubleExemplaireFacture = docs.PrintDualCopiesOnInvoice
                },
                langue = new
                {
                    code = docs.DocumentLanguage, mentionsLegalesEn = docs.LegalMentionsEn,
                    remerciementTicketEn = docs.TicketThankYouMessageEn, devisEn = docs.QuoteMentionEn
                },
                filigranes = new
                {
                    brouillon = docs.ShowWatermarkDraft, proforma = docs.ShowWatermarkProforma,
                    annule = docs.ShowWatermarkCancelled, paye = docs.ShowWatermarkPaid
                },
                signature = new
                {
                    afficher = docs.ShowSignature, position = docs.SignaturePosition, taille = docs.SignatureSize,
                    image = SignatureImagePayload(docs.SignatureImagePath)
                }
            },
            ["numerotation"] = new
            {
                prefixes = prefixes.Concat(categories.Where(c => !string.IsNullOrWhiteSpace(c.ReferencePrefix))
                    .Select(c => c.ReferencePrefix!)).Distinct().OrderBy(p => p).ToList()
            },
            ["catalogue"] = new
            {
                categories = categories.Select(c => new
                    { id = c.Id, nom = c.Name, parentId = c.ParentId, tvaParDefaut = c.DefaultTvaRate,
                      prefixeReference = c.ReferencePrefix }).ToList(),
                unites = units.Select(u => new { id = u.Id, nom = u.Name, decimales = u.AllowsDecimals ? u.Decimals : 0 }).ToList(),
                attributsVariantes = attributes.Select(a => new
                {
                    id = a.Id, nom = a.Name,
                    valeurs = values.Where(v => v.AttributeId == a.Id).Select(v => new { id = v.Id, nom = v.Name, couleur = v.ColorHex }).ToList()
                }).ToList(),
                groupesOptions = groups.Select(g => new
                {
                    id = g.Id, nom = g.Name, minimum = g.MinChoices, maximum = g.MaxChoices,
                    choix = choices.Where(c => c.GroupId == g.Id).Select(c => new
                        { id = c.Id, nom = c.Name, supplement = c.Supplement, parDefaut = c.IsDefault, disponible = c.IsAvailable }).ToList()
                }).ToList()
            },
            ["paiements"] = new
            {
                methodes = PaymentMethods.All,
                comptesTresorerie = banks.Select(a => new { numero = a.Numero, libelle = a.Libelle, type = a.Type }).ToList()
            },
            ["caisse"] = new
            {
                sessionObligatoire = AppConfig.RequireOpenSessionToSell,
                fondDeCaisseParDefaut = AppConfig.DefaultCashFloat,
                impressionTicketAutomatique = AppConfig.AutoPrintReceipt,
                ticketDePreparation = AppConfig.PrintPreparationTicket,
                pleinEcran = AppConfig.CashModeFullScreen,
                remiseMaximaleVendeur = AppConfig.MaxSellerDiscountPercentage,
                delaiDeRetourJours = AppConfig.ReturnDeadlineDays,
                remboursementSansAutorisation = AppConfig.MaxRefundWithoutAuth,
                confirmationVidagePanier = AppConfig.PosRequireSupervisorOnCartClear,
                seuilSuppressionLigne = AppConfig.PosSupervisorRemovalThreshold,
                plafondTiroirEspeces = AppConfig.CashDrawerLimitThreshold,
                compteCoffre = AppConfig.SafeTreasuryAccountNumber,
                arrondiCaissePas = AppConfig.PosCashRoundingStep,
                arrondiCaisseMode = AppConfig.PosCashRoundingMode,
                fideliteActive = AppConfig.LoyaltyEnabled,
                fideliteFcfaParPoint = AppConfig.LoyaltyAmountPerPoint,
                fideliteValeurPoint = AppConfig.LoyaltyPointValueFcfa,
                fideliteMinimumPoints = AppConfig.LoyaltyMinRedeemPoints,
                indicatifTelephoneDefaut = AppConfig.DefaultPhoneCountryCode,
                tauxDevisesJson = AppConfig.ForeignCurrencyRatesJson
            },
            ["stock"] = new
            {
                alertePeremptionJours = AppConfig.ExpiryAlertDays,
                lotsPerimes = AppConfig.ExpiredLotPolicy,
                ajustementSansAutorisation = AppConfig.MaxAdjustmentWithoutAuth,
                ecartPrixEntreeSansAutorisation = AppConfig.MaxEntryPriceGapPercent,
                ecartInventaireAJustifier = AppConfig.InventoryGapToJustify
            },
            ["securite"] = new
            {
                expirationMotsDePasseJours = AppConfig.PasswordExpirationDays,
                deconnexionAutomatiqueMinutes = AppConfig.AutoLogoutMinutes
            },
            ["roles"] = UserRole.AllRoles.Select(role => new { nom = role, permissions = Permissions(role) }).ToList()
        };
        // Every collection inside was materialised with ToList, and the logo and signature were
        // read eagerly, so the dictionary no longer needs db once it is returned.
        return data;
    }

    /// <summary>
    /// Lists the permissions a role grants by reflection. It creates a User that carries only that
    /// role and keeps each public bool property whose name starts with "Can" and that takes no
    /// index parameter, when its getter returns true for that user. Names are sorted so the hash
    /// stays stable, and a new Can… bool on User is published without further changes here.
    /// </summary>
    private static List<string> Permissions(string role)
    {
        var user = new User { Role = role };
        return typeof(User).GetProperties()
            .Where(p => p.PropertyType == typeof(bool) && p.Name.StartsWith("Can", StringComparison.Ordinal) && p.GetIndexParameters().Length == 0)
            .Where(p => (bool)p.GetValue(user)!).Select(p => p.Name).OrderBy(n => n).ToList();
    }

    /// <summary>The company logo as its format and base64 content.</summary>
    private static object? Logo()
    {
        // Returns null when no logo is configured, when the file is gone, or when reading throws
        // an IOException. ApplyAsync then finds no base64 and keeps the receiver's existing logo.
        try
        {
            // A path is used only while HasLogo is true, so a path left in the settings is ignored
            // otherwise.
            var path = AppConfig.HasLogo ? AppConfig.LogoPath : null;
            if (path != null && File.Exists(path))
            {
                // The whole file is read into memory, and its raw length, not its base64 length,
                // is compared with MaxLogoBytes.
                var raw = File.ReadAllBytes(path);
                // Example: a 120000-byte PNG is sent as is, with its lower-cased extension as
                // format; a 400000-byte file goes through TryCompressLogo.
                if (raw.Length <= MaxLogoBytes)
                    return new { format = Path.GetExtension(path).TrimStart('.').ToLowerInvariant(), base64 = Convert.ToBase64String(raw) };
                // Un logo déjà présent sur le poste peut être plus lourd que la limite actuelle. Au lieu de faire
                // disparaître toute la configuration, on en transmet une version compressée ; si même la plus
                // compacte ne convient pas, on signale son existence pour ne pas supprimer le logo de l'autre côté.
                var compressed = TryCompressLogo(raw);
                // The tropGrand shape has no base64 field, so the receiving ApplyAsync skips the
                // logo and keeps its own; taille reports the raw size.
                return compressed is { } cp
                    ? new { format = cp.format, base64 = Convert.ToBase64String(cp.bytes) }
                    : new { tropGrand = true, taille = raw.Length };
            }
            // Covers both cases: no configured logo, and a configured path whose file no longer
            // exists.
            return null;
        }
        catch (IOException)
        {
            // A logo that cannot be read must not keep the whole configuration from being published.
            return null;
        }
    }

    /// <summary>
    /// La signature du signataire travaille avec la même représentation que le logo.
    /// Un fichier disparu ou plus lourd que la limite acceptée ne bloque pas la politique de document.
    /// </summary>
    private static object? SignatureImagePayload(string? signatureImagePath)
    {
        // Maps the tuple to the same {format, base64} shape as the logo, or to null.
        // ApplyDocuments clears the receiver's signature path when image arrives as JSON null.
        var encoded = ReadSignatureImageEncoded(signatureImagePath);
        return encoded is { } image ? new { format = image.Format, base64 = image.Base64 } : null;
    }

    /// <summary>
    /// L'image de signature sous forme (format, base64), réduite comme le logo quand elle dépasse la limite.
    /// Null sans chemin, pour un fichier disparu ou illisible, ou si même la version la plus compacte est trop lourde.
    /// </summary>
    public static (string Format, string Base64)? ReadSignatureImageEncoded(string? signatureImagePath)
    {
        // Follows the same steps as Logo, with MaxSignatureBytes as both the pass-through limit
        // and the compression target. There is no tropGrand fallback: an image that cannot be
        // shrunk enough gives null.
        try
        {
            // A blank path and a missing file both give null before any read.
            if (string.IsNullOrWhiteSpace(signatureImagePath) || !File.Exists(signatureImagePath)) return null;
            var raw = File.ReadAllBytes(signatureImagePath);
            if (raw.Length <= MaxSignatureBytes)
                return (Path.GetExtension(signatureImagePath).TrimStart('.').ToLowerInvariant(), Convert.ToBase64String(raw));
            // TryCompressLogo reports its own decoding and encoding failures as null, so only
            // file-access errors reach the IOException handler below.
            var compressed = TryCompressLogo(raw, MaxSignatureBytes);
            return compressed is { } cp ? (cp.format, Convert.ToBase64String(cp.bytes)) : null;
        }
        catch (IOException)
        {
            // An unreadable file is treated like a missing one, so the documents section is still
            // built.
            return null;
        }
    }

    /// <summary>
    /// Écrit l'image de signature reçue à côté du fichier de la base (dossier de données à défaut) et renvoie
    /// son chemin ; null quand l'image dépasse la limite acceptée, l'image locale est alors conservée.
    /// </summary>
    public static string? WriteSignatureImageLocally(string? format, string base64, string? dataSource)
    {
        // Malformed base64 makes Convert.FromBase64String throw FormatException. It is not caught
        // here and leaves ApplyDocuments before its final Save.
        var raw = Convert.FromBase64String(base64);
        // The limit applies to the decoded bytes: a 102401-byte image returns null, and the caller
        // keeps its current path.
        if (raw.Length > MaxSignatureBytes) return null;
        // The signature goes into the folder of the database file. A data source with no directory
        // part (null or a bare name) falls back to AppConfig.DataDirectory.
        var dir = Path.GetDirectoryName(dataSource);
        if (string.IsNullOrEmpty(dir)) dir = AppConfig.DataDirectory;
        // Only "jpg" and "jpeg" get a .jpg name; any other or missing format is saved under .png,
        // and the bytes are written unchanged.
        var asJpg = format is "jpg" or "jpeg";
        // The file name is fixed, so each received signature overwrites the previous one in that
        // folder.
        var target = Path.Combine(dir, "document_signature" + (asJpg ? ".jpg" : ".png"));
        // Write errors are not caught here and propagate to ApplyDocuments.
        File.WriteAllBytes(target, raw);
        return target;
    }

    /// <summary>
    /// Essaie de faire tenir une image dans la limite demandée en la réduisant à 512, 320 puis 220 pixels de
    /// côté : d'abord en PNG qui préserve la transparence, puis en JPEG sur fond blanc à qualité décroissante.
    /// Une image illisible renvoie simplement null.
    /// </summary>
    /// <returns>(format, octets) quand l'image tient dans la limite demandée, null sinon.</returns>
    public static (string format, byte[] bytes)? TryCompressLogo(byte[] rawBytes, int maxBytes = MaxLogoBytes)
    {
        // Null or empty input returns null before SkiaSharp is used.
        if (rawBytes is null || rawBytes.Length == 0) return null;
        try
        {
            // Decode gives null for bytes SkiaSharp cannot read; the next line handles that case
            // along with zero dimensions.
            using var src = SkiaSharp.SKBitmap.Decode(rawBytes);
            if (src is null || src.Width <= 0 || src.Height <= 0) return null;

            // Tries three sizes, largest first. For each size it tries PNG, then JPEG at four
            // qualities, so at most 15 encodings run. The first result under maxBytes wins, which
            // favours the largest version and lossless output at that size.
            foreach (var maxEdge in new[] { 512, 320, 220 })
            {
                // factor never exceeds 1, so images are only shrunk. Example: 2000×1000 gives
                // factor 0.256 at 512 (512×256), then 320×160, then 220×110. A 300×150 image stays
                // 300×150 for the first two passes and becomes 220×110 on the last.
                var factor = Math.Min(1f, maxEdge / (float)Math.Max(src.Width, src.Height));
                // Math.Max(1, …) keeps a very thin image drawable: 5000×3 at 512 gives a height of
                // round(0.3072) = 0, which is raised to 1.
                var w = Math.Max(1, (int)Math.Round(src.Width * factor));
                var h = Math.Max(1, (int)Math.Round(src.Height * factor));

                // Alpha conservé pour rester fidèle à un logo détouré ou à un badge dont le centre est vide.
                using (var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(w, h, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul)))
                {
                    // Clearing to transparent means the image's own transparent pixels stay
                    // transparent in the PNG.
                    surface.Canvas.Clear(SkiaSharp.SKColors.Transparent);
                    using var decoded = SkiaSharp.SKImage.FromBitmap(src);
                    // Drawing into a w×h destination rectangle scales the whole source, using
                    // linear filtering with mipmaps.
                    surface.Canvas.DrawImage(decoded, new SkiaSharp.SKRect(0, 0, w, h),
                        new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear), null);
                    surface.Canvas.Flush();
                    using var png = surface.Snapshot();
                    // PNG is lossless, so its size depends on the content and pixel count; only
                    // the smaller sizes of later passes can reduce it.
                    using var encPng = png.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    // Encode can return null; that case falls through to the JPEG attempts instead
                    // of throwing.
                    if (encPng is not null && encPng.Size <= maxBytes) return ("png", encPng.ToArray());

                    // JPEG has no alpha channel, so a second surface is painted white first and
                    // the image is drawn over it. Transparent parts of a logo therefore come out
                    // white.
                    using var solid = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(w, h, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
                    solid.Canvas.Clear(SkiaSharp.SKColors.White);
                    solid.Canvas.DrawImage(decoded, new SkiaSharp.SKRect(0, 0, w, h),
                        new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear), null);
                    solid.Canvas.Flush();
                    using var jpegSource = solid.Snapshot();
                    // Qualities go from 85 down to 48. The first encoding at or under maxBytes is
                    // returned as "jpg", which ApplyAsync and WriteSignatureImageLocally turn into
                    // a .jpg file.
                    foreach (var quality in new[] { 85, 72, 60, 48 })
                    {
                        using var encJpeg = jpegSource.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, quality);
                        if (encJpeg is not null && encJpeg.Size <= maxBytes) return ("jpg", encJpeg.ToArray());
                    }
                }
            }
            // None of the attempts fit: Logo then sends the tropGrand marker, and the signature is
            // sent as null.
            return null;
        }
        catch (Exception ex)
        {
            // Any SkiaSharp failure is logged and treated like an image that does not fit, so
            // building the configuration continues without it.
            LoggerService.LogException(ex, "CloudConfigurationService.TryCompressLogo");
            return null;
        }
    }

    /// <summary>
    /// Adds metadata outside the hash: generatedAt changes on every call and version on every
    /// publish, which is why PublishIfChangedAsync hashes data alone. schemaVersion 1 is the
    /// highest value Parse accepts.
    /// </summary>
    public static string Envelope(Dictionary<string, object?> data, long version) =>
        CloudJson.Serialize(new { kind = Kind, version = version, generatedAt = CloudJson.Iso(DateTime.UtcNow),
            schemaVersion = 1, currency = AppConfig.Currency,
            sourceAppVersion = AppConfig.AppVersion, data });

    /// <summary>
    /// What Parse keeps from an envelope: the version, the generation time, the company name read
    /// from identite.nom (empty when missing), and the data object itself.
    /// </summary>
    public sealed record Received(long Version, DateTime GeneratedAt, string CompanyName, JsonElement Data);

    /// <summary>
    /// Validates an envelope and turns reading problems into a CloudApiException with code
    /// CONFIGURATION_INVALIDE. A newer schema instead gets MISE_A_JOUR_REQUISE, so the user is
    /// asked to update.
    /// </summary>
    public static Received Parse(string body)
    {
        // The size check runs on the UTF-8 byte count before parsing, the same measure
        // PublishIfChangedAsync applies to the body it sends.
        if (Encoding.UTF8.GetByteCount(body) > MaxBytes)
            throw new CloudApiException("La configuration reçue est trop volumineuse : elle n'a pas été appliquée.",
                0, "CONFIGURATION_INVALIDE");
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // A missing schemaVersion is accepted as current, and 2 or above is refused. A
            // non-numeric schemaVersion makes GetInt32 throw InvalidOperationException, which is
            // handled as unreadable below.
            if (root.TryGetProperty("schemaVersion", out var schema) && schema.GetInt32() > 1)
                throw new CloudApiException("Cette configuration vient d'une version plus récente du logiciel. Mettez à jour le logiciel.",
                    0, "MISE_A_JOUR_REQUISE");
            // data, version and generatedAt are required. GetProperty throws KeyNotFoundException
            // when one is absent, and GetInt64 or GetDateTime throw on a wrong type or format; all
            // of these are caught below.
            var data = root.GetProperty("data");
            // A data value that is not an object is sent down the same unreadable path through
            // FormatException.
            if (data.ValueKind != JsonValueKind.Object) throw new FormatException();
            var identite = data.TryGetProperty("identite", out var ident) ? Str(ident, "nom") : null;
            // Clone gives Data its own copy, independent of the parsed document, so the Received
            // value stays usable after this method returns.
            return new Received(root.GetProperty("version").GetInt64(), root.GetProperty("generatedAt").GetDateTime(),
                identite ?? string.Empty, data.Clone());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Only the four exception types listed in the filter are replaced by this message.
            throw new CloudApiException("La configuration reçue est illisible : elle n'a pas été appliquée.", 0, "CONFIGURATION_INVALIDE");
        }
    }

    /// <summary>Applies a received configuration, creating missing catalogue entries and treasury accounts.</summary>
    public static async Task ApplyAsync(AppDbContext db, User admin, JsonElement data, string? fallbackName = null)
    {
        // A non-object data, such as an array, is replaced by an empty object. Then nothing is
        // applied except the fallback name, and AppConfig.SaveToDatabase still runs.
        if (data.ValueKind != JsonValueKind.Object) data = JsonDocument.Parse("{}").RootElement;

        // Company identity: twelve fields and the logo.
        if (data.TryGetProperty("identite", out var ident))
        {
            // The name is taken from the received nom, then fallbackName, then the current name.
            // The other eleven fields have no such fallback: a field missing from identite clears
            // the local value to an empty string.
            AppConfig.CompanyName = Str(ident, "nom") ?? fallbackName ?? AppConfig.CompanyName;
            AppConfig.FormeJuridique = Str(ident, "formeJuridique") ?? string.Empty;
            AppConfig.SecteurActivite = Str(ident, "secteurActivite") ?? string.Empty;
            AppConfig.Adresse = Str(ident, "adresse") ?? string.Empty;
            AppConfig.Telephone = Str(ident, "telephone") ?? string.Empty;
            AppConfig.Email = Str(ident, "email") ?? string.Empty;
            AppConfig.Rccm = Str(ident, "rccm") ?? string.Empty;
            AppConfig.Ncc = Str(ident, "ncc") ?? string.Empty;
            AppConfig.SiteWeb = Str(ident, "siteWeb") ?? string.Empty;
            AppConfig.CapitalSocial = Str(ident, "capitalSocial") ?? string.Empty;
            AppConfig.RegimeImposition = Str(ident, "regimeImposition") ?? string.Empty;
            AppConfig.CentreImpots = Str(ident, "centreImpots") ?? string.Empty;
            // A null logo or the tropGrand marker has no base64 string, so Str returns null and
            // the local logo stays.
            if (ident.TryGetProperty("logo", out var logo))
            {
                var b64 = Str(logo, "base64");
                if (b64 != null)
                {
                    // Bad base64 throws FormatException out of ApplyAsync after the identity
                    // fields above are assigned in memory but before SaveToDatabase.
                    var raw = Convert.FromBase64String(b64);
                    if (raw.Length <= MaxLogoBytes)
                    {
                        // The logo is written beside the database file under a fixed name per
                        // extension, and LogoPath is pointed at it.
                        var dir = Path.GetDirectoryName(db.Database.GetDbConnection().DataSource) ?? AppConfig.DataDirectory;
                        var format = Str(logo, "format");
                        // Same rule as for the signature: only jpg or jpeg is saved as .jpg, and
                        // anything else as .png.
                        var asJpg = format is "jpg" or "jpeg";
                        var target = Path.Combine(dir, "company_logo" + (asJpg ? ".jpg" : ".png"));
                        await File.WriteAllBytesAsync(target, raw);
                        AppConfig.LogoPath = target;
                    }
                    // An oversized logo is not imported: the previously applied logo is kept.
                }
            }
        }
        else if (fallbackName != null) AppConfig.CompanyName = fallbackName;

        // Currency and date format keep their current values when absent or not strings.
        if (data.TryGetProperty("devise", out var devise))
        {
            AppConfig.Currency = Str(devise, "code") ?? AppConfig.Currency;
            AppConfig.DateFormat = Str(devise, "formatDate") ?? AppConfig.DateFormat;
        }

        // Unlike identity, each caisse value falls back to the current setting when it is missing,
        // null or of the wrong JSON type (see Get).
        if (data.TryGetProperty("caisse", out var caisse))
        {
            AppConfig.RequireOpenSessionToSell = Get(caisse, "sessionObligatoire", AppConfig.RequireOpenSessionToSell);
            AppConfig.DefaultCashFloat = Get(caisse, "fondDeCaisseParDefaut", AppConfig.DefaultCashFloat);
            AppConfig.AutoPrintReceipt = Get(caisse, "impressionTicketAutomatique", AppConfig.AutoPrintReceipt);
            AppConfig.PrintPreparationTicket = Get(caisse, "ticketDePreparation", AppConfig.PrintPreparationTicket);
            AppConfig.CashModeFullScreen = Get(caisse, "pleinEcran", AppConfig.CashModeFullScreen);
            AppConfig.MaxSellerDiscountPercentage = Get(caisse, "remiseMaximaleVendeur", AppConfig.MaxSellerDiscountPercentage);
            AppConfig.ReturnDeadlineDays = Get(caisse, "delaiDeRetourJours", AppConfig.ReturnDeadlineDays);
            AppConfig.MaxRefundWithoutAuth = Get(caisse, "remboursementSansAutorisation", AppConfig.MaxRefundWithoutAuth);
            AppConfig.PosRequireSupervisorOnCartClear = Get(caisse, "confirmationVidagePanier", AppConfig.PosRequireSupervisorOnCartClear);
            // Negative thresholds are clamped to 0; for example, -500 becomes 0.
            AppConfig.PosSupervisorRemovalThreshold = Math.Max(0m, Get(caisse, "seuilSuppressionLigne", AppConfig.PosSupervisorRemovalThreshold));
            AppConfig.CashDrawerLimitThreshold = Math.Max(0m, Get(caisse, "plafondTiroirEspeces", AppConfig.CashDrawerLimitThreshold));
            var safeNumber = Str(caisse, "compteCoffre");
            // A blank or missing safe account number keeps the current one; a received number is
            // trimmed.
            if (!string.IsNullOrWhiteSpace(safeNumber)) AppConfig.SafeTreasuryAccountNumber = safeNumber.Trim();
            // Step and mode go through CashRoundingHelper, so the stored values are whatever it
            // normalises them to.
            AppConfig.PosCashRoundingStep = CashRoundingHelper.NormalizeStep(Get(caisse, "arrondiCaissePas", AppConfig.PosCashRoundingStep));
            AppConfig.PosCashRoundingMode = CashRoundingHelper.NormalizeMode(Str(caisse, "arrondiCaisseMode") ?? AppConfig.PosCashRoundingMode);
            AppConfig.LoyaltyEnabled = Get(caisse, "fideliteActive", AppConfig.LoyaltyEnabled);
            var amountPerPoint = Get(caisse, "fideliteFcfaParPoint", AppConfig.LoyaltyAmountPerPoint);
            // The amount per point must be positive: 0 or a negative value is ignored and the
            // current setting is kept. The point value and the redeem minimum do accept 0.
            if (amountPerPoint > 0) AppConfig.LoyaltyAmountPerPoint = amountPerPoint;
            var pointValue = Get(caisse, "fideliteValeurPoint", AppConfig.LoyaltyPointValueFcfa);
            if (pointValue >= 0) AppConfig.LoyaltyPointValueFcfa = pointValue;
            var minRedeem = Get(caisse, "fideliteMinimumPoints", AppConfig.LoyaltyMinRedeemPoints);
            if (minRedeem >= 0) AppConfig.LoyaltyMinRedeemPoints = minRedeem;
            var phoneCode = Str(caisse, "indicatifTelephoneDefaut");
            if (!string.IsNullOrWhiteSpace(phoneCode)) AppConfig.DefaultPhoneCountryCode = phoneCode.Trim();
            var ratesJson = Str(caisse, "tauxDevisesJson");
            // Any string, even an empty one, replaces the rates JSON; only a missing or non-string
            // value leaves it unchanged.
            if (ratesJson != null) AppConfig.ForeignCurrencyRatesJson = ratesJson;
        }
        // Stock values use Get's fallback, except lotsPerimes, which must be a string.
        if (data.TryGetProperty("stock", out var stock))
        {
            AppConfig.ExpiryAlertDays = Get(stock, "alertePeremptionJours", AppConfig.ExpiryAlertDays);
            AppConfig.ExpiredLotPolicy = Str(stock, "lotsPerimes") ?? AppConfig.ExpiredLotPolicy;
            AppConfig.MaxAdjustmentWithoutAuth = Get(stock, "ajustementSansAutorisation", AppConfig.MaxAdjustmentWithoutAuth);
            AppConfig.MaxEntryPriceGapPercent = Get(stock, "ecartPrixEntreeSansAutorisation", AppConfig.MaxEntryPriceGapPercent);
            AppConfig.InventoryGapToJustify = Get(stock, "ecartInventaireAJustifier", AppConfig.InventoryGapToJustify);
        }
        if (data.TryGetProperty("securite", out var sec))
        {
            AppConfig.PasswordExpirationDays = Get(sec, "expirationMotsDePasseJours", AppConfig.PasswordExpirationDays);
            AppConfig.AutoLogoutMinutes = Get(sec, "deconnexionAutomatiqueMinutes", AppConfig.AutoLogoutMinutes);
        }

        // AppConfig is persisted before documents, catalogue and accounts are applied. An
        // exception in those later steps therefore still leaves the identity, currency, till,
        // stock and security settings saved.
        AppConfig.SaveToDatabase(db);

        // ApplyDocuments saves the document settings through DocumentSettingsManager, separately
        // from SaveToDatabase.
        if (data.TryGetProperty("documents", out var docs)) ApplyDocuments(db, docs);

        // admin is passed on as the acting user for every catalogue creation.
        if (data.TryGetProperty("catalogue", out var cat)) await ApplyCatalogueAsync(db, admin, cat);

        // Treasury accounts are only added, never updated or removed. Numbers that are blank, that
        // do not start with 5, or that already exist locally are skipped. New accounts get Classe
        // 5, a label defaulting to the number, and the type "Autre" when none is given.
        if (data.TryGetProperty("paiements", out var pay) && pay.TryGetProperty("comptesTresorerie", out var banks))
        {
            foreach (var b in banks.EnumerateArray())
            {
                var numero = Str(b, "numero");
                if (string.IsNullOrWhiteSpace(numero) || !numero.StartsWith('5')) continue;
                if (await db.Accounts.AnyAsync(a => a.Numero == numero)) continue;
                db.Accounts.Add(new Account { Numero = numero, Libelle = Str(b, "libelle") ?? numero, Classe = 5,
                    Type = Str(b, "type") ?? "Autre", EstSysteme = false });
            }
            // A single SaveChangesAsync stores every account added in the loop.
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Loads the current document settings, overwrites only the fields present in the received
    /// sections, and saves once at the end. A missing section, or a value of the wrong JSON type,
    /// keeps the local field.
    /// </summary>
    private static void ApplyDocuments(AppDbContext db, JsonElement d)
    {
        var s = DocumentSettingsManager.Load(db);
        if (d.TryGetProperty("modeles", out var m))
        {
            s.FactureTemplate = Str(m, "facture") ?? s.FactureTemplate;
            s.AvoirTemplate = Str(m, "avoir") ?? s.AvoirTemplate;
            s.DevisTemplate = Str(m, "devis") ?? s.DevisTemplate;
            s.BonLivraisonTemplate = Str(m, "bonLivraison") ?? s.BonLivraisonTemplate;
            s.BonCommandeTemplate = Str(m, "bonCommande") ?? s.BonCommandeTemplate;
            s.RecuPaiementTemplate = Str(m, "recuPaiement") ?? s.RecuPaiementTemplate;
            s.TicketCaisseTemplate = Str(m, "ticketCaisse") ?? s.TicketCaisseTemplate;
            s.BonPreparationTemplate = Str(m, "bonPreparation") ?? s.BonPreparationTemplate;
        }
        if (d.TryGetProperty("formats", out var f))
        {
            s.FactureFormat = Str(f, "facture") ?? s.FactureFormat;
            s.AvoirFormat = Str(f, "avoir") ?? s.AvoirFormat;
            s.DevisFormat = Str(f, "devis") ?? s.DevisFormat;
            s.BonLivraisonFormat = Str(f, "bonLivraison") ?? s.BonLivraisonFormat;
            s.BonCommandeFormat = Str(f, "bonCommande") ?? s.BonCommandeFormat;
            s.RecuPaiementFormat = Str(f, "recuPaiement") ?? s.RecuPaiementFormat;
            s.TicketCaisseFormat = Str(f, "ticketCaisse") ?? s.TicketCaisseFormat;
            s.BonPreparationFormat = Str(f, "bonPreparation") ?? s.BonPreparationFormat;
        }
        if (d.TryGetProperty("couleurs", out var c))
        {
            s.PrimaryColor = Str(c, "principale") ?? s.PrimaryColor;
            s.SecondaryColor = Str(c, "secondaire") ?? s.SecondaryColor;
        }
        if (d.TryGetProperty("police", out var p))
        {
            s.FontFamilyName = Str(p, "famille") ?? s.FontFamilyName;
            s.FontSizeOption = Str(p, "taille") ?? s.FontSizeOption;
        }
        if (d.TryGetProperty("miseEnPage", out var mp))
        {
            s.LogoPosition = Str(mp, "positionLogo") ?? s.LogoPosition;
            s.LogoSize = Str(mp, "tailleLogo") ?? s.LogoSize;
            s.Margins = Str(mp, "marges") ?? s.Margins;
            s.TableStyle = Str(mp, "styleTableau") ?? s.TableStyle;
            s.EconomicPrinting = Get(mp, "impressionEconomique", s.EconomicPrinting);
            s.ApplyThemeToReports = Get(mp, "appliquerThemeAuxRapports", s.ApplyThemeToReports);
        }
        if (d.TryGetProperty("colonnes", out var col))
        {
            s.ShowReference = Get(col, "reference", s.ShowReference);
            s.ShowUnit = Get(col, "unite", s.ShowUnit);
            s.ShowUnitPrice = Get(col, "prixUnitaire", s.ShowUnitPrice);
            s.ShowDiscount = Get(col, "remise", s.ShowDiscount);
            s.ShowVatRate = Get(col, "tauxTva", s.ShowVatRate);
        }
        if (d.TryGetProperty("informations", out var info))
        {
            s.ShowSellerName = Get(info, "vendeur", s.ShowSellerName);
            s.ShowCustomerNcc = Get(info, "nccClient", s.ShowCustomerNcc);
            s.ShowPaymentConditions = Get(info, "conditionsPaiement", s.ShowPaymentConditions);
            s.ShowAmountInWords = Get(info, "montantEnLettres", s.ShowAmountInWords);
            s.ShowPaymentDetailsOnInvoices = Get(info, "coordonneesSurFactures", s.ShowPaymentDetailsOnInvoices);
            s.ShowPaymentDetailsOnQuotes = Get(info, "coordonneesSurDevis", s.ShowPaymentDetailsOnQuotes);
        }
        if (d.TryGetProperty("coordonneesPaiement", out var co))
        {
            s.BankDetailsText = Str(co, "banque") ?? s.BankDetailsText;
            s.MobilePaymentText = Str(co, "mobile") ?? s.MobilePaymentText;
        }
        if (d.TryGetProperty("mentions", out var men))
        {
            s.LegalMentions = Str(men, "legales") ?? s.LegalMentions;
            s.TicketThankYouMessage = Str(men, "remerciementTicket") ?? s.TicketThankYouMessage;
            s.QuoteMention = Str(men, "devis") ?? s.QuoteMention;
            s.InvoiceGeneralMention = Str(men, "facture") ?? s.InvoiceGeneralMention;
            // The presence of afficherDuplicata decides which shape is read, since BuildDataAsync
            // always emits it alongside the older duplicata field.
            if (men.TryGetProperty("afficherDuplicata", out _))
            {
                s.ShowDuplicateMention = Get(men, "afficherDuplicata", s.ShowDuplicateMention);
                s.DuplicateText = Str(men, "texteDuplicata") ?? s.DuplicateText;
            }
            else
            {
                // Backward compatibility for the previous remote shape: `duplicata=null` means disabled,
                // `duplicata="..."` means show this text.
                var duplicata = Str(men, "duplicata");
                // In the older shape, a mentions object without duplicata also turns the mention
                // off, because Str returns null for an absent key.
                s.ShowDuplicateMention = duplicata is not null;
                if (duplicata is not null) s.DuplicateText = duplicata;
            }
            // doubleExemplaireFacture is read in both shapes.
            s.PrintDualCopiesOnInvoice = Get(men, "doubleExemplaireFacture", s.PrintDualCopiesOnInvoice);
        }
        if (d.TryGetProperty("langue", out var lg))
        {
            s.DocumentLanguage = Str(lg, "code") ?? s.DocumentLanguage;
            s.LegalMentionsEn = Str(lg, "mentionsLegalesEn") ?? s.LegalMentionsEn;
            s.TicketThankYouMessageEn = Str(lg, "remerciementTicketEn") ?? s.TicketThankYouMessageEn;
            s.QuoteMentionEn = Str(lg, "devisEn") ?? s.QuoteMentionEn;
        }
        if (d.TryGetProperty("filigranes", out var wm))
        {
            s.ShowWatermarkDraft = Get(wm, "brouillon", s.ShowWatermarkDraft);
            s.ShowWatermarkProforma = Get(wm, "proforma", s.ShowWatermarkProforma);
            s.ShowWatermarkCancelled = Get(wm, "annule", s.ShowWatermarkCancelled);
            s.ShowWatermarkPaid = Get(wm, "paye", s.ShowWatermarkPaid);
        }
        if (d.TryGetProperty("signature", out var ss))
        {
            s.ShowSignature = Get(ss, "afficher", s.ShowSignature);
            s.SignaturePosition = Str(ss, "position") ?? s.SignaturePosition;
            s.SignatureSize = Str(ss, "taille") ?? s.SignatureSize;
            // Three cases: a non-empty base64 writes the file and points SignatureImagePath at it;
            // JSON null clears the path; an object without usable base64 leaves the path
            // unchanged. BuildDataAsync sends null when the sender has no readable signature or
            // cannot shrink it under MaxSignatureBytes, so such a sender clears the receiver's
            // path.
            if (ss.TryGetProperty("image", out var image))
            {
                var b64 = Str(image, "base64");
                if (!string.IsNullOrEmpty(b64))
                {
                    var publishedPath = WriteSignatureImageLocally(Str(image, "format"), b64,
                        db.Database.GetDbConnection().DataSource);
                    if (publishedPath is not null) s.SignatureImagePath = publishedPath;
                    // Sinon l'image reçue est plus lourde que la limite acceptée : l'image locale n'est pas
                    // effacée pour autant, seul le reste du document reçu reste appliqué.
                }
                else if (image.ValueKind == JsonValueKind.Null)
                    s.SignatureImagePath = null;
            }
        }
        // Saved once, after every received section has been read into s.
        DocumentSettingsManager.Save(s, db, false);
    }

    /// <summary>
    /// Creates the received catalogue entries: top-level categories first, so a child category can be linked to
    /// the local id of its parent. Entries refused by the catalogue service are skipped.
    /// </summary>
    private static async Task ApplyCatalogueAsync(AppDbContext db, User admin, JsonElement catalogue)
    {
        if (catalogue.TryGetProperty("categories", out var cats))
        {
            // Maps the sender's category id to the id created locally, so children can be linked
            // to their new parent.
            var map = new Dictionary<int, int>();
            // OrderBy is stable: entries without a numeric parentId come first, then the rest in
            // received order. A child whose parent has not been mapped yet is created without a
            // parent; this covers a grandchild listed before its parent and the child of a refused
            // category.
            foreach (var c in cats.EnumerateArray().ToList().OrderBy(c => c.TryGetProperty("parentId", out var p) && p.ValueKind == JsonValueKind.Number ? 1 : 0))
            {
                int? parentId = null;
                if (c.TryGetProperty("parentId", out var pid) && pid.ValueKind == JsonValueKind.Number && map.TryGetValue(pid.GetInt32(), out var localParent))
                    parentId = localParent;
                var input = new CategoryInput
                {
                    Name = Str(c, "nom") ?? string.Empty,
                    ParentId = parentId,
                    DefaultTvaRate = Get<decimal?>(c, "tvaParDefaut", null),
                    ReferencePrefix = Str(c, "prefixeReference")
                };
                // Catch turns a CatalogException into null, so a refused category is skipped and
                // is not added to map.
                var category = await Catch(() => CatalogService.CreateCategoryAsync(db, admin, input));
                // A category without an id is mapped from key 0.
                if (category != null) map[Get(c, "id", 0)] = category.Id;
            }
        }
        if (catalogue.TryGetProperty("unites", out var units))
            foreach (var u in units.EnumerateArray())
            {
                // A positive decimales enables decimals with that count; 0 or a missing value
                // creates a unit without decimals.
                var decimals = Get(u, "decimales", 0);
                await Catch(() => CatalogService.CreateUnitAsync(db, admin, Str(u, "nom") ?? string.Empty, decimals > 0, decimals));
            }
        if (catalogue.TryGetProperty("attributsVariantes", out var attrs))
            foreach (var a in attrs.EnumerateArray())
            {
                // A refused attribute skips all its values, since they need its local Id.
                var attribute = await Catch(() => AttributeService.CreateAttributeAsync(db, admin, Str(a, "nom") ?? string.Empty, null));
                if (attribute == null) continue;
                if (a.TryGetProperty("valeurs", out var values))
                    foreach (var v in values.EnumerateArray())
                        await Catch(() => AttributeService.AddValueAsync(db, admin, attribute.Id, Str(v, "nom") ?? string.Empty, Str(v, "couleur")));
            }
        if (catalogue.TryGetProperty("groupesOptions", out var groups))
            foreach (var g in groups.EnumerateArray())
            {
                // A missing minimum defaults to 0 and a missing maximum to 1.
                var group = await Catch(() => OptionService.CreateGroupAsync(db, admin, Str(g, "nom") ?? string.Empty,
                    Get(g, "minimum", 0), Get(g, "maximum", 1)));
                // As with attributes, the choices of a refused group are dropped.
                if (group == null) continue;
                // Each choice defaults to a supplement of 0, not default, and available when those
                // fields are missing or mistyped.
                if (g.TryGetProperty("choix", out var ch))
                    foreach (var c in ch.EnumerateArray())
                        await Catch(() => OptionService.AddChoiceAsync(db, admin, group.Id, new OptionChoiceInput
                        {
                            Name = Str(c, "nom") ?? string.Empty,
                            Supplement = Get(c, "supplement", 0m),
                            IsDefault = Get(c, "parDefaut", false),
                            IsAvailable = Get(c, "disponible", true)
                        }));
            }
    }

    /// <summary>Runs a catalogue creation; an entry the catalogue service refuses yields null.</summary>
    internal static async Task<T?> Catch<T>(Func<Task<T>> create) where T : class
    {
        // Only CatalogException is swallowed. Any other exception ends ApplyCatalogueAsync and
        // ApplyAsync with it, so no treasury accounts are added.
        try { return await create(); }
        catch (CatalogException) { return null; }
    }

    /// <summary>
    /// Returns the value only for a string property of an object. A number, boolean, null or
    /// missing property gives null, so callers use ?? to keep the current value.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Example: Get(x, "maximum", 1) returns 1 for a missing key, for null, and for "3" written as
    /// a string, because default deserialisation does not read numbers from strings and throws
    /// JsonException. {"maximum": 3} returns 3. A non-object element also gives the fallback.
    /// </summary>
    private static T Get<T>(JsonElement e, string name, T fallback)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return fallback;
        try { return JsonSerializer.Deserialize<T>(v) ?? fallback; }
        catch (JsonException) { return fallback; }
    }

    /// <summary>True when part of the company identity or the logo is missing locally.</summary>
    public static bool NeedsCompanyHydration() =>
        string.IsNullOrWhiteSpace(AppConfig.CompanyName) || string.IsNullOrWhiteSpace(AppConfig.FormeJuridique)
        || string.IsNullOrWhiteSpace(AppConfig.SecteurActivite) || string.IsNullOrWhiteSpace(AppConfig.Adresse)
        || string.IsNullOrWhiteSpace(AppConfig.Telephone) || string.IsNullOrWhiteSpace(AppConfig.Email) || !AppConfig.HasLogo;

    /// <summary>
    /// Complète la fiche de l'entreprise (identité et logo) à partir de la configuration publiée sur le cloud.
    /// Faux quand aucune configuration n'a encore été publiée, qu'elle ne porte pas d'identité ou qu'aucun
    /// utilisateur local n'existe ; les autres sections de la configuration ne sont pas appliquées ici.
    /// </summary>
    public static async Task<bool> TryHydrateCompanyFromCloudAsync(CloudApiClient api, Func<AppDbContext> dbFactory, CancellationToken ct = default)
    {
        // Null means no configuration has been published yet. Parse may throw CloudApiException,
        // which is not caught here.
        var raw = await api.GetConfigurationRawAsync(ct);
        if (raw is null) return false;
        var received = Parse(raw);
        // Parse has already rejected bodies that are too large or unreadable, so only a missing
        // identite section stops here.
        if (!received.Data.TryGetProperty("identite", out var ident)) return false;
        await using var db = dbFactory();
        // The user with the lowest Id acts as admin; with identity-only data, ApplyAsync never
        // reaches the catalogue.
        var admin = await db.Users.OrderBy(u => u.Id).FirstOrDefaultAsync(ct);
        if (admin is null) return false;
        // Rebuilds a document that contains only identite, so ApplyAsync skips every other section
        // while AppConfig.SaveToDatabase still runs.
        using var identityOnly = JsonDocument.Parse("{\"identite\":" + ident.GetRawText() + "}");
        // TenantName is the fallback when the received identity has no nom. The using declaration
        // keeps the document alive until ApplyAsync has completed.
        await ApplyAsync(db, admin, identityOnly.RootElement, CloudInstallation.Current.TenantName);
        return true;
    }

    public static async Task<bool> PublishIfChangedAsync(Func<AppDbContext> dbFactory, CloudApiClient api, bool force = false, CancellationToken ct = default)
    {
        // In formation mode nothing is published, and false is returned without a diagnostic.
        if (AppEnvironment.IsFormation) return false;
        if (string.IsNullOrWhiteSpace(AppConfig.CompanyName))
        {
            CloudSync.AddDiagnostic("Configuration non publiée : la raison sociale de l'entreprise est vide localement.");
            return false;
        }
        // The context exists only while the data is built; finally disposes it even when a query
        // throws.
        var db = dbFactory();
        Dictionary<string, object?> data;
        try { data = await BuildDataAsync(db); }
        finally { if (db != null) await db.DisposeAsync(); }

        // The hash covers data only, not the envelope. Serialising the same sorted lists gives the
        // same text, so an unchanged configuration matches the stored ConfigurationHash.
        var hash = CloudJson.Sha256Hex(CloudJson.Serialize(data));
        // force skips this comparison, so an unchanged configuration is published again.
        if (!force && hash == CloudInstallation.Current.ConfigurationHash) return false;

        // The version is taken before the size check and the upload.
        var version = CloudInstallation.NextSnapshotVersion();
        var body = Envelope(data, version);
        // Same MaxBytes limit that Parse applies, checked on the complete envelope.
        if (Encoding.UTF8.GetByteCount(body) > MaxBytes)
        {
            CloudSync.AddDiagnostic($"Configuration trop volumineuse (plus de {MaxBytes / 1024} Ko) : non publiée. Réduisez la taille du logo.");
            return false;
        }
        // A failed upload returns false before the hash is stored, so the next call sees a
        // difference and tries again.
        if (!await api.PutSnapshotAsync(Kind, body, ct)) return false;
        // Hash, version and publication time are recorded together, and only after the server has
        // accepted the snapshot.
        CloudInstallation.Update(i => { i.ConfigurationHash = hash; i.ConfigurationVersion = version;
            i.ConfigurationPublishedAtUtc = DateTime.UtcNow; });
        return true;
    }
}
