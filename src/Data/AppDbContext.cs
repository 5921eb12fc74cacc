/*
 * Builds the Entity Framework Core model for the application database. For each entity it sets
 * required columns, case-insensitive collations, and unique and lookup indexes. It also declares
 * relationships with an explicit delete behavior and excludes computed display properties from
 * mapping. Delete behaviors follow a visible pattern: child lines, attachments and allocations
 * cascade with their parent, many links to accounts, suppliers, products and posted records use
 * Restrict, and links to users, customers or sessions mostly use SetNull. Several entities get
 * more than one block, which EF Core merges onto the same entity builder. A final pass, after
 * every entity is registered, turns each property marked with QuantityColumnAttribute into a
 * NUMERIC column.
 */
using Mon_Gestionnaire_Pro.Models;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using System.Reflection;

namespace Mon_Gestionnaire_Pro.Data;

public partial class AppDbContext : DbContext
{
    /// <summary>
    /// EF Core runs this once per context type and caches the resulting model, so every
    /// configuration here applies to each instance. Any change here alters the schema EF expects,
    /// and the database has to be brought in line with it separately.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A nature has a required label and kind and may point to an account. With Restrict, an
        // account that any nature references cannot be deleted until those natures are detached
        // from it.
        modelBuilder.Entity<OperationNature>(e =>
        {
            e.Property(n => n.Libelle).IsRequired().UseCollation("NOCASE");
            e.Property(n => n.Kind).IsRequired();
            // The label column uses NOCASE, and the index compares with that collation. Two
            // natures of the same Kind labelled "Loyer" and "LOYER" therefore collide on save,
            // while the same label under two different kinds is accepted. NOCASE folds only ASCII
            // letters, so accented letters still differ by case.
            e.HasIndex(n => new { n.Kind, n.Libelle }).IsUnique();
            // Un compte retire ne masque pas l’historique de libellés.
            e.HasOne(n => n.Account).WithMany().HasForeignKey(n => n.AccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // ─── v1.4.3 — OPÉRATIONS DIVERSES ──────────────────────────────────
        modelBuilder.Entity<MiscOperation>(e =>
        {
            // Type, Statut and Libelle are NOT NULL. The unique Numero index lets each operation
            // number exist once. Because Type leads the (Type, Statut) index, that index serves
            // filters on Type alone as well as on both columns.
            e.Property(o => o.Type).IsRequired();
            e.Property(o => o.Statut).IsRequired();
            e.Property(o => o.Libelle).IsRequired();

            e.HasIndex(o => o.Numero).IsUnique();
            e.HasIndex(o => o.Date);
            e.HasIndex(o => new { o.Type, o.Statut });

            // Renommer/retirer une nature ne supprime JAMAIS l'historique.
            e.HasOne(o => o.Nature).WithMany().HasForeignKey(o => o.NatureId)
                .OnDelete(DeleteBehavior.Restrict);
            // The main, treasury and destination accounts all use Restrict. An account cited in
            // any of these roles on any operation cannot be deleted, whatever the operation's
            // status.
            e.HasOne(o => o.Account).WithMany().HasForeignKey(o => o.AccountId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(o => o.TreasuryAccount).WithMany().HasForeignKey(o => o.TreasuryAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(o => o.DestinationAccount).WithMany().HasForeignKey(o => o.DestinationAccountId)
                .OnDelete(DeleteBehavior.Restrict);

            // Détail + justificatifs supprimés avec la pièce.
            e.HasMany(o => o.Lines).WithOne(l => l.Operation)
                .HasForeignKey(l => l.OperationId).OnDelete(DeleteBehavior.Cascade);
            // Deleting an operation removes its lines and attachment rows. The lines' own account
            // links are Restrict, but that only guards deleting the account, so it never blocks
            // removing the operation.
            e.HasMany(o => o.Attachments).WithOne(a => a.Operation)
                .HasForeignKey(a => a.OperationId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<MiscOperationLine>(e =>
        {
            // Renommer/retirer un compte ne supprime JAMAIS une écriture passée.
            e.HasOne(l => l.Account).WithMany().HasForeignKey(l => l.AccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<MiscOperationAttachment>(e =>
        {
            // Both columns are NOT NULL, so an attachment row with a null file name or content
            // type is rejected by the database on save.
            e.Property(a => a.FileName).IsRequired();
            e.Property(a => a.ContentType).IsRequired();
        });

        // A recurring operation needs a Type, a Libelle and a Frequence. The ProchaineEcheance
        // index lets due templates be found by date without a full scan.
        modelBuilder.Entity<RecurringOperation>(e =>
        {
            e.Property(r => r.Type).IsRequired();
            e.Property(r => r.Libelle).IsRequired();
            e.Property(r => r.Frequence).IsRequired();

            e.HasIndex(r => r.ProchaineEcheance);

            // Unlike a miscellaneous operation, a recurring template does not block deleting its
            // nature. The delete sets NatureId to null instead, while its treasury account stays
            // protected by Restrict.
            e.HasOne(r => r.Nature).WithMany().HasForeignKey(r => r.NatureId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(r => r.TreasuryAccount).WithMany().HasForeignKey(r => r.TreasuryAccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // ═══ Ventes & Facturation ═══

        modelBuilder.Entity<SalesDocument>(e =>
        {
            // Document numbers are unique across all document types. The separate TypeDocument and
            // DateEmission indexes serve filtering by kind and by issue date.
            e.HasIndex(d => d.Numero).IsUnique();
            e.HasIndex(d => d.TypeDocument);
            e.HasIndex(d => d.DateEmission);

            // Customer, commercial and creator links use SetNull. Deleting any of them keeps the
            // document and leaves the matching id null.
            e.HasOne(d => d.Customer).WithMany().HasForeignKey(d => d.CustomerId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(d => d.Commercial).WithMany().HasForeignKey(d => d.CommercialId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(d => d.CreeParUser).WithMany().HasForeignKey(d => d.CreeParUserId).OnDelete(DeleteBehavior.SetNull);
            // Deleting a sales document deletes all of its lines.
            e.HasMany(d => d.Lines).WithOne(l => l.SalesDocument).HasForeignKey(l => l.SalesDocumentId).OnDelete(DeleteBehavior.Cascade);

        });

        modelBuilder.Entity<SalesDocumentLine>(e =>
        {
            // These lines clear ProductId or VariantId when the product or variant is deleted,
            // whereas sale lines further down hold Product with Restrict.
            e.HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(l => l.Variant).WithMany().HasForeignKey(l => l.VariantId).OnDelete(DeleteBehavior.SetNull);
        });

        // ═══ Storage ═══

        modelBuilder.Entity<SerialNumber>(e =>
        {
            // Serial numbers are unique across all products under NOCASE. "sn-01" on one product
            // blocks "SN-01" on any other.
            e.Property(s => s.Numero).IsRequired().UseCollation("NOCASE");
            e.Property(s => s.Statut).IsRequired();
            e.HasIndex(s => s.Numero).IsUnique();

            // Deleting a product cascades to its serials. Sale lines, supplier return lines, scrap
            // records and count serials hold their serial with Restrict, so one such reference
            // makes the whole product deletion fail.
            e.HasOne(s => s.Product)
             .WithMany(p => p.SerialNumbers)
             .HasForeignKey(s => s.ProductId)
             .OnDelete(DeleteBehavior.Cascade);
        });

        // ═══ Clients & Paiements ═══

        modelBuilder.Entity<Customer>(e =>
        {
            // Only Nom is required. Every member ignored after it is a computed display or
            // aggregate value, such as totals, balance, badge colors or initials, and gets no
            // column.
            e.Property(c => c.Nom).IsRequired();
            e.Ignore(c => c.DisplayName);
            e.Ignore(c => c.StatutDisplay);
            e.Ignore(c => c.StatutBadgeBg);
            e.Ignore(c => c.StatutBadgeFg);
            e.Ignore(c => c.ToggleStatusActionText);
            e.Ignore(c => c.TotalAchats);
            e.Ignore(c => c.SoldeDu);
            e.Ignore(c => c.DernierAchat);
            e.Ignore(c => c.FormattedTotalAchats);
            e.Ignore(c => c.FormattedSoldeDu);
            e.Ignore(c => c.SoldeDuColor);
            e.Ignore(c => c.HasSoldeDu);
            e.Ignore(c => c.DernierAchatDisplay);
            e.Ignore(c => c.FormattedPlafondCredit);
            e.Ignore(c => c.IsClientComptant);
            e.Ignore(c => c.Initiales);
            e.Ignore(c => c.InitialsBg);
        });

        modelBuilder.Entity<Payment>(e =>
        {
            e.Ignore(p => p.FormattedDate);
            e.Ignore(p => p.FormattedMontant);

            // SaleId is optional, so a payment may exist with no sale. When a sale is deleted, the
            // payments attached to it are deleted with it.
            e.HasOne(p => p.Sale).WithMany(s => s.Payments).HasForeignKey(p => p.SaleId)
                .IsRequired(false).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(p => p.User).WithMany().HasForeignKey(p => p.UserId).OnDelete(DeleteBehavior.SetNull);

            // Sortie prévue issue d'un document d'ouverture.
            e.HasOne(p => p.OpeningBalanceItem).WithMany()
                .HasForeignKey(p => p.OpeningBalanceItemId)
                .OnDelete(DeleteBehavior.Restrict);
            // An opening balance item that still has payments pointing at it cannot be deleted.
            // Those payments must be removed or repointed first.
            e.HasIndex(p => p.OpeningBalanceItemId);

            // Renommer/désactiver un compte ne supprime JAMAIS un paiement passé.
            e.HasOne(p => p.TreasuryAccount).WithMany().HasForeignKey(p => p.TreasuryAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(p => p.TreasuryAccountId);

            // Deleting a credit note clears CreditNoteId on the payments that used it; it neither
            // deletes nor blocks them.
            e.HasOne(p => p.CreditNote).WithMany().HasForeignKey(p => p.CreditNoteId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(p => p.CreditNoteId);
        });

        // ═══ Ventes & Facturation ═══

        modelBuilder.Entity<Sale>(e =>
        {
            // Every ignored member here is computed on the sale: formatted amounts, net totals
            // after credit notes and refunds, remaining balances and badge texts and colors. None
            // has a column.
            e.Ignore(s => s.FactureReference);
            e.Ignore(s => s.NumeroDisplay);
            e.Ignore(s => s.FormattedDate);
            e.Ignore(s => s.ClientAffiche);
            e.Ignore(s => s.VendeurAffiche);
            e.Ignore(s => s.FormattedTotal);
            e.Ignore(s => s.FormattedTotalHT);
            e.Ignore(s => s.FormattedTotalTVA);
            e.Ignore(s => s.ResteAPayer);
            e.Ignore(s => s.FormattedResteAPayer);
            e.Ignore(s => s.NombreArticles);
            e.Ignore(s => s.StatutVente);
            e.Ignore(s => s.StatutBadgeBg);
            e.Ignore(s => s.StatutBadgeFg);
            e.Ignore(s => s.ShowAvoirBadge);
            e.Ignore(s => s.AvoirBadgeText);
            e.Ignore(s => s.AvoirBadgeBg);
            e.Ignore(s => s.AvoirBadgeFg);
            e.Ignore(s => s.TotalAvoirsTTC);
            e.Ignore(s => s.TotalRemboursementsTTC);
            e.Ignore(s => s.NetFactureTTC);
            e.Ignore(s => s.PayeNet);
            e.Ignore(s => s.ResteAPayerNet);
            e.Ignore(s => s.FormattedResteAPayerNet);
            e.Ignore(s => s.HasAvoir);
            e.Ignore(s => s.NetAPayer);

            // Customer and seller links use SetNull, so deleting either keeps the sale with a null
            // id.
            e.HasOne(s => s.Customer).WithMany().HasForeignKey(s => s.CustomerId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(s => s.Vendeur).WithMany().HasForeignKey(s => s.VendeurId).OnDelete(DeleteBehavior.SetNull);
            e.HasMany(s => s.Lines).WithOne(l => l.Sale).HasForeignKey(l => l.SaleId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(s => s.Payments).WithOne(p => p.Sale).HasForeignKey(p => p.SaleId).OnDelete(DeleteBehavior.Cascade);
            // To delete a Sale, EF first meets this Restrict: if any CreditNote still references
            // the sale, the delete fails. Otherwise the sale's lines and payments go through the
            // two cascades above.
            e.HasMany(s => s.CreditNotes).WithOne(c => c.Sale).HasForeignKey(c => c.SaleId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SaleLine>(e =>
        {
            e.Ignore(l => l.EffectiveProductName);
            e.Ignore(l => l.EffectiveReference);
            e.Ignore(l => l.TotalLigne);
            e.Ignore(l => l.TotalAchatLigne);
            e.Ignore(l => l.MargeLigne);
            e.Ignore(l => l.DureeGarantieMois);
            e.Ignore(l => l.DateFinGarantie);
            e.Ignore(l => l.QuantiteRestante);
            e.Ignore(l => l.MontantTTCRestant);
            e.Ignore(l => l.EstTotalementRetournee);
            // These relationships restate the Sale-side ones from the dependent side with the same
            // keys and delete behaviors. Because a later explicit call overrides an earlier one, a
            // change to one side should be mirrored on the other.
            e.HasOne(l => l.Sale).WithMany(s => s.Lines).HasForeignKey(l => l.SaleId).OnDelete(DeleteBehavior.Cascade);
            // A product or serial that appears on any sale line cannot be deleted.
            e.HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(l => l.SerialNumber).WithMany().HasForeignKey(l => l.SerialNumberId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CreditNote>(e =>
        {
            // Credit note numbers are unique under NOCASE and a Motif is mandatory. The SaleId and
            // Date indexes serve lookups per invoice and per period.
            e.Property(c => c.Numero).IsRequired().UseCollation("NOCASE");
            e.Property(c => c.Motif).IsRequired();
            e.HasIndex(c => c.Numero).IsUnique();
            e.HasIndex(c => c.SaleId);
            e.HasIndex(c => c.Date);
            e.Ignore(c => c.NumeroDisplay);
            e.Ignore(c => c.FormattedDate);
            e.Ignore(c => c.ClientAffiche);
            e.Ignore(c => c.FactureOrigineDisplay);
            e.Ignore(c => c.FormattedTotalTTC);
            e.Ignore(c => c.FormattedTotalHT);
            e.Ignore(c => c.FormattedTotalTVA);
            e.Ignore(c => c.FormattedMontantImputeReste);
            e.Ignore(c => c.FormattedMontantRembourse);
            e.Ignore(c => c.HasRefund);
            e.Ignore(c => c.RemboursementDisplay);
            e.Ignore(c => c.SoldeDisponible);
            e.Ignore(c => c.HasAvailableBalance);
            e.Ignore(c => c.FormattedSoldeDisponible);
            e.Ignore(c => c.VoucherSummary);
            // This mirrors the Sale-side Restrict. Customer, cash session and user are optional
            // and become null when their row is deleted.
            e.HasOne(c => c.Sale).WithMany(s => s.CreditNotes).HasForeignKey(c => c.SaleId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(c => c.Customer).WithMany().HasForeignKey(c => c.CustomerId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(c => c.CashSession).WithMany().HasForeignKey(c => c.CashSessionId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(c => c.User).WithMany().HasForeignKey(c => c.UserId).OnDelete(DeleteBehavior.SetNull);
            // Deleting a credit note removes its lines and refunds. Each refund's treasury account
            // link is Restrict, which guards only the account, never the refund's removal.
            e.HasMany(c => c.Lines).WithOne(l => l.CreditNote).HasForeignKey(l => l.CreditNoteId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(c => c.Refunds).WithOne(r => r.CreditNote).HasForeignKey(r => r.CreditNoteId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CreditNoteLine>(e =>
        {
            // Every returned line needs an EtatRetour. The SaleLineId index serves finding every
            // return recorded against one sale line, and the ignored members are computed display
            // values.
            e.Property(l => l.EtatRetour).IsRequired();
            e.HasIndex(l => l.CreditNoteId);
            e.HasIndex(l => l.SaleLineId);
            e.Ignore(l => l.ProductName);
            e.Ignore(l => l.ProductReference);
            e.Ignore(l => l.SerialNumberDisplay);
            e.Ignore(l => l.PrixUnitaireRetour);
            e.Ignore(l => l.FormattedPrixUnitaireRetour);
            e.Ignore(l => l.FormattedTotalTTC);
            e.Ignore(l => l.FormattedTotalHT);
            e.Ignore(l => l.FormattedTotalTVA);
            e.Ignore(l => l.EtatBadgeBg);
            e.Ignore(l => l.EtatBadgeFg);
            e.HasOne(l => l.CreditNote).WithMany(c => c.Lines).HasForeignKey(l => l.CreditNoteId).OnDelete(DeleteBehavior.Cascade);
            // Restrict keeps the source sale line and the product while any return line cites
            // them. The serial link uses SetNull instead, so deleting a serial only clears
            // SerialNumberId here.
            e.HasOne(l => l.SaleLine).WithMany().HasForeignKey(l => l.SaleLineId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(l => l.SerialNumber).WithMany().HasForeignKey(l => l.SerialNumberId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<Refund>(e =>
        {
            // Mode is required on every refund. The CreditNoteId and CashSessionId indexes serve
            // lookups per credit note and per till session.
            e.Property(r => r.Mode).IsRequired();
            e.HasIndex(r => r.CreditNoteId);
            e.HasIndex(r => r.CashSessionId);
            e.Ignore(r => r.FormattedDate);
            e.Ignore(r => r.FormattedMontant);
            e.Ignore(r => r.UserNom);
            // A refund is deleted with its credit note. A deleted cash session or user leaves
            // CashSessionId or UserId null on the refund.
            e.HasOne(r => r.CreditNote).WithMany(c => c.Refunds).HasForeignKey(r => r.CreditNoteId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(r => r.CashSession).WithMany().HasForeignKey(r => r.CashSessionId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(r => r.User).WithMany().HasForeignKey(r => r.UserId).OnDelete(DeleteBehavior.SetNull);

            // Renommer/désactiver un compte ne supprime JAMAIS un
            // remboursement passé (doc v1.3.1 §11.8).
            e.HasOne(r => r.TreasuryAccount).WithMany().HasForeignKey(r => r.TreasuryAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(r => r.TreasuryAccountId);
        });

        // ═══ Achats ═══

        modelBuilder.Entity<PurchaseOrder>(e =>
        {
            // Each ignored member is derived from the order's lines, receptions, supplier or
            // status: number display, totals, permission flags, logo data and pill colors. None of
            // them gets a column.
            e.Ignore(p => p.NumeroCommande);
            e.Ignore(p => p.MontantTTC);
            e.Ignore(p => p.SupplierInitial);
            e.Ignore(p => p.FormattedDate);
            e.Ignore(p => p.DateDisplay);
            e.Ignore(p => p.NombreArticles);
            e.Ignore(p => p.TotalRecuArticles);
            e.Ignore(p => p.HasReceptions);
            e.Ignore(p => p.CanBeModified);
            e.Ignore(p => p.CanBeCancelled);
            e.Ignore(p => p.CanBeReceived);
            e.Ignore(p => p.HasSupplierLogo);
            e.Ignore(p => p.SupplierLogoPath);
            e.Ignore(p => p.EffectiveSupplierName);
            e.Ignore(p => p.EffectiveSupplierEmail);
            e.Ignore(p => p.EffectiveSupplierLogoBg);
            e.Ignore(p => p.StatutPillBg);
            e.Ignore(p => p.StatutPillFg);
            // A purchase order survives deletion of its supplier with SupplierId set to null. By
            // contrast, reception fees, supplier payments, expenses and supplier returns hold
            // their supplier with Restrict.
            e.HasOne(p => p.Supplier).WithMany().HasForeignKey(p => p.SupplierId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(p => p.CreeParUser).WithMany().HasForeignKey(p => p.CreeParUserId).OnDelete(DeleteBehavior.SetNull);
            // Deleting an order deletes its lines and its receptions. Reception lines are then
            // reached both through their reception and through their purchase line, and both paths
            // cascade.
            e.HasMany(p => p.Lines).WithOne(l => l.PurchaseOrder).HasForeignKey(l => l.PurchaseOrderId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(p => p.Receptions).WithOne(r => r.PurchaseOrder).HasForeignKey(r => r.PurchaseOrderId).OnDelete(DeleteBehavior.Cascade);
        });

        // v1.4.2 — fournisseurs enrichis.
        modelBuilder.Entity<Supplier>(e =>
        {
            // Name uses NOCASE and has only a plain index. Uniqueness rests on NameKey, which is a
            // separate NOT NULL column, so a supplier saved without a NameKey fails.
            e.Property(s => s.Name).IsRequired().UseCollation("NOCASE");
            e.Property(s => s.NameKey).IsRequired();

            e.HasIndex(s => s.Name);
            // Unicité silencieuse : un fournisseur masqué interdit la recréation
            // du même nom normalisé. Route métier : réactivation.
            e.HasIndex(s => s.NameKey).IsUnique();

            // Contacts indépendants, supprimés physiquement avec leur fiche.
            e.HasMany(s => s.Contacts).WithOne(c => c.Supplier)
                .HasForeignKey(c => c.SupplierId).OnDelete(DeleteBehavior.Cascade);

            e.HasIndex(s => s.Pays);
        });

        modelBuilder.Entity<SupplierContact>(e =>
        {
            e.Property(c => c.Nom).IsRequired();

            // A worked case for the filtered unique rule that follows: with contact A flagged
            // EstPrincipal = 1, flagging contact B of the same supplier fails until A's flag is
            // back to 0. Contacts of different suppliers never conflict.
            e.HasIndex(c => c.SupplierId);
            // Au plus un contact principal par fournisseur (index filtré).
            e.HasIndex(c => c.SupplierId).IsUnique().HasFilter("EstPrincipal = 1");
        });

        modelBuilder.Entity<PurchaseLine>(e =>
        {
            // These members are computed on the purchase line, not columns. The second
            // PurchaseLine block further down adds two more ignored members to the same entity.
            e.Ignore(l => l.Quantite);
            e.Ignore(l => l.PrixAchatUnitaire);
            e.Ignore(l => l.TotalLigne);
            e.Ignore(l => l.EffectiveProductName);
            e.Ignore(l => l.EffectiveReference);
            e.Ignore(l => l.ResteARecevoir);
            e.Ignore(l => l.TotalHT);
            e.Ignore(l => l.TotalTVA);
            e.Ignore(l => l.TotalTTC);
            e.HasOne(l => l.PurchaseOrder).WithMany(p => p.Lines).HasForeignKey(l => l.PurchaseOrderId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<PurchaseReception>(e =>
        {
            // A reception belongs to one order and is deleted with it, and its lines are deleted
            // with the reception. The receiving user is optional and becomes null when that user
            // is deleted.
            e.HasOne(r => r.PurchaseOrder).WithMany(p => p.Receptions).HasForeignKey(r => r.PurchaseOrderId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(r => r.User).WithMany().HasForeignKey(r => r.UserId).OnDelete(DeleteBehavior.SetNull);
            e.HasMany(r => r.Lines).WithOne(l => l.Reception).HasForeignKey(l => l.ReceptionId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PurchaseReceptionLine>(e =>
        {
            e.HasOne(l => l.Reception).WithMany(r => r.Lines).HasForeignKey(l => l.ReceptionId).OnDelete(DeleteBehavior.Cascade);
            // Reception lines also cascade from their purchase line. Deleting a purchase line
            // removes every reception line booked against it, even when the reception itself
            // remains.
            e.HasOne(l => l.PurchaseLine).WithMany().HasForeignKey(l => l.PurchaseLineId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PurchaseReceptionFee>(e =>
        {
            // Fees are deleted with their reception. The supplier billed for a fee is held with
            // Restrict, so a supplier with any recorded fee cannot be deleted.
            e.HasOne(f => f.Reception).WithMany(r => r.Fees).HasForeignKey(f => f.ReceptionId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(f => f.Supplier).WithMany().HasForeignKey(f => f.SupplierId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(f => f.ReceptionId);
            e.HasIndex(f => f.SupplierId);
        });

        modelBuilder.Entity<StockMovement>(e =>
        {
            // Movements cascade with their product. The (ProductId, DateMouvement) index serves a
            // product's history in date order, and (SourceType, SourceId) finds the movements
            // produced by one source record.
            e.HasOne(m => m.Product).WithMany(p => p.StockMovements).HasForeignKey(m => m.ProductId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(m => m.ProductId);
            e.HasIndex(m => m.DateMouvement);
            e.HasIndex(m => new { m.ProductId, m.DateMouvement });
            e.HasIndex(m => m.MotifCode);
            e.HasIndex(m => new { m.SourceType, m.SourceId });
            e.HasOne(m => m.User).WithMany().HasForeignKey(m => m.UserId).OnDelete(DeleteBehavior.SetNull);
            // QuantiteApres has no column, so any value it holds exists only in memory on the
            // loaded entity.
            e.Ignore(m => m.QuantiteApres);
        });

        // StockAdjustment is configured by AjustementStockService.Configurer, which receives the
        // entity type builder in place of an inline lambda.
        modelBuilder.Entity<StockAdjustment>(AjustementStockService.Configurer);

        // v1.4.4 Inventaire
        modelBuilder.Entity<InventoryCount>(e =>
        {
            // Count numbers are unique. The (Statut, DateOuverture) index serves listing counts in
            // one status ordered by opening date.
            e.HasIndex(c => c.Numero).IsUnique();
            e.HasIndex(c => new { c.Statut, c.DateOuverture });
            e.HasOne(c => c.User).WithMany().HasForeignKey(c => c.UserId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<InventoryCountLine>(e =>
        {
            // Within one count, the unique index allows one line per product and variant pair,
            // while the same product may appear in other counts. Deleting a count removes its
            // lines, and a product cited on any line cannot be deleted.
            e.HasIndex(l => new { l.CountId, l.ProductId, l.VariantId }).IsUnique();
            e.HasIndex(l => l.ProductId);
            e.HasOne(l => l.Count).WithMany(c => c.Lines).HasForeignKey(l => l.CountId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

        // Comparaison pointée des N° de série (v2.3.45) : le produit est porté
        // en colonne dénormalisée (pas de jointure obligatoire).
        modelBuilder.Entity<InventoryCountSerial>(e =>
        {
            // A serial can be recorded once per count. The serial itself is protected by Restrict,
            // and the (CountId, ProductId) index lets a count's serials be grouped by product.
            e.HasIndex(x => new { x.CountId, x.SerialNumberId }).IsUnique();
            e.HasIndex(x => new { x.CountId, x.ProductId });
            e.HasOne(x => x.Count).WithMany().HasForeignKey(x => x.CountId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.SerialNumber).WithMany().HasForeignKey(x => x.SerialNumberId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<GeneratedReport>(e =>
        {
            // The (UserId, DateGeneration) index serves one user's report history, and the
            // DateGeneration index serves global listings. Deleting the user keeps the report with
            // a null UserId.
            e.HasIndex(x => new { x.UserId, x.DateGeneration });
            e.HasIndex(x => x.DateGeneration);
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ReportFavorite>(e =>
        {
            // A user can favorite a given report only once; a duplicate (UserId, ReportId) pair
            // fails on save.
            e.HasIndex(x => new { x.UserId, x.ReportId }).IsUnique();
        });

        // v1.4.5 Import
        modelBuilder.Entity<ImportBatch>(e =>
        {
            // Each batch needs a Type and is indexed by import date. The importing user is
            // optional and becomes null on deletion.
            e.Property(x => x.Type).IsRequired();
            e.HasIndex(x => x.DateImport);
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.SetNull);
        });

        // ImportBatchRecord is configured by ConfigurerSupprimableImport, passed as a method group
        // that receives the entity type builder directly.
        modelBuilder.Entity<ImportBatchRecord>(ConfigurerSupprimableImport);

        modelBuilder.Entity<ImportMapping>(e =>
        {
            // The unique index keeps one mapping per import Type; a second mapping for the same
            // Type fails on save.
            e.HasIndex(x => x.Type).IsUnique();
        });

        // GO-LIVE v2.2.0
        modelBuilder.Entity<GoLive>(e =>
        {
            // An integer key is treated as database-generated by convention. ValueGeneratedNever
            // makes EF insert the Id the code sets instead of letting the database assign one.
            e.ToTable("GoLive");
            e.Property(x => x.Id).ValueGeneratedNever();      // singleton d'id 1
            e.HasOne(x => x.ValideePar).WithMany().HasForeignKey(x => x.ValideeParId).OnDelete(DeleteBehavior.SetNull);
        });
        modelBuilder.Entity<OpeningDraftLine>(e =>
        {
            e.HasIndex(x => x.Type);
            // Draft lines can be filtered by type. An account used on any draft line cannot be
            // deleted.
            e.HasOne(x => x.Account).WithMany().HasForeignKey(x => x.AccountId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<OpeningBalanceItem>(e =>
        {
            // (Type, TiersId) finds items of one kind for one third party, and (Type, Statut)
            // finds items of one kind in one status.
            e.HasIndex(x => new { x.Type, x.TiersId });
            e.HasIndex(x => new { x.Type, x.Statut });
        });
        modelBuilder.Entity<ParallelCheck>(e =>
        {
            e.HasIndex(x => x.Date);
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.SetNull);
        });
        modelBuilder.Entity<GoLiveChecklistItem>(e =>
        {
            // Checklist items are addressed by a unique Code. Deleting the user who ticked an item
            // leaves UserId null.
            e.HasIndex(x => x.Code).IsUnique();
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.SetNull);
        });

        // v2.3.16 — Historique durable des ventes de chaque n° de série.
        modelBuilder.Entity<SerialSaleHistory>(e =>
        {
            // These rows live in the SerialSaleHistory table. Deleting a customer keeps the row
            // with a null CustomerId, while a serial that has history cannot be deleted.
            e.ToTable("SerialSaleHistory");
            e.HasIndex(x => x.SerialNumberId);
            e.HasIndex(x => x.CustomerId);
            // Foreign keys that are intentionally non-cascading: the history
            // row is genealogical and must outlive serial/customer deletion
            // attempts (deletion is blocked by business rules anyway).
            e.HasOne(x => x.SerialNumber).WithMany().HasForeignKey(x => x.SerialNumberId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // This second PurchaseOrder block only adds the (SupplierId, DateCommande) index.
        // Entity<PurchaseOrder> returns the same builder, so it merges with the earlier block.
        modelBuilder.Entity<PurchaseOrder>(e =>
        {
            e.HasIndex(o => new { o.SupplierId, o.DateCommande });
        });

        modelBuilder.Entity<User>(e =>
        {
            // Email is NOT NULL and unique under NOCASE. Two users whose addresses differ only by
            // ASCII letter case cannot both exist.
            e.Property(u => u.Email).IsRequired().UseCollation("NOCASE");
            e.HasIndex(u => u.Email).IsUnique();
        });

        modelBuilder.Entity<AppSetting>(e =>
        {
            // A setting is found by its Key, which is required and unique, so a second row with
            // the same key fails on save.
            e.Property(s => s.Key).IsRequired();
            e.HasIndex(s => s.Key).IsUnique();
        });

        // Every ignored member is a computed display value, such as formatted amounts, badges,
        // open/closed flags, days open or the stale-session warning. None of them has a column.
        modelBuilder.Entity<CashSession>(e =>
        {
            // Proprietes calculees (non persistees)
            e.Ignore(s => s.FormattedDateOuverture);
            e.Ignore(s => s.FormattedDateCloture);
            e.Ignore(s => s.FormattedFondCaisse);
            e.Ignore(s => s.FormattedEspecesAttendues);
            e.Ignore(s => s.FormattedEspecesComptees);
            e.Ignore(s => s.FormattedEcart);
            e.Ignore(s => s.EcartBadgeBg);
            e.Ignore(s => s.EcartBadgeFg);
            e.Ignore(s => s.StatutBadgeBg);
            e.Ignore(s => s.StatutBadgeFg);
            e.Ignore(s => s.IsOpen);
            e.Ignore(s => s.IsClosed);
            e.Ignore(s => s.RegisterDisplay);
            e.Ignore(s => s.SessionHeaderBadge);
            e.Ignore(s => s.CaissierNom);
            e.Ignore(s => s.ClotureParNom);
            e.Ignore(s => s.FormattedEcartNonEspeces);
            e.Ignore(s => s.IsOpenedBeforeToday);
            e.Ignore(s => s.DaysOpen);
            e.Ignore(s => s.StaleSessionWarning);

            // Navigations
            e.HasOne(s => s.OuvertePar).WithMany().HasForeignKey(s => s.OuverteParUserId).OnDelete(DeleteBehavior.Restrict);
            // The opening user is held with Restrict, so a user who opened any session cannot be
            // deleted. The closing user uses SetNull, so deleting that user only clears
            // ClotureParUserId.
            e.HasOne(s => s.CloturePar).WithMany().HasForeignKey(s => s.ClotureParUserId).OnDelete(DeleteBehavior.SetNull);

            // Deleting a session deletes its cash movements. Sales and payments recorded in that
            // session survive with CashSessionId set to null.
            e.HasMany(s => s.Movements).WithOne(m => m.Session).HasForeignKey(m => m.SessionId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(s => s.Sales).WithOne(s => s.CashSession).HasForeignKey(s => s.CashSessionId).OnDelete(DeleteBehavior.SetNull);
            e.HasMany(s => s.Payments).WithOne(p => p.CashSession).HasForeignKey(p => p.CashSessionId).OnDelete(DeleteBehavior.SetNull);
        });

        // Risk events are stored in the PosRiskEvents table with a required EventType and
        // UserName. CashSessionId and CreatedAt are indexed for per-session and chronological
        // lookups.
        modelBuilder.Entity<PosRiskEvent>(e =>
        {
            e.ToTable("PosRiskEvents");
            e.Ignore(r => r.EventTypeLabel);
            e.Ignore(r => r.FormattedCreatedAt);
            e.Ignore(r => r.FormattedTime);
            e.Ignore(r => r.FormattedAmount);
            e.Property(r => r.EventType).IsRequired();
            e.Property(r => r.UserName).IsRequired();
            e.HasIndex(r => r.CashSessionId);
            e.HasIndex(r => r.CreatedAt);
        });

        // Promotions are stored in the PosPromotions table with a required Name and Type. Actif
        // and ProductId are indexed so active or product-specific promotions can be found
        // directly.
        modelBuilder.Entity<PosPromotion>(e =>
        {
            e.ToTable("PosPromotions");
            e.Ignore(p => p.TypeLabel);
            e.Ignore(p => p.RuleSummary);
            e.Ignore(p => p.PeriodSummary);
            e.Property(p => p.Name).IsRequired();
            e.Property(p => p.Type).IsRequired();
            e.HasIndex(p => p.Actif);
            e.HasIndex(p => p.ProductId);
        });

        modelBuilder.Entity<LoyaltyTransaction>(e =>
        {
            e.ToTable("LoyaltyTransactions");
            e.Ignore(t => t.FormattedDate);
            e.Ignore(t => t.FormattedDelta);
            // Loyalty transactions cascade with their customer, so deleting a customer erases that
            // customer's points history. Packaging deposits keep their rows with a null CustomerId
            // instead.
            e.HasOne(t => t.Customer).WithMany()
                .HasForeignKey(t => t.CustomerId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(t => t.CustomerId);
            e.HasIndex(t => t.CreatedAt);
        });

        modelBuilder.Entity<PackagingDeposit>(e =>
        {
            e.ToTable("PackagingDeposits");
            e.Ignore(d => d.FormattedDate);
            e.Ignore(d => d.FormattedTotal);
            e.Ignore(d => d.TypeDisplay);
            e.HasOne(d => d.Customer).WithMany()
                .HasForeignKey(d => d.CustomerId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(d => d.CustomerId);
            e.HasIndex(d => d.CashSessionId);
        });

        // Every ignored member is display text, a badge color or a user name resolved from a
        // navigation, and none of them has a column.
        modelBuilder.Entity<CashMovement>(e =>
        {
            e.Ignore(m => m.FormattedDate);
            e.Ignore(m => m.FormattedDateFull);
            e.Ignore(m => m.FormattedMontant);
            e.Ignore(m => m.TypeDisplay);
            e.Ignore(m => m.TypeBadgeBg);
            e.Ignore(m => m.TypeBadgeFg);
            e.Ignore(m => m.UserNom);
            e.Ignore(m => m.AutoriseParNom);
            e.HasOne(m => m.Session).WithMany(s => s.Movements).HasForeignKey(m => m.SessionId).OnDelete(DeleteBehavior.Cascade);
            // The user who recorded a movement is held with Restrict, which blocks deleting that
            // user. The authorizing user uses SetNull.
            e.HasOne(m => m.User).WithMany().HasForeignKey(m => m.UserId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(m => m.AutorisePar).WithMany().HasForeignKey(m => m.AutoriseParUserId).OnDelete(DeleteBehavior.SetNull);
        });

        // ═══ v2.0 — COMPTABILITÉ ═══

        modelBuilder.Entity<Account>(e =>
        {
            // Account numbers are unique, so two accounts can never share a Numero.
            e.HasIndex(a => a.Numero).IsUnique();
        });

        modelBuilder.Entity<Journal>(e =>
        {
            // Code is the primary key, and JournalEntry.JournalCode references it directly. EF
            // does not allow changing a key value on a tracked entity, so a different code means a
            // different journal row.
            e.HasKey(j => j.Code);
        });

        modelBuilder.Entity<FiscalYear>(e =>
        {
            e.HasIndex(f => f.Statut);
        });

        modelBuilder.Entity<JournalEntry>(e =>
        {
            // Entry numbers are unique. (FiscalYearId, Date) serves date ranges within a year, and
            // (SourceType, SourceId) finds the entry posted for a given source record.
            e.HasIndex(je => je.Numero).IsUnique();
            e.HasIndex(je => new { je.FiscalYearId, je.Date });
            e.HasIndex(je => new { je.SourceType, je.SourceId });
            // Fiscal year, journal and creator are all Restrict, so none of them can be deleted
            // while any entry references it.
            e.HasOne(je => je.FiscalYear).WithMany().HasForeignKey(je => je.FiscalYearId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(je => je.Journal).WithMany().HasForeignKey(je => je.JournalCode)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(je => je.CreePar).WithMany().HasForeignKey(je => je.CreeParUserId)
                .OnDelete(DeleteBehavior.Restrict);
            // ContrePasseDe points an entry at another entry of the same table. Deleting the
            // referenced entry only clears ContrePasseDeId on the one that points to it.
            e.HasOne(je => je.ContrePasseDe).WithMany().HasForeignKey(je => je.ContrePasseDeId)
                .OnDelete(DeleteBehavior.SetNull);
            // Lines are deleted with their entry. The JournalLine block below declares the same
            // relationship again from the line side.
            e.HasMany(je => je.Lines).WithOne(l => l.Entry).HasForeignKey(l => l.EntryId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<JournalLine>(e =>
        {
            e.HasIndex(jl => jl.AccountId);
            e.HasIndex(jl => jl.EntryId);
            e.HasOne(jl => jl.Entry).WithMany(je => je.Lines).HasForeignKey(jl => jl.EntryId)
                .OnDelete(DeleteBehavior.Cascade);
            // An account that appears on any journal line cannot be deleted.
            e.HasOne(jl => jl.Account).WithMany().HasForeignKey(jl => jl.AccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<AccountingSetting>(e =>
        {
            e.HasKey(s => s.Id);
        });

        // Budget & prévisionnel
        modelBuilder.Entity<PurchaseReception>(e =>
        {
            // This extra PurchaseReception block only adds the DateEcheance index and merges with
            // the earlier configuration of the same entity.
            e.HasIndex(r => r.DateEcheance);
        });

        modelBuilder.Entity<CashMovement>(e =>
        {
            // The (SourceType, SourceId) index is added to the earlier CashMovement configuration,
            // so movements created by a given source record can be found.
            e.HasIndex(m => new { m.SourceType, m.SourceId });
        });

        modelBuilder.Entity<SupplierPayment>(e =>
        {
            // Numero and Mode are required, and Numero is unique. Supplier and treasury account
            // are Restrict, session and user are SetNull, and allocations are deleted with their
            // payment.
            e.Property(p => p.Numero).IsRequired();
            e.Property(p => p.Mode).IsRequired();
            e.HasIndex(p => p.Numero).IsUnique();
            e.HasIndex(p => new { p.SupplierId, p.Date });
            e.HasIndex(p => p.Date);
            e.HasOne(p => p.Supplier).WithMany().HasForeignKey(p => p.SupplierId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(p => p.TreasuryAccount).WithMany().HasForeignKey(p => p.TreasuryAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(p => p.CashSession).WithMany().HasForeignKey(p => p.CashSessionId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(p => p.User).WithMany().HasForeignKey(p => p.UserId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasMany(p => p.Allocations).WithOne(a => a.Payment).HasForeignKey(a => a.PaymentId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SupplierPaymentAllocation>(e =>
        {
            // An allocation names its target through the required SourceType and the SourceId. No
            // foreign key is configured for that pair, so the database does not check that the
            // target exists; the composite index finds every allocation for one target.
            e.Property(a => a.SourceType).IsRequired();
            e.HasIndex(a => a.PaymentId);
            e.HasIndex(a => new { a.SourceType, a.SourceId });
        });

        modelBuilder.Entity<ExpenseCategory>(e =>
        {
            // Category labels are unique under NOCASE. The linked account is held with Restrict
            // and cannot be deleted while a category uses it.
            e.Property(c => c.Libelle).IsRequired().UseCollation("NOCASE");
            e.HasIndex(c => c.Libelle).IsUnique();
            e.HasOne(c => c.Account).WithMany().HasForeignKey(c => c.AccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Expense>(e =>
        {
            // Expense numbers are unique, and (SupplierId, Statut) lists one supplier's expenses
            // by status. Category, supplier and treasury account are Restrict, while session and
            // user are SetNull.
            e.Property(x => x.Numero).IsRequired();
            e.Property(x => x.Libelle).IsRequired();
            e.HasIndex(x => x.Numero).IsUnique();
            e.HasIndex(x => x.Date);
            e.HasIndex(x => x.CategoryId);
            e.HasIndex(x => new { x.SupplierId, x.Statut });
            e.HasOne(x => x.Category).WithMany().HasForeignKey(x => x.CategoryId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Supplier).WithMany().HasForeignKey(x => x.SupplierId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.TreasuryAccount).WithMany().HasForeignKey(x => x.TreasuryAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.CashSession).WithMany().HasForeignKey(x => x.CashSessionId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // v2.1.0 — mapping des vues SQL de dettes fournisseurs.
        modelBuilder.Entity<SupplierDebtRow>(e =>
        {
            // The view is read with no key: rows can be queried but EF does not track or save
            // them. Because the entity is mapped with ToView, migrations do not create a table for
            // it.
            e.HasNoKey();
            e.ToView(SupplierDebtsViewName);
        });

        // Cycle achat→retour enrichi : lien optionnel réception↔série.
        modelBuilder.Entity<SerialNumber>(e =>
        {
            // The second SerialNumber block adds a (ProductId, Statut) index for finding a
            // product's serials in one status. It also adds an optional reception link, so
            // deleting a reception keeps its serials with a null ReceptionId.
            e.HasIndex(s => new { s.ProductId, s.Statut });
            e.HasOne(s => s.Reception).WithMany().HasForeignKey(s => s.ReceptionId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<SupplierReturn>(e =>
        {
            // Return numbers are unique. (SupplierId, Statut, Date) serves one supplier's returns
            // filtered by status and ordered by date, and its leading columns also serve narrower
            // filters.
            e.Property(r => r.Numero).IsRequired();
            e.Property(r => r.Statut).IsRequired();
            e.HasIndex(r => r.Numero).IsUnique();
            e.HasIndex(r => new { r.SupplierId, r.Statut, r.Date });
            e.HasIndex(r => r.Date);
            e.HasOne(r => r.Supplier).WithMany().HasForeignKey(r => r.SupplierId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(r => r.Reception).WithMany().HasForeignKey(r => r.ReceptionId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(r => r.User).WithMany().HasForeignKey(r => r.UserId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasMany(r => r.Lines).WithOne(l => l.Return).HasForeignKey(l => l.ReturnId)
                .OnDelete(DeleteBehavior.Cascade);
            // This is one-to-one with the foreign key ReturnId on SupplierCreditNote, and the
            // unique index on ReturnId below keeps it to one credit note per return. Restrict
            // prevents deleting a return that already has a credit note.
            e.HasOne(r => r.CreditNote).WithOne(c => c.Return).HasForeignKey<SupplierCreditNote>(c => c.ReturnId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SupplierReturnLine>(e =>
        {
            e.HasIndex(l => l.ReturnId);
            e.HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(l => l.SerialNumber).WithMany().HasForeignKey(l => l.SerialNumberId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SupplierCreditNote>(e =>
        {
            e.Property(c => c.Numero).IsRequired();
            e.Property(c => c.NumeroFournisseur).IsRequired().UseCollation("NOCASE");
            e.HasIndex(c => c.Numero).IsUnique();
            e.HasIndex(c => c.ReturnId).IsUnique();
            // The supplier's own number is unique per supplier under NOCASE. Two notes from one
            // supplier numbered "AV-12" and "av-12" collide, while the same number from two
            // suppliers is accepted.
            e.HasIndex(c => new { c.SupplierId, c.NumeroFournisseur }).IsUnique();
            e.HasIndex(c => c.Date);
            e.HasOne(c => c.Supplier).WithMany().HasForeignKey(c => c.SupplierId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(c => c.User).WithMany().HasForeignKey(c => c.UserId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasMany(c => c.Lines).WithOne(l => l.CreditNote).HasForeignKey(l => l.CreditNoteId)
                .OnDelete(DeleteBehavior.Cascade);
            // Lines and allocations are deleted with the credit note. Each line's ReturnLine link
            // is Restrict, so a return line cited on a credit note line cannot be deleted.
            e.HasMany(c => c.Allocations).WithOne(a => a.CreditNote).HasForeignKey(a => a.CreditNoteId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SupplierCreditNoteLine>(e =>
        {
            e.HasIndex(l => l.CreditNoteId);
            e.HasOne(l => l.ReturnLine).WithMany().HasForeignKey(l => l.ReturnLineId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SupplierCreditAllocation>(e =>
        {
            e.Property(a => a.SourceType).IsRequired();
            e.HasIndex(a => a.CreditNoteId);
            e.HasIndex(a => new { a.SourceType, a.SourceId });
        });

        modelBuilder.Entity<SupplierRefundReceived>(e =>
        {
            // Refunds received are stored in the SupplierRefundsReceived table with unique
            // numbers. Supplier, refunded credit note and treasury account are all Restrict, so
            // none can be deleted while a refund cites it.
            e.ToTable("SupplierRefundsReceived");
            e.Property(r => r.Numero).IsRequired();
            e.HasIndex(r => r.Numero).IsUnique();
            e.HasIndex(r => new { r.SupplierId, r.Date });
            e.HasOne(r => r.Supplier).WithMany().HasForeignKey(r => r.SupplierId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(r => r.CreditNote).WithMany().HasForeignKey(r => r.CreditNoteId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(r => r.TreasuryAccount).WithMany().HasForeignKey(r => r.TreasuryAccountId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(r => r.User).WithMany().HasForeignKey(r => r.UserId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // Scrap records are indexed by product and date. Product and serial are Restrict, so
        // scrapped items keep their product and serial rows, and deleting the user only clears
        // UserId.
        modelBuilder.Entity<ScrapRecord>(e =>
        {
            e.HasIndex(s => s.ProductId);
            e.HasIndex(s => s.Date);
            e.HasOne(s => s.Product).WithMany().HasForeignKey(s => s.ProductId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(s => s.SerialNumber).WithMany().HasForeignKey(s => s.SerialNumberId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(s => s.User).WithMany().HasForeignKey(s => s.UserId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // ═══ v2.2.3 — SÉCURITÉ ═══

        modelBuilder.Entity<LoginLockout>(e =>
        {
            // One lockout row per EmailHash; a second insert for the same hash fails on save.
            e.HasIndex(l => l.EmailHash).IsUnique();
        });

        modelBuilder.Entity<BackupRecord>(e =>
        {
            e.HasIndex(b => b.Date);
            e.HasIndex(b => b.Type);
        });

        modelBuilder.Entity<RestoreTest>(e =>
        {
            e.HasIndex(t => t.Date);
            e.HasIndex(t => t.BackupId);
        });

        modelBuilder.Entity<AuditLog>(e =>
        {
            // PrevHash and Hash are both NOT NULL, so every audit row must carry both values when
            // saved. The indexes serve filtering by local date, category, action and user.
            e.Property(a => a.PrevHash).IsRequired();
            e.Property(a => a.Hash).IsRequired();
            e.HasIndex(a => a.DateLocale);
            e.HasIndex(a => a.Categorie);
            e.HasIndex(a => a.Action);
            e.HasIndex(a => a.UserId);
        });

        modelBuilder.Entity<SchemaVersion>(e =>
        {
            // Version is the key itself, so each schema version can be recorded only once.
            e.HasKey(s => s.Version);
        });

        // ═══ v1.4.6 — OFFLINE-FIRST / SYNC BOUTIQUES ═══

        modelBuilder.Entity<OutboxEventRow>(e =>
        {
            // Numéros par poste uniques ; queue scrutée par statut.
            e.HasIndex(o => new { o.DeviceId, o.DeviceSeq }).IsUnique().HasDatabaseName("IX_outbox_events_device_seq");
            // Explicit database names pin these indexes to fixed names instead of EF's derived
            // IX_<table>_<columns> names.
            e.HasIndex(o => new { o.Status, o.DeviceSeq }).HasDatabaseName("IX_outbox_events_status");
        });

        modelBuilder.Entity<CloudStateRow>(e =>
        {
            // As with GoLive, the key is set by code and never generated by the database.
            e.Property(s => s.Id).ValueGeneratedNever();   // singleton d'id 1
        });

        modelBuilder.Entity<ProductCategory>(e =>
        {
            // Uniqueness rests on NameKey, not on the displayed Name. The self-reference uses
            // Restrict, so a category that still has subcategories cannot be deleted.
            e.Property(c => c.Name).IsRequired();
            e.Property(c => c.NameKey).IsRequired();
            e.HasIndex(c => c.NameKey).IsUnique();
            e.HasIndex(c => c.ParentId);
            e.HasOne(c => c.Parent).WithMany().HasForeignKey(c => c.ParentId)
                .OnDelete(DeleteBehavior.Restrict);
            // These members are derived for display, such as full path, indent level and labels,
            // and have no column.
            e.Ignore(c => c.FullName);
            e.Ignore(c => c.IsSubCategory);
            e.Ignore(c => c.Indent);
            e.Ignore(c => c.DisplayName);
            e.Ignore(c => c.StatusLabel);
            e.Ignore(c => c.TvaDisplay);
            e.Ignore(c => c.PrefixDisplay);   // calcul d'affichage, pas une colonne
        });

        modelBuilder.Entity<ProductUnit>(e =>
        {
            e.Property(u => u.Name).IsRequired();
            e.Property(u => u.NameKey).IsRequired();
            e.HasIndex(u => u.NameKey).IsUnique();
            e.Ignore(u => u.DecimalsLabel);
            e.Ignore(u => u.OriginLabel);
        });

        modelBuilder.Entity<ReferenceSequence>(e =>
        {
            // Each prefix owns exactly one row, keyed by the prefix string itself.
            e.HasKey(r => r.Prefix);
        });

        modelBuilder.Entity<ProductImage>(e =>
        {
            e.Property(i => i.FileName).IsRequired();
            // Two images cannot share a FileName; a duplicate fails on save.
            e.HasIndex(i => i.FileName).IsUnique();
        });

        modelBuilder.Entity<Product>(e =>
        {
            // A category used by any product cannot be deleted. The CategoryId index serves
            // listing a category's products.
            e.HasOne(p => p.Category).WithMany().HasForeignKey(p => p.CategoryId)
             .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(p => p.CategoryId);
        });

        // This second PurchaseLine block adds two more ignored members to the first block's list.
        modelBuilder.Entity<PurchaseLine>(e =>
        {
            // Conversion d'unités de l'achat — affichage uniquement.
            e.Ignore(l => l.HasConversion);
            e.Ignore(l => l.ConversionDisplay);
        });

        modelBuilder.Entity<ProductAttribute>(e =>
        {
            e.Property(a => a.Name).IsRequired();
            // Attributes are unique by NameKey. Their values use Restrict, so an attribute that
            // still has values cannot be deleted.
            e.HasIndex(a => a.NameKey).IsUnique();
            e.Ignore(a => a.StatusLabel);
            e.HasMany(a => a.Values).WithOne(v => v.Attribute)
             .HasForeignKey(v => v.AttributeId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ProductAttributeValue>(e =>
        {
            e.Property(v => v.Name).IsRequired();
            // Value names are unique within one attribute by NameKey, and the same name may exist
            // under another attribute.
            e.HasIndex(v => new { v.AttributeId, v.NameKey }).IsUnique();
            e.Ignore(v => v.HasColor);
            e.Ignore(v => v.SwatchColor);
        });

        modelBuilder.Entity<ProductAttributeLink>(e =>
        {
            // A product links to a given attribute once. Links are deleted with the product but
            // block deleting the attribute.
            e.HasIndex(l => new { l.ProductId, l.AttributeId }).IsUnique();
            e.HasOne(l => l.Product).WithMany(p => p.AttributeLinks)
             .HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(l => l.Attribute).WithMany()
             .HasForeignKey(l => l.AttributeId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ProductVariant>(e =>
        {
            // Variants are deleted with their product. Reference and CodeBarre are indexed without
            // a unique rule, so two variants may share either value.
            e.HasOne(v => v.Product).WithMany(p => p.Variants)
             .HasForeignKey(v => v.ProductId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(v => v.ProductId);
            e.HasIndex(v => v.Reference);
            e.HasIndex(v => v.CodeBarre);
        });

        modelBuilder.Entity<ProductVariantValue>(e =>
        {
            // The composite key lets a variant hold a given attribute value only once. Pairs are
            // deleted with the variant, but a value used by any variant cannot be deleted.
            e.HasKey(v => new { v.VariantId, v.AttributeValueId });
            e.HasOne(v => v.Variant).WithMany(x => x.Values)
             .HasForeignKey(v => v.VariantId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(v => v.AttributeValue).WithMany()
             .HasForeignKey(v => v.AttributeValueId).OnDelete(DeleteBehavior.Restrict);
        });

        // SAV / Options — configuration additionnelle sur produit.
        modelBuilder.Entity<OptionGroup>(e =>
        {
            // Option groups are unique by NameKey.
            e.HasIndex(g => g.NameKey).IsUnique();
        });
        modelBuilder.Entity<OptionChoice>(e =>
        {
            e.HasOne(c => c.Group).WithMany(g => g.Choices)
             .HasForeignKey(c => c.GroupId).OnDelete(DeleteBehavior.Restrict);
            // Choice names are unique within a group. A group with choices cannot be deleted, nor
            // can a product or variant that a choice links to.
            e.HasIndex(c => new { c.GroupId, c.NameKey }).IsUnique();
            e.HasOne(c => c.LinkedProduct).WithMany()
             .HasForeignKey(c => c.LinkedProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(c => c.LinkedVariant).WithMany()
             .HasForeignKey(c => c.LinkedVariantId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<ProductOptionGroupLink>(e =>
        {
            // A product links to a given option group once. Links are deleted with the product and
            // block deleting the group.
            e.HasIndex(l => new { l.ProductId, l.GroupId }).IsUnique();
            e.HasOne(l => l.Product).WithMany(p => p.OptionGroupLinks)
             .HasForeignKey(l => l.ProductId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(l => l.Group).WithMany()
             .HasForeignKey(l => l.GroupId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<ProductComponent>(e =>
        {
            e.HasIndex(c => c.ProductId);
            e.HasOne(c => c.Product).WithMany(p => p.Components)
             .HasForeignKey(c => c.ProductId).OnDelete(DeleteBehavior.Cascade);
            // Components are deleted with the parent product but block deleting the component
            // product or component variant.
            e.HasOne(c => c.ComponentProduct).WithMany()
             .HasForeignKey(c => c.ComponentProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(c => c.ComponentVariant).WithMany()
             .HasForeignKey(c => c.ComponentVariantId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<SaleLineOption>(e =>
        {
            e.HasIndex(o => o.SaleLineId);
            e.HasIndex(o => o.OptionChoiceId);
            // Options are deleted with their sale line. OptionChoiceId is indexed, but no
            // relationship is configured for it here.
            e.HasOne(o => o.SaleLine).WithMany(l => l.Options)
             .HasForeignKey(o => o.SaleLineId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<StockConsumption>(e =>
        {
            // A second consumption row with the same BatchKey, component product and component
            // variant fails on save.
            e.HasIndex(c => new { c.BatchKey, c.ComponentProductId, c.ComponentVariantId })
             .IsUnique();
        });

        // Traçabilité par lot.
        modelBuilder.Entity<ProductLot>(e =>
        {
            // Unicité par article : un numéro de lot par variante.
            e.HasIndex(l => new { l.VariantId, l.NumeroKey }).IsUnique();
            // The remaining indexes serve lookups by product, by lot number across variants and by
            // expiry date. Lots are deleted with their product or with their variant.
            e.HasIndex(l => l.ProductId);
            e.HasIndex(l => l.NumeroKey);
            e.HasIndex(l => l.DateExpiration);
            e.HasOne(l => l.Product).WithMany().HasForeignKey(l => l.ProductId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(l => l.Variant).WithMany().HasForeignKey(l => l.VariantId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<StockMovementLot>(e =>
        {
            e.HasIndex(a => a.StockMovementId);
            e.HasIndex(a => a.LotId);
            e.HasIndex(a => a.SaleLineId);
            // Lot allocations are deleted with their stock movement or with their lot, while
            // deleting a sale line only clears SaleLineId.
            e.HasOne(a => a.StockMovement).WithMany()
                .HasForeignKey(a => a.StockMovementId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(a => a.Lot).WithMany().HasForeignKey(a => a.LotId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(a => a.SaleLine).WithMany().HasForeignKey(a => a.SaleLineId)
                .OnDelete(DeleteBehavior.SetNull);
        });
        modelBuilder.Entity<InventoryCountLot>(e =>
        {
            e.HasIndex(c => c.CountLineId);
            // Counted lot quantities are deleted with their count line or with their lot.
            e.HasOne(c => c.CountLine).WithMany().HasForeignKey(c => c.CountLineId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(c => c.Lot).WithMany().HasForeignKey(c => c.LotId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // ───────── Grille de variantes dynamique ─────────
        ConfigureVariantLine<StockMovement>(modelBuilder);
        // Each entity listed here passes through the same generic ConfigureVariantLine helper, and
        // a type left off this list does not receive that configuration.
        ConfigureVariantLine<SerialNumber>(modelBuilder);
        ConfigureVariantLine<SaleLine>(modelBuilder);
        ConfigureVariantLine<PurchaseLine>(modelBuilder);
        ConfigureVariantLine<CreditNoteLine>(modelBuilder);
        ConfigureVariantLine<SupplierReturnLine>(modelBuilder);
        ConfigureVariantLine<ScrapRecord>(modelBuilder);
        ConfigureVariantLine<StockAdjustment>(modelBuilder);
        ConfigureVariantLine<InventoryCountLine>(modelBuilder);
        ConfigureVariantLine<InventoryCountSerial>(modelBuilder);

        // ───────── v2.3.45 — Compteurs documentaires ─────────
        modelBuilder.Entity<DocumentCounter>(e =>
        {
            // SeriesKey is the primary key. The (DocType, DeviceCode, Year) index serves finding
            // the counters of one document type for a device and a year.
            e.HasKey(c => c.SeriesKey);
            e.HasIndex(c => new { c.DocType, c.DeviceCode, c.Year });
        });

        // ───────── v2.3.46 — Frontières internes de clôture ─────────
        modelBuilder.Entity<PeriodClosure>(e =>
        {
            // Closures are indexed by the date they close up to and by the moment they were
            // closed.
            e.HasIndex(p => p.ClosedUntilDate);
            e.HasIndex(p => p.ClosedAtUtc);
        });

        // ───────── NUMERIC pour toutes les colonnes de dinars et quantités ─────────
        // L'attribut [QuantityColumn] identifie les colonnes qui contiennent des
        // valeurs monétaires (dinars, prix, montants) ou des quantités ; leur type
        // de colonne est NUMERIC en base.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // This pass has to come after every Entity<T> call above, because it only visits
            // entity types already in the model. An entity registered later would keep its default
            // column types.
            foreach (var prop in entityType.GetProperties())
            {
                // PropertyInfo is null for shadow properties, which makes the whole test null, and
                // null == true is false, so such properties are skipped.
                if (prop.PropertyInfo?.IsDefined(typeof(QuantityColumnAttribute)) == true)
                {
                    prop.SetColumnType("NUMERIC");
                }
            }
        }
    }
}
