using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System.IO;
using System.Threading;

namespace Mon_Gestionnaire_Pro.Services.Stock
{
    /// <summary>
    /// Dépôt courant porté par la tâche : tout mouvement de stock qui ne précise
    /// pas son magasin (ventes, transferts, achats, corrections…) s'opère dans
    /// ce dépôt. Les services statiques historiques restant inchangés, c'est par
    /// zone ambiante que le contexte est transmis — et il est restitué à
    /// l'identique dans les continuations de la tâche.
    /// Par défaut, le poste de caisse vend depuis son magasin de rattachement
    /// (fichier poste.depot) ; repli = magasin principal si ce fichier est absent
    /// ou pointe un magasin hors service.
    /// </summary>
    public static class WarehouseContext
    {
        /// <summary>Magasin de rattachement désigné pour ce poste (null = principal).</summary>
        public static int? StationWarehouseId { get; set; }

        /// <summary>Dépôt à appliquer aux opérations sans magasin explicite (null = principal).</summary>
        public static int? Current
        {
            // The separate flag lets a scope force null, meaning the main store, even when the
            // till has its own store; a null override alone could not be told apart from no
            // override.
            get => OverrideSet.Value ? Override.Value : StationWarehouseId;
        }

        public static IDisposable Use(int? warehouseId)
        {
            // The previous pair is captured so nested scopes unwind in order, each restoring
            // exactly what was active when it opened.
            var previous = (Override.Value, OverrideSet.Value);
            Override.Value = warehouseId;
            OverrideSet.Value = true;
            return new Scope(() => { Override.Value = previous.Item1; OverrideSet.Value = previous.Item2; });
        }

        /// <summary>
        /// AsyncLocal values flow into awaited continuations but changes made inside a child task
        /// do not leak back to the caller.
        /// </summary>
        private static readonly AsyncLocal<int?> Override = new();
        private static readonly AsyncLocal<bool> OverrideSet = new();

        private sealed class Scope : IDisposable
        {
            private Action? _restore;

            public Scope(Action restore)
            {
                _restore = restore;
            }

            public void Dispose()
            {
                // Clearing the action makes a second Dispose a no-op, so it cannot restore an
                // outer state after a later scope changed it.
                _restore?.Invoke();
                _restore = null;
            }
        }

        private static string StationFile => Path.Combine(AppConfig.DataDirectory, "poste.depot");

        public static async Task LoadStationAsync(AppDbContext db)
        {
            // Reset first, so a missing file, unknown uid, inactive or main store, or any read
            // error all fall back to the main store.
            StationWarehouseId = null;
            try
            {
                if (!File.Exists(StationFile)) return;
                var uid = (await File.ReadAllTextAsync(StationFile)).Trim();
                // The main store is excluded because null already stands for it; only an active
                // secondary store is kept.
                StationWarehouseId = (await db.Warehouses.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.WarehouseUid == uid && x.Actif && !x.EstPrincipal))?.Id;
            }
            catch (Exception ex)
            {
                LoggerService.LogWarning("STOCK", "Dépôt du poste illisible : " + ex.Message);
            }
        }

        /// <summary>Lecture synchrone du magasin de rattachement du poste.</summary>
        public static void LoadStation(AppDbContext db)
        {
            StationWarehouseId = null;
            try
            {
                if (!File.Exists(StationFile)) return;
                var uid = File.ReadAllText(StationFile).Trim();
                StationWarehouseId = db.Warehouses.AsNoTracking()
                    .Where(x => x.WarehouseUid == uid && x.Actif && !x.EstPrincipal)
                    .Select(x => (int?)x.Id).FirstOrDefault();
            }
            catch (Exception ex)
            {
                LoggerService.LogWarning("STOCK", "Dépôt du poste illisible : " + ex.Message);
            }
        }

        public static void SaveStation(Warehouse? warehouse)
        {
            // A null or main store clears the station and deletes the file, so the next load falls
            // back to the main store.
            StationWarehouseId = warehouse is { EstPrincipal: false } ? warehouse.Id : null;
            try
            {
                if (StationWarehouseId is null)
                {
                    if (File.Exists(StationFile)) File.Delete(StationFile);
                }
                else File.WriteAllText(StationFile, warehouse!.WarehouseUid);
            }
            catch (Exception ex)
            {
                LoggerService.LogWarning("STOCK", "Enregistrement du dépôt du poste impossible : " + ex.Message);
            }
        }
    }

    /// <summary>Stock d'un article (ou variante) dans un magasin précis.</summary>
    public sealed record WarehouseStock(int ProductId, int? VariantId, int WarehouseId, decimal Quantite);
}
