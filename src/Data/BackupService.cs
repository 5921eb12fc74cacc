/*
 * Offers nested transactions by turning inner begins into savepoints on the open transaction, and
 * runs pre-save passes over the change tracker. BeforeSave takes one snapshot of tracked entries,
 * hands variant-less products to MirrorDefaults, recomputes totals of multi-variant products whose
 * variants changed, and hands new lines with no variant to AssignVariants. An async-local flag,
 * set through a disposable scope, is kept per async flow.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Data
{
    public static class TransactionExtensions
    {
        /// <summary>
        /// With no open transaction this starts a real one; otherwise it creates a uniquely named
        /// savepoint and returns a wrapper, so callers use the same commit, rollback and dispose
        /// pattern at any depth while only the outermost transaction commits to the database.
        /// </summary>
        public static async System.Threading.Tasks.Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction> BeginNestableTransactionAsync(
            this Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade database,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var parent = database.CurrentTransaction;
            if (parent is null)
                return await database.BeginTransactionAsync(cancellationToken);

            // The "N" format gives 32 hex digits with no hyphens, so the name is a plain
            // identifier that is unique for each nested call.
            string name = "sp_" + System.Guid.NewGuid().ToString("N");
            await parent.CreateSavepointAsync(name, cancellationToken);
            return new SavepointScope(parent, name);
        }

        /// <summary>
        /// Commit releases the savepoint and Rollback returns to it, both marking the scope
        /// complete; the remaining savepoint members pass straight through to the outer
        /// transaction.
        /// </summary>
        private sealed class SavepointScope : Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction
        {
            private readonly Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction _outer;
            private readonly string _name;
            /// <summary>
            /// Set by commit or rollback, making later Rollback and Dispose calls no-ops, so
            /// disposing after a commit keeps the work.
            /// </summary>
            private bool _completed;

            public SavepointScope(Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction outer, string name)
            {
                _outer = outer;
                _name = name;
            }

            /// <summary>
            /// The savepoint lives inside the outer transaction, so it reports that transaction's
            /// identity.
            /// </summary>
            public System.Guid TransactionId => _outer.TransactionId;
            public bool SupportsSavepoints => _outer.SupportsSavepoints;

            public void Commit() { _outer.ReleaseSavepoint(_name); _completed = true; }
            public async System.Threading.Tasks.Task CommitAsync(System.Threading.CancellationToken cancellationToken = default)
            { await _outer.ReleaseSavepointAsync(_name, cancellationToken); _completed = true; }

            public void Rollback()
            {
                if (_completed) return; // idempotent, comme les transactions EF
                _outer.RollbackToSavepoint(_name); _completed = true;
            }
            public async System.Threading.Tasks.Task RollbackAsync(System.Threading.CancellationToken cancellationToken = default)
            { if (_completed) return; await _outer.RollbackToSavepointAsync(_name, cancellationToken); _completed = true; }

            public void CreateSavepoint(string name) => _outer.CreateSavepoint(name);
            public System.Threading.Tasks.Task CreateSavepointAsync(string name, System.Threading.CancellationToken cancellationToken = default)
                => _outer.CreateSavepointAsync(name, cancellationToken);
            public void RollbackToSavepoint(string name) => _outer.RollbackToSavepoint(name);
            public System.Threading.Tasks.Task RollbackToSavepointAsync(string name, System.Threading.CancellationToken cancellationToken = default)
                => _outer.RollbackToSavepointAsync(name, cancellationToken);
            public void ReleaseSavepoint(string name) => _outer.ReleaseSavepoint(name);
            public System.Threading.Tasks.Task ReleaseSavepointAsync(string name, System.Threading.CancellationToken cancellationToken = default)
                => _outer.ReleaseSavepointAsync(name, cancellationToken);

            /// <summary>
            /// Disposing without Commit rolls back to the savepoint, undoing only this scope's work
            /// while the outer transaction stays open.
            /// </summary>
            public void Dispose() => Rollback();
            public async System.Threading.Tasks.ValueTask DisposeAsync() => await RollbackAsync();
        }
    }

    internal static partial class VariantSync
    {
        /// <summary>
        /// Autorise le repli de variante dans le flux asynchrone courant.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<bool> _allowFallbackForSync =
            new System.Threading.AsyncLocal<bool>();

        /// <summary>
        /// Returns a scope that restores the previous flag on dispose, so nested scopes unwind
        /// correctly: an inner scope opened while the flag is already true leaves it true when
        /// disposed.
        /// </summary>
        internal static System.IDisposable AllowFallbackVariantScope()
        {
            bool previous = _allowFallbackForSync.Value;
            _allowFallbackForSync.Value = true;
            return new FallbackScope(previous);
        }

        private sealed class FallbackScope : System.IDisposable
        {
            private readonly bool _previous;
            public FallbackScope(bool previous) => _previous = previous;
            public void Dispose() => _allowFallbackForSync.Value = _previous;
        }

        /// <summary>Variantes suivies (non supprimées) d'un produit.</summary>
        private static System.Collections.Generic.List<ProductVariant> LocalVariantsOf(AppDbContext db, Product product) =>
            db.ChangeTracker.Entries<ProductVariant>()
                .Where(e => e.State != EntityState.Deleted
                            && (ReferenceEquals(e.Entity.Product, product)
                                || (product.Id > 0 && e.Entity.ProductId == product.Id)))
                .Select(e => e.Entity)
                .ToList();

        /// <summary>
        /// All three passes use the entry list taken once here, so entities that a pass starts
        /// tracking are not seen by later passes in the same call. Returns true if any pass reports
        /// a change.
        /// </summary>
        public static bool BeforeSave(AppDbContext db)
        {
            var entries = db.ChangeTracker.Entries().ToList();
            bool changed = false;

            // 1) Produits sans variantes ajoutés ou modifiés.
            var dirtyProducts = entries
                .Where(e => e.Entity is Product && e.State is EntityState.Modified or EntityState.Added)
                .Select(e => (Product)e.Entity)
                .ToList();
            // Only products with HasVariants false are handed to MirrorDefaults.
            if (dirtyProducts.Count > 0)
                changed |= MirrorDefaults(db, dirtyProducts.Where(p => !p.HasVariants).ToList());

            // 2) Agrégats produit multi-variantes recalculés seulement si la sauvegarde
            //    en cours touche une variante.
            changed |= RecomputeAggregates(db, entries);

            // 3) Nouvelles lignes sans variante : rattachement d'une variante.
            var newLines = entries
                .Where(e => e.State == EntityState.Added
                            && e.Entity is IVariantLine l
                            && l.VariantId == null && l.Variant == null)
                .Select(e => (IVariantLine)e.Entity)
                .ToList();
            // Only added lines with neither a VariantId nor a Variant navigation are passed on;
            // lines already pointing at a variant are left untouched.
            if (newLines.Count > 0)
                changed |= AssignVariants(db, newLines);

            return changed;
        }

        private static bool RecomputeAggregates(AppDbContext db, List<Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry> entries)
        {
            var trackedVariants = entries
                .Where(e => e.Entity is ProductVariant && e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                .Select(e => (ProductVariant)e.Entity)
                .ToList();
            if (trackedVariants.Count == 0) return false;

            var changed = false;
            // Keeps one recomputation per product even when several of its variants changed in the
            // same save.
            var touchedProducts = new HashSet<Product>();
            foreach (var variant in trackedVariants)
            {
                // When the navigation is unset, falls back to ProductId; Find checks tracked
                // entities before querying, and an unsaved variant with no product is skipped.
                var product = variant.Product ?? (variant.ProductId > 0 ? db.Products.Find(variant.ProductId) : null);
                if (product is null || !product.HasVariants || !touchedProducts.Add(product)) continue;

                // Loads stored variants into the tracker so LocalVariantsOf sums all of them, not
                // only the changed ones; deleted variants are excluded there and drop out of the
                // totals.
                if (product.Id > 0) db.ProductVariants.Where(v => v.ProductId == product.Id).Load();
                var the = LocalVariantsOf(db, product);
                decimal stot = the.Sum(v => v.Quantity);
                decimal errtot = the.Sum(v => v.StockDefectueux);
                decimal constot = the.Sum(v => v.Quantity * v.PrixAchat);
                // Weighted purchase price: 2 units at 10 and 3 at 20 give (20 + 60) / 5 = 16. With
                // zero total stock it falls back to the plain average of prices, and with no
                // variants left it keeps the product's own price.
                decimal achat = stot > 0 ? constot / stot : (the.Count > 0 ? the.Average(v => v.PrixAchat) : product.PrixAchat);

                if (product.Quantity != stot) product.Quantity = stot;
                if (product.StockDefectueux != errtot) product.StockDefectueux = errtot;
                if (product.PrixAchat != achat) product.PrixAchat = achat;
                // Set for every processed product, even when none of the three values differed.
                changed = true;
            }
            return changed;
        }
    }
}
