using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using SkiaSharp;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Gère le stockage, la compression et le cache bitmap des images produit.
    /// </summary>
    public static class ProductImageService
    {
        public const int MaxSide = 800;
        public const int JpegQuality = 82;

        /// <summary>
        /// Keys ignore case, matching Windows paths. A failed decode is not cached, so it is
        /// retried on the next call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Bitmap?> _bitmapCache = new(StringComparer.OrdinalIgnoreCase);

        public static string ImagesDirectory
        {
            get
            {
                var dir = Path.Combine(AppConfig.DataDirectory, "images", "products");
                return dir;
            }
        }

        /// <summary>
        /// Répertoire historique (LocalApplicationData) vers lequel d'anciens
        /// chemins peuvent encore pointer ; consulté en dernier recours par
        /// <see cref="ResolvePath"/>.
        /// </summary>
        public static string LegacyImagesDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MonGestionnairePro", "images", "products");

        /// <summary>
        /// Résout un chemin quelconque en fichier existant. Cherche d'abord le
        /// chemin tel quel (absolu valide), puis par nom de fichier dans le
        /// répertoire actuel puis dans le répertoire historique.
        /// </summary>
        public static string? ResolvePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // A path that exists as given wins. Otherwise only the file name is kept and
                // looked up in the current directory, then in the legacy one.
                if (File.Exists(path)) return path;

                var name = Path.GetFileName(path);
                if (string.IsNullOrEmpty(name)) return null;

                var candidate = Path.Combine(ImagesDirectory, name);
                if (File.Exists(candidate)) return candidate;

                var legacyCandidate = Path.Combine(LegacyImagesDirectory, name);
                return File.Exists(legacyCandidate) ? legacyCandidate : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool Exists(string? path)
        {
            return ResolvePath(path) != null;
        }

        /// <summary>
        /// Redimensionne à ≤ <see cref="MaxSide"/> px et encode en JPEG qualité 82.
        /// </summary>
        public static byte[]? Compress(string sourceFilePath)
        {
            try
            {
                using var source = SKBitmap.Decode(sourceFilePath);
                if (source == null || source.Width <= 0 || source.Height <= 0) return null;

                // The scale is never above 1, so small images are not enlarged. For example,
                // 1600×1200 gives 0.5 and 800×600, while 400×300 stays unchanged.
                var scale = Math.Min(1f, MaxSide / (float)Math.Max(source.Width, source.Height));
                // Each side is clamped to at least 1 pixel, so a very thin image such as 4000×1
                // never produces a zero-size surface.
                var newWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
                var newHeight = Math.Max(1, (int)Math.Round(source.Height * scale));

                using var surface = SKSurface.Create(new SKImageInfo(newWidth, newHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
                var canvas = surface.Canvas;
                // JPEG has no alpha channel, so the canvas is filled with white first and
                // transparent areas come out white instead of black.
                canvas.Clear(SKColors.White);

                using var image = SKImage.FromBitmap(source);
                canvas.DrawImage(image, new SKRect(0, 0, newWidth, newHeight),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                canvas.Flush();

                using var snapshot = surface.Snapshot();
                using var encoded = snapshot.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
                return encoded?.ToArray();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ProductImageService.Compress");
                return null;
            }
        }

        /// <summary>
        /// Compresse l'image source et l'enregistre dans le répertoire géré par
        /// l'application. Retourne le chemin absolu du fichier créé.
        /// </summary>
        public static string? SaveImage(string sourceFilePath)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
                return null;

            try
            {
                var data = Compress(sourceFilePath);
                if (data == null || data.Length == 0) return null;

                // File names are built from a fresh GUID, so a save never overwrites an existing
                // image. Loading the bitmap right after writing fills the cache.
                Directory.CreateDirectory(ImagesDirectory);
                var fileName = $"prod_{Guid.NewGuid():N}.jpg";
                var targetPath = Path.Combine(ImagesDirectory, fileName);
                File.WriteAllBytes(targetPath, data);
                GetBitmap(targetPath);
                return targetPath;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ProductImageService.SaveImage");
                return null;
            }
        }

        /// <summary>
        /// Enregistre l'image en base de données pour sauvegarde/restauration
        /// complète. Les doublons (même nom de fichier) sont ignorés.
        /// </summary>
        public static void StoreInDatabase(AppDbContext db, string path)
        {
            var resolved = ResolvePath(path);
            if (resolved == null) return;
            var name = Path.GetFileName(resolved);
            // Both the pending entities and the database are checked, so repeated calls before
            // SaveChanges do not add the same file name twice. Nothing is saved here; the caller
            // must call SaveChanges.
            if (db.ProductImages.Local.Any(i => i.FileName == name)
                || db.ProductImages.Any(i => i.FileName == name))
                return; // déjà stockée

            var bytes = File.ReadAllBytes(resolved);
            // Recompresse à la volée si l'image est trop lourde
            if (bytes.Length > 400_000)
                bytes = Compress(resolved) ?? bytes;

            db.ProductImages.Add(new ProductImage
            {
                FileName = name,
                Data = bytes,
                DateCreation = DateTime.Now
            });
        }

        /// <summary>
        /// Enregistre en base les images référencées par les produits et les
        /// variantes qui ne l'étaient pas encore, et recrée sur disque celles
        /// qui n'existent plus qu'en base.
        /// </summary>
        public static void SyncWithDatabase(AppDbContext db)
        {
            try
            {
                // Toutes les références connues (produits + variantes)
                var referenced = db.Products.AsNoTracking()
                    .Where(p => p.ImagePath != null && p.ImagePath != "")
                    .Select(p => p.ImagePath)
                    .Concat(db.ProductVariants.AsNoTracking()
                    .Where(v => v.ImagePath != null && v.ImagePath != "")
                    .Select(v => v.ImagePath))
                    .Distinct()
                    .ToList();

                // Stored names ignore case, so the check against file names from paths is
                // case-insensitive in memory, while the single-row lookup below uses the
                // database's own comparison.
                var storedNames = db.ProductImages.AsNoTracking()
                    .Select(i => i.FileName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var path in referenced)
                {
                    var name = Path.GetFileName(path);
                    if (string.IsNullOrEmpty(name)) continue;

                    // Récupère depuis la base si le fichier a disparu du disque
                    if (!Exists(path) && storedNames.Contains(name))
                    {
                        var bytes = db.ProductImages.AsNoTracking()
                            .Where(i => i.FileName == name)
                            .Select(i => i.Data)
                            .FirstOrDefault();
                        if (bytes != null && bytes.Length > 0)
                        {
                            Directory.CreateDirectory(ImagesDirectory);
                            File.WriteAllBytes(Path.Combine(ImagesDirectory, name), bytes);
                            // A file restored from the database is not also stored back into it.
                            continue;
                        }
                    }

                    // Sauvegarde en base si le fichier est sur disque mais absent de la base
                    if (Exists(path) && !storedNames.Contains(name))
                    {
                        StoreInDatabase(db, path);
                        // The name is recorded right away, so a later path with the same file name
                        // is not stored again in this pass.
                        storedNames.Add(name);
                    }
                }
                // One SaveChanges call commits every image added in the loop. On failure the
                // pending additions are discarded.
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                // Evite de figer le ChangeTracker du contexte après une erreur.
                db.ChangeTracker.Clear();
                LoggerService.LogException(ex, "ProductImageService.SyncWithDatabase");
            }
        }

        /// <summary>
        /// Retourne un <see cref="Bitmap"/> mis en cache pour le chemin donné, ou
        /// null si le fichier est introuvable ou illisible.
        /// </summary>
        public static Bitmap? GetBitmap(string? path)
        {
            var resolved = ResolvePath(path);
            if (resolved == null) return null;

            if (_bitmapCache.TryGetValue(resolved, out var cached))
                return cached;

            try
            {
                var bitmap = new Bitmap(resolved);
                // A concurrent call may decode the same file twice, and the last write to the
                // cache wins.
                _bitmapCache[resolved] = bitmap;
                return bitmap;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Erreur décodage bitmap '{resolved}': {ex.Message}");
                return null;
            }
        }

        public static void Invalidate(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Both the raw key and the resolved key are removed, because the cache is keyed by
            // resolved path and the given path may differ.
            _bitmapCache.TryRemove(path, out _);
            var resolved = ResolvePath(path);
            if (resolved != null) _bitmapCache.TryRemove(resolved, out _);
        }
    }
}
