using System.Text.Json;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services.Import;

public static partial class ImportService
{
    /// <summary>
    /// L'écriture d'un groupe d'import : chaque création et chaque mise à jour est tenue au journal
    /// du groupe (avec l'état d'avant pour une mise à jour), les stocks initiaux portent le groupe
    /// comme source, et l'avancement est rapporté lot par lot.
    /// </summary>
    private sealed class BatchWriter
    {
        private readonly int _total;
        private readonly IProgress<ImportProgress>? _progress;
        private int _done;

        public BatchWriter(AppDbContext db, ImportBatch batch, User user, ImportOptions options, DateTime now,
            int total, IProgress<ImportProgress>? progress, CancellationToken token)
        {
            Db = db;
            Batch = batch;
            User = user;
            Options = options;
            Now = now;
            Token = token;
            _total = total;
            _progress = progress;
        }

        public AppDbContext Db { get; }
        public ImportBatch Batch { get; }
        public User User { get; }
        public ImportOptions Options { get; }
        public DateTime Now { get; }
        public CancellationToken Token { get; }

        /// <summary>Tient au journal un enregistrement créé par l'import (son Id doit être connu).</summary>
        public void Created(string entityType, int id)
        {
            Db.ImportBatchRecords.Add(new ImportBatchRecord
            {
                BatchId = Batch.Id, EntityType = entityType, EntityId = id, Action = "Create"
            });
        }

        /// <summary>
        /// Tient au journal un enregistrement modifié, avec les valeurs d'avant de ses propriétés
        /// changées et les détails joints (mouvements de stock remplacés), pour que l'annulation
        /// les rétablisse.
        /// </summary>
        public void Updated(string entityType, int id, EntityEntry entry, Dictionary<string, object?>? details = null)
        {
            var before = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var property in entry.Properties)
            {
                if (property.Metadata.IsPrimaryKey()) continue;
                if (!Equals(property.OriginalValue, property.CurrentValue))
                    before[property.Metadata.Name] = property.OriginalValue;
            }
            if (details is not null)
            {
                foreach (var (key, value) in details) before[key] = value;
            }

            Db.ImportBatchRecords.Add(new ImportBatchRecord
            {
                BatchId = Batch.Id, EntityType = entityType, EntityId = id, Action = "Update",
                BeforeJson = JsonSerializer.Serialize(before, Json)
            });
        }

        /// <summary>Entrée de stock initial d'un produit (ou d'une variante), rattachée au groupe d'import.</summary>
        public void InitialStock(Product product, decimal quantity, string label, decimal unitCost, DateTime date,
            ProductVariant? variant, IReadOnlyList<LotPick>? lots = null)
        {
            StockMovementService.Record(Db, product, quantity, "StockInitial", label, "Import", Batch.Id, Batch.Numero,
                User.Id, unitCost, date, variant, lots: lots);
        }

        public Task SaveAsync() => Db.SaveChangesAsync(Token);

        /// <summary>Enregistre le journal et ce qui reste en attente, puis rapporte les lignes traitées.</summary>
        public async Task FlushAsync(int processed = 0)
        {
            await Db.SaveChangesAsync(Token);
            _done += processed;
            _progress?.Report(new ImportProgress($"Import des lignes… {Math.Min(_done, _total):N0} / {_total:N0}", _done, _total));
            Token.ThrowIfCancellationRequested();
        }
    }
}
