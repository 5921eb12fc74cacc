/*
 * Creates, edits, converts, validates and cancels commercial sales documents (quotes, proformas,
 * delivery notes, invoices) and computes their totals in whole units. CreateDocumentAsync,
 * ConvertDocumentAsync, UpdateDocumentAsync and ValidateDraftAsync each open a nestable
 * transaction, route creation through CreateCoreAsync, commit, then queue invoice archiving and
 * request a catalog sync. CalculateTotals is the only pricing routine: CreateCoreAsync and
 * UpdateDocumentAsync apply it to the real lines, while ConvertDocumentAsync and
 * ComputeGlobalDiscount run it on copies to recover a global discount from a stored net. A draft
 * is never validated in place: a new final document is built from a copy and the draft is deleted.
 * Final invoices are recorded through SaleService.ExecuteSaleTransactionAsync, whose sale supplies
 * their number, and final delivery notes remove stock here.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services;

public static class SalesDocumentService
{
    /// <summary>
    /// Mutates both the document and each line: lines get display order, HT, TVA and TTC, and the
    /// document gets every header total. Math.Round is called without a decimal count, so all
    /// amounts are whole units rounded half away from zero. The stages run in a fixed order: line
    /// discounts, then the global discount, then escompte, then transport and packaging, then the
    /// deposit clamp. Each stage works on the net left by the stage before it.
    /// </summary>
    public static void CalculateTotals(SalesDocument doc, IEnumerable<SalesDocumentLine> lines,
        decimal remiseGlobale = 0m)
    {
        // Materialized once so the three passes below iterate and mutate the same line objects in
        // the same order.
        var lineList = lines.ToList();
        decimal gross = 0m, net = 0m, lineDiscount = 0m;
        for (var i = 0; i < lineList.Count; i++)
        {
            var line = lineList[i];
            // Display order is renumbered 1..n from list position, so the caller's order becomes
            // the stored order.
            line.OrdreAffichage = i + 1;
            var brut = Math.Round(line.Quantite * line.PrixUnitaire, MidpointRounding.AwayFromZero);
            gross += brut;
            // A percentage discount takes priority, and the fixed value is used only when the
            // percentage is zero. Example: 3 × 1 250 gives brut 3 750, and 10 % gives 375, so the
            // line HT is 3 375.
            var discount = line.RemisePourcentage > 0
                ? Math.Round(brut * line.RemisePourcentage / 100m, MidpointRounding.AwayFromZero)
                : Math.Round(line.RemiseValeur, MidpointRounding.AwayFromZero);
            // The clamp stops a fixed discount larger than the line from producing a negative
            // line.
            discount = Math.Clamp(discount, 0m, Math.Max(0m, brut));
            line.TotalLigneHt = Math.Max(0m, brut - discount);
            net += line.TotalLigneHt;
            lineDiscount += discount;
        }

        // The global discount can never exceed the sum of line nets, and a negative input becomes
        // zero.
        var globalDiscount = Math.Clamp(Math.Round(remiseGlobale, MidpointRounding.AwayFromZero), 0m, net);
        var remaining = globalDiscount;
        var remainingNet = net;
        foreach (var line in lineList)
        {
            var oldLineAmount = line.TotalLigneHt;
            var allocated = remainingNet > 0
                ? Math.Clamp(Math.Round(remaining * oldLineAmount / remainingNet, MidpointRounding.AwayFromZero), 0m, oldLineAmount)
                : 0m;
            line.TotalLigneHt = line.TotalLigneHt - allocated;
            // Subtracting the pre-allocation amount keeps remainingNet equal to the sum of the
            // lines not yet visited. On the last line it equals that line's amount, so that line
            // receives the whole remainder.
            remainingNet -= oldLineAmount;
            remaining -= allocated;
        }

        // Net commercial is re-summed from the lines so later stages use the exact post-allocation
        // amounts.
        var calculatedNet = lineList.Sum(l => l.TotalLigneHt);
        doc.MontantBrutHt = gross;
        doc.TotalRemise = lineDiscount + globalDiscount;
        doc.NetCommercialHt = calculatedNet;
        // The rate is clamped and written back. A positive rate overrides any stored fixed
        // escompte. With a zero rate, the stored EscompteHt is kept as a fixed amount and made
        // non-negative. Example: net 3 999 at 2 % gives round(79.98) = 80, so NetFinancierHt is 3
        // 919.
        var tauxEscompte = Math.Clamp(doc.TauxEscompte, 0m, 100m);
        doc.TauxEscompte = tauxEscompte;
        var escompte = tauxEscompte > 0
            ? Math.Round(calculatedNet * tauxEscompte / 100m, MidpointRounding.AwayFromZero)
            : Math.Round(Math.Max(0m, doc.EscompteHt), MidpointRounding.AwayFromZero);
        escompte = Math.Clamp(escompte, 0m, calculatedNet);
        doc.EscompteHt = escompte;
        var productNet = calculatedNet - escompte;
        doc.NetFinancierHt = productNet;

        // Escompte is spread with the same remainder technique, but only to build each line's TVA
        // base. TotalLigneHt keeps the amount after the global discount, while TotalLigneTtc
        // reflects the net after escompte.
        var escompteRemaining = escompte;
        var escompteBaseRemaining = calculatedNet;
        decimal productTva = 0m;
        foreach (var line in lineList)
        {
            var oldLineAmount = line.TotalLigneHt;
            var allocated = escompte > 0 && escompteBaseRemaining > 0
                ? Math.Clamp(Math.Round(escompteRemaining * oldLineAmount / escompteBaseRemaining, MidpointRounding.AwayFromZero), 0m, oldLineAmount)
                : 0m;
            escompteBaseRemaining -= oldLineAmount;
            escompteRemaining -= allocated;
            var lineNet = oldLineAmount - allocated;
            // Example: a line HT of 3 999 carrying the whole 80 escompte gives a base of 3 919. At
            // 18 %, the TVA is round(705.42) = 705 and the TTC is 4 624.
            line.TotalLigneTva = Math.Round(lineNet * line.TauxTva / 100m, MidpointRounding.AwayFromZero);
            line.TotalLigneTtc = lineNet + line.TotalLigneTva;
            productTva += line.TotalLigneTva;
        }

        // Transport fees and their rate are zeroed when the delivery terms exclude them, before
        // the rounding below.
        if (!DeliveryConditions.AllowsTransportFees(doc.ConditionsLivraison))
        {
            doc.FraisTransportHt = 0m;
            doc.TauxTvaTransport = 0m;
        }
        doc.FraisTransportHt = Math.Max(0m, Math.Round(doc.FraisTransportHt, MidpointRounding.AwayFromZero));
        // Transport under 'Port débours' carries no TVA whatever the stored rate. Otherwise the
        // rate is clamped to 0–100.
        doc.TauxTvaTransport = string.Equals(doc.ConditionsLivraison, "Port débours", StringComparison.OrdinalIgnoreCase)
            ? 0m
            : Math.Clamp(doc.TauxTvaTransport, 0m, 100m);
        doc.FraisTransportTva = Math.Round(doc.FraisTransportHt * doc.TauxTvaTransport / 100m, MidpointRounding.AwayFromZero);
        doc.FraisTransportTtc = doc.FraisTransportHt + doc.FraisTransportTva;

        doc.EmballagesHt = Math.Max(0m, Math.Round(doc.EmballagesHt, MidpointRounding.AwayFromZero));
        // Returnable packaging (EmballagesConsignes) is charged without TVA.
        doc.TauxTvaEmballages = doc.EmballagesConsignes ? 0m : Math.Clamp(doc.TauxTvaEmballages, 0m, 100m);
        doc.EmballagesTva = Math.Round(doc.EmballagesHt * doc.TauxTvaEmballages / 100m, MidpointRounding.AwayFromZero);
        doc.AutresTaxes = Math.Max(0m, Math.Round(doc.AutresTaxes, MidpointRounding.AwayFromZero));
        // TotalHt uses the net after escompte. Other taxes are added only to the TTC and carry no
        // TVA of their own.
        doc.TotalHt = productNet + doc.FraisTransportHt + doc.EmballagesHt;
        doc.TotalTva = productTva + doc.FraisTransportTva + doc.EmballagesTva;
        doc.TotalTtc = doc.TotalHt + doc.TotalTva + doc.AutresTaxes;
        // The deposit already paid is capped at the document total, so the balance left to collect
        // cannot be negative.
        doc.AcompteVerse = Math.Clamp(Math.Round(doc.AcompteVerse, MidpointRounding.AwayFromZero), 0m, doc.TotalTtc);
    }

    /// <summary>
    /// Creates one document inside a nestable transaction. If CreateCoreAsync throws, the commit is
    /// skipped and the transaction is only disposed. Archiving and the catalog sync request run
    /// after the commit, so they never run for a failed creation.
    /// </summary>
    public static async Task<SalesDocument> CreateDocumentAsync(AppDbContext db, SalesDocument document,
        List<SalesDocumentLine> lines, User currentUser, bool isDraft, decimal remiseGlobale = 0m,
        bool paymentReceived = false)
    {
        var tx = await db.Database.BeginNestableTransactionAsync();
        try
        {
            var result = await CreateCoreAsync(db, document, lines, currentUser, isDraft, remiseGlobale, paymentReceived);
            await tx.CommitAsync();
            await ArchiveInvoiceAsync(db, result);
            Cloud.CloudSync.RequestCatalogSync();
            return result;
        }
        finally
        {
            if (tx != null)
                await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Conversion en cascade devis → proforma → bon de livraison → facture,
    /// en conservant les articles, les totaux, les conditions commerciales.
    /// </summary>
    public static async Task<SalesDocument> ConvertDocumentAsync(AppDbContext db, int sourceDocumentId,
        string targetType, User currentUser, bool paymentReceived = false)
    {
        // Loading the source, computing the discount and creating the copy all share this
        // transaction. The allowed source and target pairs are checked later in CreateCoreAsync
        // through SourceDocumentId.
        var tx = await db.Database.BeginNestableTransactionAsync();
        try
        {
            var source = await db.SalesDocuments.Include(d => d.Lines)
                .FirstOrDefaultAsync(d => d.Id == sourceDocumentId)
                ?? throw new InvalidOperationException("Document source introuvable.");
            // An empty or unrecognized payment mode on the source falls back to 'Espèces', so the
            // copy always holds a value from PaymentMethods.All.
            var paymentMode = string.IsNullOrWhiteSpace(source.ModeReglement) || !PaymentMethods.All.Contains(source.ModeReglement)
                ? "Espèces" : source.ModeReglement;
            // Delivery notes get no due date. Other targets keep the source's due date or get a
            // default from CustomerDueDateService. When the source is itself a delivery note, its
            // number becomes the delivery-note reference; otherwise the source's reference is
            // carried over.
            var document = new SalesDocument
            {
                TypeDocument = targetType,
                DateEmission = DateTime.Now,
                DateEcheance = targetType == "Bon de livraison"
                    ? null : source.DateEcheance ?? CustomerDueDateService.DefaultDueDate(DateTime.Today, source.Customer),
                CustomerId = source.CustomerId,
                NomClient = source.NomClient,
                CommercialId = source.CommercialId,
                NomCommercial = source.NomCommercial,
                ReferenceExterne = source.ReferenceExterne,
                ModeReglement = paymentMode,
                ConditionsPaiement = source.ConditionsPaiement,
                ConditionsLivraison = source.ConditionsLivraison,
                ReferenceBonLivraison = source.TypeDocument == "Bon de livraison"
                    ? source.Numero : source.ReferenceBonLivraison,
                TauxEscompte = source.TauxEscompte,
                EscompteHt = source.EscompteHt,
                FraisTransportHt = source.FraisTransportHt,
                TauxTvaTransport = source.TauxTvaTransport,
                EmballagesHt = source.EmballagesHt,
                EmballagesConsignes = source.EmballagesConsignes,
                TauxTvaEmballages = source.TauxTvaEmballages,
                AutresTaxes = source.AutresTaxes,
                AcompteVerse = source.AcompteVerse,
                MentionExonerationTva = source.MentionExonerationTva,
                NotesClient = source.NotesClient,
                NotesInternes = "Converti depuis " + source.Numero + ".",
                SourceDocumentId = source.Id
            };
            // Only input fields are copied, in display order. All computed totals are rebuilt by
            // CreateCoreAsync.
            var convertedLines = source.Lines
                .OrderBy(l => l.OrdreAffichage)
                .Select(l => new SalesDocumentLine
                {
                    ProductId = l.ProductId,
                    VariantId = l.VariantId,
                    Description = l.Description,
                    Details = l.Details,
                    Quantite = l.Quantite,
                    PrixUnitaire = l.PrixUnitaire,
                    RemiseValeur = l.RemiseValeur,
                    RemisePourcentage = l.RemisePourcentage,
                    TauxTva = l.TauxTva
                })
                .ToList();
            // The global discount is recovered rather than read. Totals are computed on a scratch
            // document with no global discount, and the gap to the source's net commercial is the
            // discount to re-apply. Example: the copied lines total 5 000 and the source net is 3
            // 999, so 1 001 is passed on.
            var calc = new SalesDocument();
            CalculateTotals(calc, convertedLines, 0m);
            // When NetCommercialHt is not positive, it is rebuilt from TotalHt by removing
            // transport and packaging and adding back the escompte. This inverts how
            // CalculateTotals forms TotalHt.
            var sourceLineNet = source.NetCommercialHt > 0 ? source.NetCommercialHt : Math.Max(0m, source.TotalHt - source.FraisTransportHt - source.EmballagesHt + source.EscompteHt);
            var globalDiscount = Math.Max(0m, calc.NetCommercialHt - sourceLineNet);
            // The copy is always created as final (isDraft false). Numbering, status and, for
            // delivery notes and invoices, stock or sale recording therefore all happen now.
            var created = await CreateCoreAsync(db, document, convertedLines, currentUser, false, globalDiscount, paymentReceived);
            await tx.CommitAsync();
            await ArchiveInvoiceAsync(db, created);
            Cloud.CloudSync.RequestCatalogSync();
            return created;
        }
        finally
        {
            if (tx != null)
                await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Applies the same recovery as ConvertDocumentAsync to a document already in memory. Lines are
    /// copied first so that CalculateTotals does not overwrite the stored lines' order and totals.
    /// A document without lines yields zero, and the result is never negative.
    /// </summary>
    public static decimal ComputeGlobalDiscount(SalesDocument doc)
    {
        if (doc.Lines == null || doc.Lines.Count == 0)
            return 0m;
        var lineList = doc.Lines
            .OrderBy(l => l.OrdreAffichage)
            .Select(l => new SalesDocumentLine
            {
                ProductId = l.ProductId,
                VariantId = l.VariantId,
                Description = l.Description,
                Details = l.Details,
                Quantite = l.Quantite,
                PrixUnitaire = l.PrixUnitaire,
                RemiseValeur = l.RemiseValeur,
                RemisePourcentage = l.RemisePourcentage,
                TauxTva = l.TauxTva
            })
            .ToList();
        var calc = new SalesDocument();
        CalculateTotals(calc, lineList, 0m);
        var realNet = doc.NetCommercialHt > 0
            ? doc.NetCommercialHt
            : Math.Max(0m, doc.TotalHt - doc.FraisTransportHt - doc.EmballagesHt + doc.EscompteHt);
        return Math.Max(0m, calc.NetCommercialHt - realNet);
    }

    /// <summary>
    /// Edits a document in place by replacing its header fields and all of its lines, then
    /// optionally validates it. Checks run in order: user rights, existence, CanEdit, no non-draft
    /// child, then line and discount rules. With validateNow on a draft, the returned document is a
    /// new one and the edited draft is deleted.
    /// </summary>
    public static async Task<SalesDocument> UpdateDocumentAsync(AppDbContext db, int documentId,
        SalesDocument updated, List<SalesDocumentLine> lines, User currentUser,
        bool validateNow = false, decimal remiseGlobale = 0m, bool paymentReceived = false)
    {
        // await using disposes the transaction on every exit, and the only commit comes after all
        // edits and the optional validation.
        await using var tx = await db.Database.BeginNestableTransactionAsync();
        if (!currentUser.Actif || (currentUser.Role != "Administrateur" && !currentUser.CanCreateSales))
            throw new UnauthorizedAccessException("Vous n'avez pas la permission de modifier un document commercial.");
        var existing = await db.SalesDocuments.Include(d => d.Lines).FirstOrDefaultAsync(d => d.Id == documentId)
            ?? throw new InvalidOperationException("Document commercial introuvable.");
        if (!existing.CanEdit)
            throw new InvalidOperationException("Ce document est validé, converti ou clôturé et ne peut plus être modifié.");
        if (await db.SalesDocuments.AnyAsync(d => d.SourceDocumentId == existing.Id && !d.EstBrouillon))
            throw new InvalidOperationException("Ce document a déjà été converti et ne peut plus être modifié.");
        if (lines == null || lines.Count == 0)
            throw new InvalidOperationException("Le document commercial doit contenir au moins une ligne.");
        // These are the same line rules as in CreateCoreAsync: positive quantity, non-negative
        // price and fixed discount, TVA and percentage within 0–100, and a non-blank description.
        if (lines.Any(l => l.Quantite <= 0 || l.PrixUnitaire < 0 || l.TauxTva < 0 || l.TauxTva > 100
            || l.RemisePourcentage < 0 || l.RemisePourcentage > 100 || l.RemiseValeur < 0
            || string.IsNullOrWhiteSpace(l.Description)))
        {
            throw new InvalidOperationException("Vérifiez la désignation, les quantités, les prix, la TVA et les remises des lignes.");
        }
        if (remiseGlobale < 0) throw new InvalidOperationException("La remise globale ne peut pas être négative.");
        var customer = updated.CustomerId.HasValue ? await db.Customers.FindAsync(updated.CustomerId.Value) : null;
        if (updated.CustomerId.HasValue && customer == null)
            throw new InvalidOperationException("Client introuvable.");
        // The salesperson's name comes from the user record when that user is found; otherwise the
        // supplied name is kept. A missing CommercialId clears the name.
        var commercialName = updated.CommercialId.HasValue
            ? (await db.Users.FindAsync(updated.CommercialId.Value))?.Nom ?? updated.NomCommercial : null;
        // Product sellability is enforced only for documents that are already final or are being
        // validated now. Drafts may keep lines for archived or unsellable products.
        var isFinal = !existing.EstBrouillon | validateNow;
        foreach (var line in lines.Where(l => l.ProductId.HasValue))
        {
            var product = await db.Products.FindAsync(line.ProductId!.Value)
                ?? throw new InvalidOperationException($"L'article « {line.Description} » n'existe plus.");
            if (isFinal && (!product.CanBeSold || product.IsArchived))
                throw new InvalidOperationException($"L'article « {product.Name} » n'est plus proposé à la vente.");
        }

        existing.DateEmission = updated.DateEmission;
        // Delivery notes never carry a due date. An unnamed customer without a record is stored as
        // 'Client comptant'.
        existing.DateEcheance = existing.TypeDocument == "Bon de livraison" ? null : updated.DateEcheance;
        existing.CustomerId = updated.CustomerId;
        existing.NomClient = customer?.Nom ?? (string.IsNullOrWhiteSpace(updated.NomClient) ? "Client comptant" : updated.NomClient.Trim());
        existing.ReferenceExterne = string.IsNullOrWhiteSpace(updated.ReferenceExterne) ? null : updated.ReferenceExterne.Trim();
        existing.CommercialId = updated.CommercialId;
        existing.NomCommercial = commercialName;
        existing.ModeReglement = updated.ModeReglement;
        existing.ConditionsPaiement = updated.ConditionsPaiement;
        existing.ConditionsLivraison = updated.ConditionsLivraison;
        // A blank reference keeps the existing one rather than clearing it, unlike the other
        // optional text fields.
        existing.ReferenceBonLivraison = string.IsNullOrWhiteSpace(updated.ReferenceBonLivraison)
            ? existing.ReferenceBonLivraison : updated.ReferenceBonLivraison.Trim();
        existing.TauxEscompte = updated.TauxEscompte;
        existing.EscompteHt = updated.EscompteHt;
        existing.FraisTransportHt = updated.FraisTransportHt;
        existing.TauxTvaTransport = updated.TauxTvaTransport;
        existing.EmballagesHt = updated.EmballagesHt;
        existing.EmballagesConsignes = updated.EmballagesConsignes;
        existing.TauxTvaEmballages = updated.TauxTvaEmballages;
        existing.AutresTaxes = updated.AutresTaxes;
        existing.AcompteVerse = updated.AcompteVerse;
        existing.MentionExonerationTva = string.IsNullOrWhiteSpace(updated.MentionExonerationTva)
            ? null : updated.MentionExonerationTva.Trim();
        existing.NotesClient = string.IsNullOrWhiteSpace(updated.NotesClient) ? null : updated.NotesClient.Trim();
        existing.NotesInternes = string.IsNullOrWhiteSpace(updated.NotesInternes) ? null : updated.NotesInternes.Trim();
        existing.DerniereModification = DateTime.Now;
        existing.DocumentSnapshotJson = null;

        // Old lines are deleted and rebuilt from the input rather than matched, so every edit
        // produces new line entities.
        var oldLines = existing.Lines.ToList();
        if (oldLines.Count > 0)
        {
            db.SalesDocumentLines.RemoveRange(oldLines);
            existing.Lines.Clear();
        }
        var newLines = lines.Select(l => new SalesDocumentLine
        {
            SalesDocumentId = existing.Id,
            ProductId = l.ProductId,
            VariantId = l.VariantId,
            Description = l.Description,
            Details = l.Details,
            Quantite = l.Quantite,
            PrixUnitaire = l.PrixUnitaire,
            RemiseValeur = l.RemiseValeur,
            RemisePourcentage = l.RemisePourcentage,
            TauxTva = l.TauxTva
        }).ToList();
        // Totals are computed on the new lines before they are attached, and all header totals of
        // existing are overwritten.
        CalculateTotals(existing, newLines, remiseGlobale);
        foreach (var line in newLines)
            existing.Lines.Add(line);

        // The edit is saved and logged before validation runs. Both steps stay inside the same
        // transaction.
        await db.SaveChangesAsync();
        AuditService.Log("Ventes", "SALES_DOC_UPDATED",
            $"Document commercial modifié : {existing.TypeDocument} {existing.Numero} ({existing.ClientAffiche}, {AppConfig.FormatAmount(existing.TotalTtc)})",
            "SalesDocument", existing.Id.ToString(), null, currentUser, db);
        var result = existing;
        // ValidateDraftCoreAsync copies the just-saved draft into a new final document and deletes
        // the draft, so result then refers to the new document. The caller's remiseGlobale is
        // passed directly instead of being recovered.
        if (validateNow && existing.EstBrouillon)
        {
            result = await ValidateDraftCoreAsync(db, existing, currentUser, paymentReceived, remiseGlobale);
        }
        await tx.CommitAsync();
        await ArchiveInvoiceAsync(db, result);
        Cloud.CloudSync.RequestCatalogSync();
        return result;
    }

    /// <summary>
    /// Promotes a stored draft by creating its final copy. No discount argument is given, so the
    /// global discount is rebuilt from the draft's stored net with ComputeGlobalDiscount. User
    /// rights and product checks happen in CreateCoreAsync.
    /// </summary>
    public static async Task<SalesDocument> ValidateDraftAsync(AppDbContext db, int draftId,
        User currentUser, bool paymentReceived = false)
    {
        await using var tx = await db.Database.BeginNestableTransactionAsync();
        var draft = await db.SalesDocuments.Include(d => d.Lines).FirstOrDefaultAsync(d => d.Id == draftId)
            ?? throw new InvalidOperationException("Brouillon introuvable.");
        if (!draft.EstBrouillon)
            throw new InvalidOperationException("Ce document est déjà validé.");

        var globalDiscount = ComputeGlobalDiscount(draft);
        var result = await ValidateDraftCoreAsync(db, draft, currentUser, paymentReceived, globalDiscount);
        await tx.CommitAsync();
        await ArchiveInvoiceAsync(db, result);
        Cloud.CloudSync.RequestCatalogSync();
        return result;
    }

    /// <summary>
    /// Copies the draft's header and input line fields into a new unsaved document dated now, and
    /// creates it as final. The draft's number is not reused; CreateCoreAsync or the sale assigns a
    /// new one. SourceDocumentId is copied so conversion rules are checked against the original
    /// source, and the draft does not count as a non-draft child. The draft is removed only after
    /// creation has succeeded.
    /// </summary>
    private static async Task<SalesDocument> ValidateDraftCoreAsync(AppDbContext db, SalesDocument draft,
        User currentUser, bool paymentReceived, decimal globalDiscount)
    {
        var paymentMode = string.IsNullOrWhiteSpace(draft.ModeReglement) || !PaymentMethods.All.Contains(draft.ModeReglement)
            ? "Espèces" : draft.ModeReglement;
        var document = new SalesDocument
        {
            TypeDocument = draft.TypeDocument,
            DateEmission = DateTime.Now,
            DateEcheance = draft.DateEcheance, CustomerId = draft.CustomerId, NomClient = draft.NomClient,
            CommercialId = draft.CommercialId, NomCommercial = draft.NomCommercial, ReferenceExterne = draft.ReferenceExterne,
            ModeReglement = paymentMode, ConditionsPaiement = draft.ConditionsPaiement,
            ConditionsLivraison = draft.ConditionsLivraison, ReferenceBonLivraison = draft.ReferenceBonLivraison,
            TauxEscompte = draft.TauxEscompte, EscompteHt = draft.EscompteHt,
            FraisTransportHt = draft.FraisTransportHt, TauxTvaTransport = draft.TauxTvaTransport,
            EmballagesHt = draft.EmballagesHt, EmballagesConsignes = draft.EmballagesConsignes,
            TauxTvaEmballages = draft.TauxTvaEmballages, AutresTaxes = draft.AutresTaxes,
            AcompteVerse = draft.AcompteVerse, MentionExonerationTva = draft.MentionExonerationTva,
            NotesClient = draft.NotesClient, NotesInternes = draft.NotesInternes,
            SourceDocumentId = draft.SourceDocumentId, SourceDocumentNumero = draft.SourceDocumentNumero
        };
        var lines = draft.Lines.OrderBy(l => l.OrdreAffichage)
            .Select(l => new SalesDocumentLine
            {
                ProductId = l.ProductId,
                VariantId = l.VariantId,
                Description = l.Description,
                Details = l.Details,
                Quantite = l.Quantite,
                PrixUnitaire = l.PrixUnitaire,
                RemiseValeur = l.RemiseValeur,
                RemisePourcentage = l.RemisePourcentage,
                TauxTva = l.TauxTva
            })
            .ToList();
        var created = await CreateCoreAsync(db, document, lines, currentUser, false, globalDiscount, paymentReceived);
        db.SalesDocuments.Remove(draft);
        await db.SaveChangesAsync();
        return created;
    }

    /// <summary>
    /// Deletes a draft outright; validated documents go through cancellation instead. No
    /// transaction is opened here, and a single SaveChangesAsync carries the removal.
    /// </summary>
    public static async Task DeleteDraftAsync(AppDbContext db, int draftId, User currentUser)
    {
        if (!currentUser.Actif || (currentUser.Role != "Administrateur" && !currentUser.CanCreateSales))
            throw new UnauthorizedAccessException("Vous n'avez pas la permission de supprimer un brouillon.");
        var draft = await db.SalesDocuments.Include(d => d.Lines).FirstOrDefaultAsync(d => d.Id == draftId)
            ?? throw new InvalidOperationException("Brouillon introuvable.");
        if (!draft.EstBrouillon) throw new InvalidOperationException("Seul un brouillon peut être supprimé.");
        db.SalesDocuments.Remove(draft);
        await db.SaveChangesAsync();
        Cloud.CloudSync.RequestCatalogSync();
    }

    /// <summary>
    /// Marks an unconverted quote as 'Refusé' or an unconverted proforma as 'Annulée', and
    /// CreateCoreAsync then refuses either status as a conversion source. Drafts, other types,
    /// closed or converted documents and documents with a non-draft child are rejected.
    /// </summary>
    public static async Task CancelCommercialDocumentAsync(AppDbContext db, int documentId, User currentUser)
    {
        if (!currentUser.Actif || (currentUser.Role != "Administrateur" && !currentUser.CanCreateSales))
            throw new UnauthorizedAccessException("Vous n'avez pas la permission de modifier ce document.");
        var doc = await db.SalesDocuments.FirstOrDefaultAsync(d => d.Id == documentId)
            ?? throw new InvalidOperationException("Document introuvable.");
        if (doc.EstBrouillon) throw new InvalidOperationException("Supprimez directement le brouillon au lieu de l'annuler.");
        if (doc.TypeDocument != "Devis" && doc.TypeDocument != "Facture proforma")
            throw new InvalidOperationException("Seuls les devis et factures proforma non convertis peuvent être refusés ou annulés.");
        if (doc.IsClosedOrConverted || await db.SalesDocuments.AnyAsync(d => d.SourceDocumentId == doc.Id && !d.EstBrouillon))
            throw new InvalidOperationException("Ce document a déjà été converti ou clôturé.");
        doc.Statut = doc.TypeDocument == "Devis" ? "Refusé" : "Annulée";
        doc.DerniereModification = DateTime.Now;
        await db.SaveChangesAsync();
        Cloud.CloudSync.RequestCatalogSync();
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Archiving is queued only for a validated
    /// sales invoice, and only when the context has no open transaction, so nothing is queued
    /// inside an enclosing transaction. The sale is looked up among entities already tracked by
    /// this context, using the invoice number that CreateCoreAsync copies from the sale.
    /// </summary>
    private static Task ArchiveInvoiceAsync(AppDbContext db, SalesDocument doc)
    {
        if (db.Database.CurrentTransaction == null && !doc.EstBrouillon && doc.TypeDocument == "Facture de vente")
        {
            var sale = db.Sales.Local.FirstOrDefault(s => s.Numero == doc.Numero);
            if (sale != null)
                SaleService.QueueArchive(sale);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Validates, prices, numbers and saves one new document; every creation path in this class
    /// goes through it. Drafts are only priced and numbered, while final invoices are recorded as a
    /// sale and final delivery notes remove stock. It saves more than once, and each caller in this
    /// class wraps it in a transaction and commits afterwards.
    /// </summary>
    private static async Task<SalesDocument> CreateCoreAsync(AppDbContext db, SalesDocument document,
        List<SalesDocumentLine> lines, User currentUser, bool isDraft, decimal remiseGlobale, bool paymentReceived)
    {
        if (!currentUser.Actif || (currentUser.Role != "Administrateur" && !currentUser.CanCreateSales))
            throw new UnauthorizedAccessException("Vous n'avez pas la permission de créer un document commercial.");
        if (!SalesDocumentType.All.Contains(document.TypeDocument))
            throw new InvalidOperationException("Type de document inconnu.");
        // A non-zero Id means an already persisted entity, and only new documents are accepted.
        if (document.Id != 0)
            throw new InvalidOperationException("Ce document est déjà enregistré.");
        if (lines == null || lines.Count == 0)
            throw new InvalidOperationException("Le document commercial doit contenir au moins une ligne.");
        // Credit notes are refused here and must come from the return workflow named in the
        // message.
        if (document.TypeDocument == "Avoir")
            throw new InvalidOperationException("Créez l'avoir depuis Retour / Avoir pour le rattacher à la facture et à son règlement.");
        if (lines.Any(l => l.Quantite <= 0 || l.PrixUnitaire < 0 || l.TauxTva < 0 || l.TauxTva > 100
            || l.RemisePourcentage < 0 || l.RemisePourcentage > 100 || l.RemiseValeur < 0
            || string.IsNullOrWhiteSpace(l.Description)))
        {
            throw new InvalidOperationException("Vérifiez la désignation, les quantités, les prix, la TVA et les remises des lignes.");
        }
        if (remiseGlobale < 0) throw new InvalidOperationException("La remise globale ne peut pas être négative.");

        SalesDocument? source = null;
        if (document.SourceDocumentId.HasValue)
        {
            source = await db.SalesDocuments.Include(d => d.Lines)
                .FirstOrDefaultAsync(d => d.Id == document.SourceDocumentId.Value);
            // A source is accepted only once. It is refused if it is cancelled or refused, marked
            // converted, or already has a non-draft child.
            if (source == null || source.EstBrouillon || source.Statut == "Annulée" || source.Statut == "Refusé" || source.Statut == "Converti" || source.Statut == "Convertie"
                || await db.SalesDocuments.AnyAsync(d => d.SourceDocumentId == source.Id && !d.EstBrouillon))
                throw new InvalidOperationException("Ce document source ne peut plus être converti.");
            // Conversions only move forward: quote to proforma, delivery note or invoice; proforma
            // to delivery note or invoice; delivery note to invoice. Any other pair, including a
            // same-type copy, is refused.
            var conversionAllowed = (source.TypeDocument == "Devis"
                    && (document.TypeDocument == "Facture proforma" || document.TypeDocument == "Bon de livraison" || document.TypeDocument == "Facture de vente"))
                || (source.TypeDocument == "Facture proforma" && (document.TypeDocument == "Bon de livraison" || document.TypeDocument == "Facture de vente"))
                || (source.TypeDocument == "Bon de livraison" && document.TypeDocument == "Facture de vente");
            if (!conversionAllowed)
                throw new InvalidOperationException("Cette conversion de document n'est pas autorisée.");
            document.SourceDocumentNumero = source.Numero;
        }

        var customer = document.CustomerId.HasValue ? await db.Customers.FindAsync(document.CustomerId.Value) : null;
        if (document.CustomerId.HasValue && customer == null)
            throw new InvalidOperationException("Client introuvable.");
        // A found customer's name overrides the typed name. With no customer record, a blank name
        // becomes 'Client comptant'.
        document.NomClient = customer?.Nom ?? (string.IsNullOrWhiteSpace(document.NomClient) ? "Client comptant" : document.NomClient);
        if (document.CommercialId.HasValue)
            document.NomCommercial = (await db.Users.FindAsync(document.CommercialId.Value))?.Nom ?? document.NomCommercial;

        // Totals are computed before the product checks because the invoice path below reads each
        // line's TotalLigneTtc and TotalLigneTva.
        CalculateTotals(document, lines, remiseGlobale);

        // Products are keyed by the line object itself, so later steps find a line's product
        // without another query.
        var products = new Dictionary<SalesDocumentLine, Product>();
        foreach (var line in lines.Where(l => l.ProductId.HasValue))
        {
            var product = await db.Products.FindAsync(line.ProductId!.Value)
                ?? throw new InvalidOperationException($"L'article « {line.Description} » n'existe plus.");
            if (!isDraft && (!product.CanBeSold || product.IsArchived))
                throw new InvalidOperationException($"L'article « {product.Name} » n'est plus proposé à la vente.");
            products[line] = product;
            // For final invoices and delivery notes, the variant is resolved and its id stored on
            // the line, so a line with no VariantId gets whatever VariantService.ResolveAsync
            // returns. Serial-tracked products are refused, and the message points to the flow
            // that selects serial numbers.
            if (!isDraft && (document.TypeDocument == "Facture de vente"
                    || document.TypeDocument == "Bon de livraison"))
            {
                var variant = await Mon_Gestionnaire_Pro.Services.Catalog.VariantService
                    .ResolveAsync(db, product, line.VariantId);
                if (variant.IsArchived)
                    throw new InvalidOperationException("La variante sélectionnée est archivée.");
                line.VariantId = variant.Id;
                if (product.TracksSerialNumbers)
                    throw new InvalidOperationException(
                        $"Pour « {product.Name} », utilisez Nouvelle vente / Mode caisse afin de sélectionner les numéros de série.");
            }
        }

        document.EstBrouillon = isDraft;
        // Statuses for non-invoice documents are 'Envoyé' for a quote, 'Envoyée' for a proforma
        // and 'Livré' for a delivery note. Invoices start as 'Validée' and may become 'Payée'
        // below.
        document.Statut = isDraft ? "Brouillon" : document.TypeDocument switch
        {
            "Devis" => "Envoyé",
            "Facture proforma" => "Envoyée",
            "Bon de livraison" => "Livré",
            _ => "Validée"
        };
        // Origin data is captured once and stored on the document. Its DeviceCode also feeds draft
        // numbering.
        var origin = DocumentNumberingService.CaptureOrigin(db, currentUser.Id);
        document.CreeParUserId = currentUser.Id;
        document.DateCreation = DateTime.Now;
        document.DerniereModification = DateTime.Now;
        // A caller-supplied uid is kept. For invoices it is later replaced by the sale's uid.
        if (string.IsNullOrWhiteSpace(document.DocumentUid))
            document.DocumentUid = Guid.NewGuid().ToString("D");
        document.OriginDeviceCode = origin.DeviceCode;
        document.OriginDeviceId = origin.DeviceId;
        document.OriginDeviceName = origin.DeviceName;
        document.CreatedByUserName = origin.UserName;
        document.CreatedAtUtc = origin.CreatedAtUtc;

        // Final invoices and delivery notes cannot be dated inside a locked accounting period.
        if (!isDraft && (document.TypeDocument == "Facture de vente" || document.TypeDocument == "Bon de livraison"))
            AccountingService.AssertDateNotLocked(document.DateEmission, db);

        if (!isDraft && document.TypeDocument == "Facture de vente")
        {
            // La facture validée passe par la même transaction que les ventes :
            // stock, N° de série, mouvements, trésorerie et catalogue sont tous
            // liés. Les lignes libres peuvent rester sur un devis ou brouillon,
            // mais ce statut ne peut plus être utilisé pour contourner le stock.
            if (lines.Any(l => !l.ProductId.HasValue))
                throw new InvalidOperationException("Pour valider la facture, rattachez chaque ligne à un article ou service du catalogue. Les lignes libres restent disponibles en devis et brouillon.");
            // A credit invoice needs an identified customer who is not a walk-in customer. With
            // paymentReceived, any customer is allowed, but the payment mode must be valid.
            if (!paymentReceived && (customer == null || customer.IsClientComptant))
                throw new InvalidOperationException(
                    "Sélectionnez un client identifié pour une facture à crédit, ou confirmez le règlement reçu.");
            if (paymentReceived && !PaymentMethods.All.Contains(document.ModeReglement))
                throw new InvalidOperationException("Sélectionnez un mode de règlement valide.");
            if (customer is { IsEntreprise: true } && string.IsNullOrWhiteSpace(customer.Ncc))
                throw new InvalidOperationException(
                    $"Renseignez le N° de compte contribuable (NCC) de l'entreprise « {customer.Nom} » dans sa fiche client avant de valider la facture.");
            // The session is resolved even without a payment. It is required only when a payment
            // is recorded and the configuration demands an open session.
            var activeSession = await CashRegisterService.ResolveActiveSessionAsync(db);
            if (paymentReceived && AppConfig.RequireOpenSessionToSell && activeSession == null)
                throw new InvalidOperationException("Ouvrez une session de caisse avant d'enregistrer un règlement.");
            if (!currentUser.Actif)
                throw new UnauthorizedAccessException("Votre compte utilisateur est désactivé.");
            // Sale lines are expressed in TTC. RemiseLigneTTC is the gap between the undiscounted
            // TTC and the final line TTC, so it absorbs line, global and escompte reductions.
            // Example: 3 × 1 250 at 18 % gives a gross TTC of 4 425. With 10 % off, the line is 3
            // 375 HT plus round(607.5) = 608 TVA, a TTC of 3 983, so the discount is 442.
            var saleLines = lines.Select(l => new SaleLineInput
            {
                ProductId = l.ProductId!.Value,
                VariantId = l.VariantId,
                ProductName = l.Description,
                Reference = products[l].Reference,
                Quantite = l.Quantite,
                PrixUnitaireTTC = Math.Round(l.PrixUnitaire * (1m + l.TauxTva / 100m), MidpointRounding.AwayFromZero),
                CoutAchatUnitaire = products[l].PrixAchat,
                TauxTva = l.TauxTva,
                RemiseLigneTTC = Math.Max(0m,
                    Math.Round(l.Quantite * l.PrixUnitaire * (1m + l.TauxTva / 100m), MidpointRounding.AwayFromZero) - l.TotalLigneTtc),
                NetFinalHT = l.TotalLigneTtc - l.TotalLigneTva,
                NetFinalTVA = l.TotalLigneTva,
                NetFinalTTC = l.TotalLigneTtc
            }).ToList();
            if (currentUser.Role == "Vendeur")
                SaleService.EnsureSellerDiscountAllowed(saleLines, AppConfig.MaxSellerDiscountPercentage);
            // Only the balance after the deposit is collected, as one payment in the document's
            // mode. Example: a TTC of 10 000 with a 3 000 deposit and payment received gives one 7
            // 000 payment and paidAmount 10 000, so the status is 'Payée'. Without payment,
            // paidAmount is 3 000 and the status stays 'Validée'.
            var amountToReceive = Math.Max(0m, document.TotalTtc - document.AcompteVerse);
            var payments = paymentReceived && amountToReceive > 0
                ? new List<SalePaymentInput>
                {
                    new() { Mode = document.ModeReglement, Montant = amountToReceive }
                }
                : new List<SalePaymentInput>();
            var paid = payments.Sum(p => p.Montant);
            var paidAmount = Math.Min(document.TotalTtc, document.AcompteVerse + paid);
            // An invoice created from a delivery note always refers to it, even when the caller
            // left the reference blank.
            if (source?.TypeDocument == "Bon de livraison" && string.IsNullOrWhiteSpace(document.ReferenceBonLivraison))
                document.ReferenceBonLivraison = source.Numero;

            var invoiceExtras = new SaleService.SaleInvoiceExtras
            {
                ConditionsLivraison = document.ConditionsLivraison,
                ReferenceBonCommande = document.ReferenceExterne,
                ReferenceBonLivraison = document.ReferenceBonLivraison,
                TauxEscompte = document.TauxEscompte,
                EscompteHT = document.EscompteHt,
                FraisTransportHT = document.FraisTransportHt,
                TauxTvaTransport = document.TauxTvaTransport,
                FraisTransportTVA = document.FraisTransportTva,
                FraisTransportTTC = document.FraisTransportTtc,
                EmballagesHT = document.EmballagesHt,
                EmballagesConsignes = document.EmballagesConsignes,
                TauxTvaEmballages = document.TauxTvaEmballages,
                EmballagesTVA = document.EmballagesTva,
                AutresTaxes = document.AutresTaxes,
                AcompteVerse = document.AcompteVerse,
                MentionExonerationTva = document.MentionExonerationTva
            };
            // The sale supplies the invoice's number and uid. The delivery-note id is passed only
            // when the source is a delivery note. The seller is the assigned salesperson, or the
            // current user when none is set.
            var sale = await SaleService.ExecuteSaleTransactionAsync(
                saleLines, payments, customer, document.DateEmission,
                document.TotalTtc, document.TotalHt, document.TotalTva,
                saleLines.Sum(l => l.RemiseLigneTTC), paidAmount, paid, 0m,
                document.CommercialId ?? currentUser.Id,
                activeSession?.Id, false, db, source?.TypeDocument == "Bon de livraison" ? source.Id : null,
                document.ConditionsPaiement, document.DateEcheance, invoiceExtras);
            document.Numero = sale.Numero;
            document.DocumentUid = sale.SaleUid;
            document.Statut = paidAmount >= document.TotalTtc ? "Payée" : "Validée";
        }
        else
        {
            // Drafts get a draft number per year and device. Final documents other than invoices
            // get the next number for their type and year.
            document.Numero = isDraft
                ? DocumentNumberingService.AllocateNextDraftNumber(db, document.DateEmission.Year, origin.DeviceCode)
                : AppDbContext.AllocateNextSalesDocumentNumber(db, document.TypeDocument, document.DateEmission.Year);
        }

        // The document and its lines are saved before any stock movement, so the movements can
        // reference document.Id.
        document.Lines = lines;
        db.SalesDocuments.Add(document);
        await db.SaveChangesAsync();

        // ------------------------------------------------------------------
        // Sortie de stock à la validation d'un bon de livraison uniquement.
        // Le mouvement est rattaché au BL dès la transaction, donc un échec
        // n'enregistre jamais une sortie sans document ni inversement.
        // ------------------------------------------------------------------
        if (!isDraft && document.TypeDocument == "Bon de livraison")
        {
            foreach (var line in lines.Where(l => l.ProductId.HasValue))
            {
                var product = products[line];
                // Products with components or option groups are refused on delivery notes.
                // Non-stocked products are skipped without any movement.
                if (await db.ProductComponents.AnyAsync(c => c.ProductId == product.Id))
                    throw new InvalidOperationException(
                        $"Pour « {product.Name} », utilisez la vente avec sélection des options et consommation des ingrédients.");
                if (await db.ProductOptionGroupLinks.AnyAsync(c => c.ProductId == product.Id))
                    throw new InvalidOperationException(
                        $"Pour « {product.Name} », utilisez la vente avec sélection des options et consommation des ingrédients.");
                if (!product.IsStocked) continue;
                var variant = await Mon_Gestionnaire_Pro.Services.Catalog.VariantService
                    .ResolveAsync(db, product, line.VariantId);
                // A shortage throws after the first save. The saved document is left uncommitted
                // only because each caller commits after this method returns.
                if (Mon_Gestionnaire_Pro.Services.Catalog.VariantService.Available(product, variant) < line.Quantite)
                    throw new InvalidOperationException($"Stock insuffisant pour « {line.Description} ».");
                Mon_Gestionnaire_Pro.Services.Catalog.VariantService.AddQuantity(product, variant, -line.Quantite);
                StockMovementService.Record(db, product, -line.Quantite, "Vente",
                    $"{document.TypeDocument} {document.Numero}", "SalesDocument", document.Id,
                    document.Numero, currentUser.Id, null, document.DateEmission, variant);
            }
            await db.SaveChangesAsync();
        }

        // Only a delivery-note source is marked 'Converti' here. A quote or proforma source keeps
        // its status, but further conversion of it is still blocked by the non-draft-child check
        // above.
        if (!isDraft && source?.TypeDocument == "Bon de livraison")
        {
            source.Statut = "Converti";
            source.DerniereModification = DateTime.Now;
            await db.SaveChangesAsync();
        }
        return document; }
}
