/*
 * Checks the pending tracked changes of the EF Core context against fiscal rules, then stamps
 * origin data on newly added documents. EnforceFiscalRulesAndStampOrigin takes one snapshot of the
 * change tracker and makes three passes over it in order: it blocks forbidden deletions, then
 * enforces the period lock date on journal data, then fills in missing identifiers and origin
 * fields. Any rule violation throws InvalidOperationException, and because the passes run in
 * order, nothing is stamped on a call that throws. The static numbering helpers collect existing
 * numbers for a year prefix from the database and from tracked entities and hand them to
 * NextSequenceNumber. Two data migrations rewrite stock movement and defective-return rows with
 * raw SQL.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data;

public partial class AppDbContext : DbContext
{
    /// <summary>
    /// Applique les règles fiscales I.4 (suppression de factures classées, écritures
    /// comptables et avoirs) juste avant la sauvegarde.
    /// </summary>
    private void EnforceFiscalRulesAndStampOrigin()
    {
        // The snapshot of tracked entries is taken once and reused by all three passes. The
        // stamping pass only changes property values on these same entries and does not read the
        // tracker again.
        var entries = ChangeTracker.Entries().ToList();
        // When nothing is tracked there is nothing to check or stamp, so the lock-date query and
        // the origin capture are both skipped.
        if (entries.Count == 0) return;

        // ---------------------------------------------------------------
        // Règle I.4 — aucune suppression d'un document devenu facture /
        // avoir classé ou d'une écriture comptable.
        // ---------------------------------------------------------------
        foreach (var e in entries)
        {
            // The first pass looks only at deletions. Additions and updates of these types go
            // through untouched here and are handled by the later passes.
            if (e.State != EntityState.Deleted) continue;

            // The type tests run in this order and the first match wins, so each deleted entity is
            // judged by a single rule.
            if (e.Entity is Sale)
            {
                // Un brouillon non numéroté peut être supprimé ; une facture
                // classée ne peut JAMAIS être supprimée.
                var statutOriginal = e.OriginalValues.GetValue<string>(nameof(Sale.Statut));
                var numeroOriginal = e.OriginalValues.GetValue<string?>(nameof(Sale.Numero));
                // The draft test reads the values loaded from the database, not the current ones,
                // so changing Statut or clearing Numero in the same unit of work does not unlock
                // deletion. Both conditions are required: Statut 'Brouillon' with Numero null can
                // be deleted, while Statut 'Brouillon' with Numero 'X1' throws. The comparison is
                // ordinal, so a lower-case 'brouillon' throws too.
                bool etaitBrouillon = string.Equals(statutOriginal, "Brouillon", StringComparison.Ordinal)
                                      && string.IsNullOrWhiteSpace(numeroOriginal);
                if (!etaitBrouillon)
                    throw new InvalidOperationException(
                        "La suppression d'une facture validée est interdite. " +
                        "Utilisez un avoir pour annuler ou corriger cette facture.");
            }
            else if (e.Entity is SalesDocument)
            {
                // SalesDocument couvre aussi les devis validés : ils sont
                // modifiables/annulables par leurs chemins métier mais restent
                // protégés contre une suppression brute (EF, SQL, script).
                var type = e.OriginalValues.GetValue<string>(nameof(SalesDocument.TypeDocument));
                var brouillon = e.OriginalValues.GetValue<bool>(nameof(SalesDocument.EstBrouillon));
                // The throw needs both a non-draft document and an original TypeDocument of
                // exactly 'Facture de vente'. A deleted document with any other type, or with
                // EstBrouillon true in its original values, passes this check.
                if (type == "Facture de vente" && !brouillon)
                    throw new InvalidOperationException(
                        "La suppression d'une facture commerciale validée est interdite. " +
                        "Utilisez un avoir pour annuler cette facture.");
            }
            else if (e.Entity is CreditNote)
            {
                // Every deleted CreditNote throws, whatever its values; no draft case is tested.
                throw new InvalidOperationException(
                    "La suppression d'un avoir validé est interdite.");
            }
            else if (e.Entity is JournalEntry)
            {
                // Every deleted JournalEntry throws as well. Deleted JournalLine rows are not
                // blocked here; they are stopped only by the period lock below, when their entry
                // falls inside a locked period.
                throw new InvalidOperationException(
                    "La suppression d'une écriture comptable est interdite (immuabilité SYSCOHADA : " +
                    "utilisez une contre-passation).");
            }
        }

        // ---------------------------------------------------------------
        // Fermeture de période — verrouillage des écritures clôturées.
        // ---------------------------------------------------------------
        bool journalTouched = entries.Any(e =>
            e.Entity is JournalEntry && e.State == EntityState.Modified
            || e.Entity is JournalLine && e.State is EntityState.Deleted or EntityState.Modified);

        // The lock date is read only when a JournalEntry was modified or a JournalLine was
        // modified or deleted. In the test above, && binds tighter than ||, so each type gets its
        // own state test. Added journal rows never reach the lock check.
        if (journalTouched)
        {
            DateTime? lockTill = null;
            // Any exception from the settings query is swallowed and leaves lockTill null, which
            // skips the whole lock check for this call.
            try
            {
                // This reads the first settings row without tracking it, and .Date drops the time
                // part. If there is no row, or if DateVerrouillage is null, lockTill stays null.
                lockTill = AccountingSettings.AsNoTracking()
                    .Select(s => s.DateVerrouillage).FirstOrDefault()?.Date;
            }
            catch
            {
                // En cas d'indisponibilité du verrou, ne pas bloquer système.
            }

            // Without a lock date no period counts as closed, so no journal change is refused.
            if (lockTill.HasValue)
            {
                foreach (var e in entries)
                {
                    if (e.Entity is JournalEntry && e.State == EntityState.Modified)
                    {
                        // Une écriture clôturée reste modifiable UNIQUEMENT par les chemins
                        // autorisés : contre-passation / reclassement. Ces champs de suivi
                        // peuvent changer ; toute autre modification est refusée.
                        var date = e.OriginalValues.GetValue<DateTime>(nameof(JournalEntry.Date)).Date;
                        // Dates are compared by day only and inclusively. With lock day D, an
                        // entry dated D at 15:00 is locked and one dated D+1 is not. The original
                        // date is used, so moving an entry's date out of the locked period is
                        // refused as well. A locked entry throws only when some modified property
                        // lies outside the three tracking fields; changing just EstContrePassee,
                        // ContrePasseeParId or AReclasser is accepted.
                        if (date <= lockTill.Value
                            && e.Properties.Any(p => p.IsModified
                                && p.Metadata.Name is not (nameof(JournalEntry.EstContrePassee)
                                    or nameof(JournalEntry.ContrePasseeParId)
                                    or nameof(JournalEntry.AReclasser))))
                        {
                            throw new InvalidOperationException(
                                $"Période verrouillée jusqu'au {lockTill.Value:dd/MM/yyyy} : " +
                                "une écriture passée ne peut pas être modifiée.");
                        }
                    }
                    else if (e.Entity is JournalLine jl
                        && e.State is EntityState.Deleted or EntityState.Modified)
                    {
                        // For a deleted line, only the original EntryId is meaningful. For a
                        // modified line, the current EntryId is the parent the line ends up under.
                        int entryId = e.State == EntityState.Deleted
                            ? e.OriginalValues.GetValue<int>(nameof(JournalLine.EntryId))
                            : jl.EntryId;
                        // The original parent is checked as well, so moving a line off a locked
                        // entry is refused too.
                        int originalEntryId = e.OriginalValues.GetValue<int>(nameof(JournalLine.EntryId));
                        // Distinct collapses the array when the parent did not change, so a
                        // deleted or unmoved line checks one entry. A line moved from entry 7 to
                        // entry 9 checks both entries, and either one being locked throws.
                        foreach (var checkedId in new[] { entryId, originalEntryId }.Distinct())
                        {
                            var loaded = JournalEntries.Local.FirstOrDefault(j => j.Id == checkedId);
                            // A tracked entry is preferred, so its in-memory Date is used.
                            // Otherwise the date is queried without tracking. An id with no row
                            // yields null, which does not block.
                            DateTime? entryDate = loaded?.Date
                                ?? JournalEntries.AsNoTracking()
                                    .Where(j => j.Id == checkedId).Select(j => (DateTime?)j.Date).FirstOrDefault();
                            if (entryDate.HasValue && entryDate.Value.Date <= lockTill.Value)
                            {
                                throw new InvalidOperationException(
                                    $"Période verrouillée jusqu'au {lockTill.Value:dd/MM/yyyy} : " +
                                    "impossible de modifier ou supprimer une ligne d'écriture clôturée.");
                            }
                        }
                    }
                }
            }
        }

        // ---------------------------------------------------------------
        // Traçabilité centralisée : à la CRÉATION de documents ou d'écritures,
        // l'origine (poste, utilisateur, horodatage) est estampillée lorsqu'elle
        // n'a pas déjà été renseignée.
        // ---------------------------------------------------------------
        foreach (var e in entries)
        {
            // Stamping applies only to newly added entities; entities that are modified or deleted
            // keep whatever origin they already have.
            if (e.State != EntityState.Added) continue;

            if (e.Entity is Sale sale)
            {
                // A missing identifier gets a new GUID in "D" format: 36 characters of hex digits
                // in hyphen-separated groups.
                if (string.IsNullOrWhiteSpace(sale.SaleUid))
                    sale.SaleUid = Guid.NewGuid().ToString("D");
                // CaptureOrigin is called only when the device code or the user name is blank.
                // Each field is then filled only where it is still empty, so values set by the
                // caller are kept. For example, a sale that arrives with an OriginDeviceCode but
                // no CreatedByUserName keeps its device code and gets only the fields it lacks.
                if (string.IsNullOrWhiteSpace(sale.OriginDeviceCode) ||
                    string.IsNullOrWhiteSpace(sale.CreatedByUserName))
                {
                    // The creating user falls back to VendeurId when CreatedByUserId is null. When
                    // both are null, null is passed to CaptureOrigin.
                    int? userId = sale.CreatedByUserId ?? sale.VendeurId;
                    var origin = Services.DocumentNumberingService.CaptureOrigin(this, userId);
                    if (string.IsNullOrWhiteSpace(sale.OriginDeviceCode))
                        sale.OriginDeviceCode = origin.DeviceCode;
                    if (string.IsNullOrWhiteSpace(sale.OriginDeviceId))
                        sale.OriginDeviceId = origin.DeviceId;
                    if (string.IsNullOrWhiteSpace(sale.OriginDeviceName))
                        sale.OriginDeviceName = origin.DeviceName;
                    // An existing user id is kept; the captured one is used only when the property
                    // is null.
                    sale.CreatedByUserId ??= origin.UserId;
                    if (string.IsNullOrWhiteSpace(sale.CreatedByUserName))
                        sale.CreatedByUserName = origin.UserName;
                    // default(DateTime) marks an unset creation time; any other value is kept as
                    // given.
                    if (sale.CreatedAtUtc == default)
                        sale.CreatedAtUtc = origin.CreatedAtUtc;
                }
            }
            else if (e.Entity is SalesDocument sd)
            {
                if (string.IsNullOrWhiteSpace(sd.DocumentUid))
                    sd.DocumentUid = Guid.NewGuid().ToString("D");
                if (string.IsNullOrWhiteSpace(sd.OriginDeviceCode) ||
                    string.IsNullOrWhiteSpace(sd.CreatedByUserName))
                {
                    // Same stamping as for Sale, with CreeParUserId as the user and CommercialId
                    // as the fallback.
                    int? userId = sd.CreeParUserId ?? sd.CommercialId;
                    var origin = Services.DocumentNumberingService.CaptureOrigin(this, userId);
                    if (string.IsNullOrWhiteSpace(sd.OriginDeviceCode))
                        sd.OriginDeviceCode = origin.DeviceCode;
                    if (string.IsNullOrWhiteSpace(sd.OriginDeviceId))
                        sd.OriginDeviceId = origin.DeviceId;
                    if (string.IsNullOrWhiteSpace(sd.OriginDeviceName))
                        sd.OriginDeviceName = origin.DeviceName;
                    sd.CreeParUserId ??= origin.UserId;
                    if (string.IsNullOrWhiteSpace(sd.CreatedByUserName))
                        sd.CreatedByUserName = origin.UserName;
                    if (sd.CreatedAtUtc == default)
                        sd.CreatedAtUtc = origin.CreatedAtUtc;
                }
            }
            else if (e.Entity is CreditNote cn)
            {
                if (string.IsNullOrWhiteSpace(cn.CreditNoteUid))
                    cn.CreditNoteUid = Guid.NewGuid().ToString("D");
                if (string.IsNullOrWhiteSpace(cn.OriginDeviceCode) ||
                    string.IsNullOrWhiteSpace(cn.CreatedByUserName))
                {
                    // Credit notes pass their own UserId and, when it is null, the captured user
                    // id is stored back into it.
                    var origin = Services.DocumentNumberingService.CaptureOrigin(this, cn.UserId);
                    if (string.IsNullOrWhiteSpace(cn.OriginDeviceCode))
                        cn.OriginDeviceCode = origin.DeviceCode;
                    if (string.IsNullOrWhiteSpace(cn.OriginDeviceId))
                        cn.OriginDeviceId = origin.DeviceId;
                    if (string.IsNullOrWhiteSpace(cn.OriginDeviceName))
                        cn.OriginDeviceName = origin.DeviceName;
                    cn.UserId ??= origin.UserId;
                    if (string.IsNullOrWhiteSpace(cn.CreatedByUserName))
                        cn.CreatedByUserName = origin.UserName;
                    if (cn.CreatedAtUtc == default)
                        cn.CreatedAtUtc = origin.CreatedAtUtc;
                }
            }
            else if (e.Entity is JournalEntry je)
            {
                // Journal entries get no generated identifier here, and no user id is written back
                // to them.
                if (string.IsNullOrWhiteSpace(je.OriginDeviceCode) ||
                    string.IsNullOrWhiteSpace(je.CreatedByUserName))
                {
                    // A CreeParUserId of 0 or below is treated as no user and passed as null.
                    var origin = Services.DocumentNumberingService.CaptureOrigin(
                        this, je.CreeParUserId <= 0 ? null : je.CreeParUserId);
                    if (string.IsNullOrWhiteSpace(je.OriginDeviceCode))
                        je.OriginDeviceCode = origin.DeviceCode;
                    if (string.IsNullOrWhiteSpace(je.OriginDeviceId))
                        je.OriginDeviceId = origin.DeviceId;
                    if (string.IsNullOrWhiteSpace(je.OriginDeviceName))
                        je.OriginDeviceName = origin.DeviceName;
                    if (string.IsNullOrWhiteSpace(je.CreatedByUserName))
                        je.CreatedByUserName = origin.UserName;
                    if (je.CreatedAtUtc == default)
                        je.CreatedAtUtc = origin.CreatedAtUtc;
                }
            }
        }
    }

    /// <summary>
    /// Génère le prochain numéro d'ajustement AJ-AAAA-NNNN (étape 16).
    /// </summary>
    public static string GetNextStockAdjustmentNumber(AppDbContext context, int year)
    {
        // Database numbers are filtered by the prefix and loaded first, then joined with the
        // numbers of every tracked StockAdjustment, including ones added but not yet saved.
        // Because of this, two adjustments numbered in the same context before a save do not get
        // the same value. The local numbers are passed without a prefix filter, and rows that are
        // both saved and tracked appear in both sources.
        string prefix = Services.DocumentNumberingService.BuildPrefix("AJ", year);
        var existing = context.StockAdjustments
            .Where(a => a.Numero.StartsWith(prefix))
            .Select(a => a.Numero)
            .ToList()
            .Concat(context.StockAdjustments.Local.Select(a => a.Numero));
        // The third argument is the width given to NextSequenceNumber: 4 here, and 3 for inventory
        // counts.
        return NextSequenceNumber(prefix, existing, 4);
    }

    /// <summary>
    /// Génère le prochain numéro d'inventaire physique INV-AAAA-NNN
    /// (étape 17).
    /// </summary>
    public static string GetNextInventoryCountNumber(AppDbContext context, int year)
    {
        // Same collection as for stock adjustments, run over InventoryCounts with width 3.
        string prefix = Services.DocumentNumberingService.BuildPrefix("INV", year);
        var existing = context.InventoryCounts
            .Where(c => c.Numero.StartsWith(prefix))
            .Select(c => c.Numero)
            .ToList()
            .Concat(context.InventoryCounts.Local.Select(c => c.Numero));
        return NextSequenceNumber(prefix, existing, 3);
    }

    /// <summary>
    /// Migration 18 — traçabilité de stock enrichie :
    /// 1) migration stricte du signe des quantités (Variation),
    /// 2) classification des mouvements existants,
    /// 3) rattachement aux pièces sources via les numéros de référence.
    /// </summary>
    private static void MigrateStep18Data(AppDbContext context)
    {
        // 1) Signe : la quantité enregistrée devient une variation algébrique.
        context.Database.ExecuteSqlRaw(@"
            UPDATE StockMovements SET Variation = CASE
                WHEN TypeMouvement IN ('Sortie / Vente', 'Perte / Casse', 'Retour fournisseur') THEN -ABS(Quantite)
                WHEN TypeMouvement = 'Ajustement inventaire' THEN Quantite
                ELSE ABS(Quantite) END");

        // 2) Motif canonique selon les motifs générés par les services actuels.
        context.Database.ExecuteSqlRaw(@"
            UPDATE StockMovements SET MotifCode = CASE
                WHEN Motif LIKE 'Stock initial%' THEN 'StockInitial'
                WHEN TypeMouvement = 'Retour client' THEN 'RetourClient'
                WHEN TypeMouvement IN ('Retour fournisseur', 'Annulation retour fournisseur') THEN 'RetourFournisseur'
                WHEN TypeMouvement IN ('Ajustement inventaire', 'Perte / Casse') THEN 'Ajustement'
                WHEN TypeMouvement = 'Sortie / Vente' AND Motif LIKE 'Vente %' THEN 'Vente'
                WHEN TypeMouvement = 'Entrée / Réappro' AND Motif LIKE 'Réception commande %' THEN 'Reception'
                ELSE 'Autre' END");

        // 3) Rattachement : correspondances par les numéros cités dans le motif.
        context.Database.ExecuteSqlRaw(@"
            UPDATE StockMovements SET SourceType = 'Sale',
                SourceId = (SELECT s.Id FROM Sales s WHERE StockMovements.Motif LIKE 'Vente facture ' || s.Numero || ' (%' LIMIT 1),
                SourceNumero = (SELECT s.Numero FROM Sales s WHERE StockMovements.Motif LIKE 'Vente facture ' || s.Numero || ' (%' LIMIT 1)
            WHERE MotifCode = 'Vente'
              AND EXISTS (SELECT 1 FROM Sales s WHERE StockMovements.Motif LIKE 'Vente facture ' || s.Numero || ' (%')");
        // This statement and the ones after it link movements to their source by finding the
        // source number inside Motif. Each sets SourceType only on rows that have the MotifCode
        // set by step 2 and an EXISTS match, so unmatched rows keep their earlier values. When
        // several sources match, LIMIT 1 takes a single one for the id and for the number. For a
        // credit note numbered A5, a Motif that starts with 'Retour client (Avoir A5 ' is linked
        // to that note.
        context.Database.ExecuteSqlRaw(@"
            UPDATE StockMovements SET SourceType = 'CreditNote',
                SourceId = (SELECT c.Id FROM CreditNotes c WHERE StockMovements.Motif LIKE 'Retour client (Avoir ' || c.Numero || ' %' LIMIT 1),
                SourceNumero = (SELECT c.Numero FROM CreditNotes c WHERE StockMovements.Motif LIKE 'Retour client (Avoir ' || c.Numero || ' %' LIMIT 1)
            WHERE MotifCode = 'RetourClient'
              AND EXISTS (SELECT 1 FROM CreditNotes c WHERE StockMovements.Motif LIKE 'Retour client (Avoir ' || c.Numero || ' %')");
        // Receptions are found through their purchase order number, and DateReception must also
        // equal the movement's DateMouvement exactly. This tells apart several receptions of the
        // same order by their date.
        context.Database.ExecuteSqlRaw(@"
            UPDATE StockMovements SET SourceType = 'Reception',
                SourceId = (SELECT r.Id FROM PurchaseReceptions r JOIN PurchaseOrders o ON o.Id = r.PurchaseOrderId
                            WHERE StockMovements.Motif LIKE 'Réception commande ' || o.Numero || ' %' AND r.DateReception = StockMovements.DateMouvement LIMIT 1),
                SourceNumero = (SELECT o.Numero FROM PurchaseReceptions r JOIN PurchaseOrders o ON o.Id = r.PurchaseOrderId
                            WHERE StockMovements.Motif LIKE 'Réception commande ' || o.Numero || ' %' AND r.DateReception = StockMovements.DateMouvement LIMIT 1)
            WHERE MotifCode = 'Reception'
              AND EXISTS (SELECT 1 FROM PurchaseReceptions r JOIN PurchaseOrders o ON o.Id = r.PurchaseOrderId
                          WHERE StockMovements.Motif LIKE 'Réception commande ' || o.Numero || ' %' AND r.DateReception = StockMovements.DateMouvement)");
        // The pattern starts with a wildcard and leaves out the first letter, so both 'Retour
        // fournisseur ...' and 'Annulation retour fournisseur ...' motifs match; step 2 gave both
        // of these the RetourFournisseur code.
        context.Database.ExecuteSqlRaw(@"
            UPDATE StockMovements SET SourceType = 'SupplierReturn',
                SourceId = (SELECT r.Id FROM SupplierReturns r WHERE StockMovements.Motif LIKE '%etour fournisseur ' || r.Numero || '%' LIMIT 1),
                SourceNumero = (SELECT r.Numero FROM SupplierReturns r WHERE StockMovements.Motif LIKE '%etour fournisseur ' || r.Numero || '%' LIMIT 1)
            WHERE MotifCode = 'RetourFournisseur'
              AND EXISTS (SELECT 1 FROM SupplierReturns r WHERE StockMovements.Motif LIKE '%etour fournisseur ' || r.Numero || '%')");
    }

    /// <summary>
    /// Génère le prochain numéro de retour fournisseur RF-AAAA-NNNN.
    /// </summary>
    public static string GetNextSupplierReturnNumber(AppDbContext context, int year)
    {
        // Same collection pattern, over SupplierReturns with prefix RF and width 4, including
        // unsaved tracked returns.
        string prefix = Services.DocumentNumberingService.BuildPrefix("RF", year);
        var existing = context.SupplierReturns
            .Where(r => r.Numero.StartsWith(prefix))
            .Select(r => r.Numero)
            .ToList()
            .Concat(context.SupplierReturns.Local.Select(r => r.Numero));
        return NextSequenceNumber(prefix, existing, 4);
    }

    /// <summary>
    /// Génère le prochain numéro d'avoir fournisseur AF-AAAA-NNNN.
    /// </summary>
    public static string GetNextSupplierCreditNoteNumber(AppDbContext context, int year)
    {
        // Same collection pattern, over SupplierCreditNotes with prefix AF and width 4.
        string prefix = Services.DocumentNumberingService.BuildPrefix("AF", year);
        var existing = context.SupplierCreditNotes
            .Where(c => c.Numero.StartsWith(prefix))
            .Select(c => c.Numero)
            .ToList()
            .Concat(context.SupplierCreditNotes.Local.Select(c => c.Numero));
        return NextSequenceNumber(prefix, existing, 4);
    }

    /// <summary>
    /// Génère le prochain numéro de remboursement fournisseur RS-AAAA-NNNN.
    /// </summary>
    public static string GetNextSupplierRefundNumber(AppDbContext context, int year)
    {
        // Same collection pattern, over SupplierRefundsReceived with prefix RS and width 4.
        string prefix = Services.DocumentNumberingService.BuildPrefix("RS", year);
        var existing = context.SupplierRefundsReceived
            .Where(r => r.Numero.StartsWith(prefix))
            .Select(r => r.Numero)
            .ToList()
            .Concat(context.SupplierRefundsReceived.Local.Select(r => r.Numero));
        return NextSequenceNumber(prefix, existing, 4);
    }

    /// <summary>
    /// Étape 17b — correction des données existantes issues des retours clients défectueux.
    /// </summary>
    private static void MigrateStep17BData(AppDbContext context)
    {
        // Les numéros de série passés en Rebut alors que le retour client les
        // déclarait défectueux redeviennent Défectueux.
        context.Database.ExecuteSqlRaw(@"
            UPDATE SerialNumbers
            SET Statut = 'Défectueux'
            WHERE Statut = 'Rebut'
              AND Id IN (SELECT cl.SerialNumberId FROM CreditNoteLines cl
                         WHERE cl.SerialNumberId IS NOT NULL AND cl.EtatRetour = 'Défectueux');");

        // Le stock défectueux des articles non sérialisés est recalculé à partir
        // des lignes d'avoir retournées défectueuses.
        context.Database.ExecuteSqlRaw(@"
            UPDATE Products
            SET StockDefectueux = COALESCE((SELECT SUM(cl.Quantite) FROM CreditNoteLines cl
                                            WHERE cl.ProductId = Products.Id
                                              AND cl.SerialNumberId IS NULL
                                              AND cl.EtatRetour = 'Défectueux'), 0)
            WHERE TracksSerialNumbers = 0;");
    }
}
