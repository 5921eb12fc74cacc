/*
 * Collects product photos, variant photos and operation attachments from the database, identifies
 * each by the SHA-256 of its bytes, and exchanges them with the cloud API in both directions. For
 * upload, LocalMediaAsync builds the local list, and UploadMissingAsync drops entries already
 * recorded as sent. It then asks the server, in batches of 500, which ones it lacks, sends those,
 * and records the whole batch as sent. For download, DownloadMissingAsync finds image paths in the
 * received-name form whose bytes are not stored, and attachments with empty data. It fetches them,
 * checks size and hash, and stores them. The sent list is a lazily loaded set shared by the
 * process behind one lock, and it is reloaded when the tenant-derived file path changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Synchronisation avec le cloud des photos d'articles, des photos de variantes
/// et des pièces jointes d'opérations. Chaque fichier est identifié par le
/// SHA-256 de ses octets ; les photos reçues du cloud portent ce SHA-256 dans
/// leur nom de fichier (<see cref="ShaFromReceivedName"/>).
/// </summary>
public static class CloudMediaSync
{
    /// <summary>Type de module des références de fichiers.</summary>
    public const string ModuleType = "MediaRef";

    /// <summary>Types de fichier.</summary>
    public const string Product = "produit";
    public const string Variant = "variante";
    public const string Attachment = "piece-jointe";

    /// <summary>Photos reçues du cloud : fichier nommé m_{sha256}.{ext}.</summary>
    public const string ReceivedPrefix = "m_";

    /// <summary>Tailles maximales acceptées ; un fichier plus gros n'est ni
    /// envoyé ni accepté.</summary>
    public const int MaxImageBytes = 2_097_152;
    public const int MaxAttachmentBytes = 5_242_880;

    /// <summary>Nombre de fichiers vérifiés auprès du serveur par lot.</summary>
    private const int BatchSize = 500;

    /// <summary>Clé d'un article : Reference, sinon CodeBarre, sinon le nom.</summary>
    internal static string ProductKey(Product p)
        => string.IsNullOrWhiteSpace(p.Reference) ? (string.IsNullOrWhiteSpace(p.CodeBarre) ? p.Name.Trim() : p.CodeBarre.Trim())
            : p.Reference.Trim();

    // SHA-256 déjà calculés, par nom de fichier et taille.
    private static readonly ConcurrentDictionary<string, string> ShaCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Hash SHA-256 hexa minuscule des octets.</summary>
    public static string Sha256(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    // Fichiers déjà envoyés (« type:sha256 »), conservés dans un fichier texte
    // propre au compte cloud.
    private static readonly object UploadedLock = new();
    private static HashSet<string>? _uploaded;
    private static string? _uploadedFile;

    /// <summary>SHA-256 d'une photo, mis en cache par nom de fichier et taille.</summary>
    private static string ShaOf(string fileName, byte[] octets)
        => ShaCache.GetOrAdd(fileName + "|" + octets.Length, _ => Sha256(octets));

    /// <summary>
    /// RecordKey takes one of three forms, one per Kind: "produit|{key}", "variante|{product
    /// key}|{label}" or "piece-jointe|{numero}|{first 16 hex chars of the hash}".
    /// </summary>
    public sealed record LocalMedia(string Kind, string Sha256, string Extension, byte[] Data,
        DateTime LastModified, string RecordKey, string? ProductReference,
        string? ProductBarcode, string? ProductName,
        string? VariantLabel, string? OperationNumero, string? FileName, string? ContentType);

    /// <summary>SHA-256 annoncé par un nom de fichier reçu du cloud
    /// (m_{sha256}.{ext} → {sha256}) ; null pour tout autre nom.</summary>
    public static string? ShaFromReceivedName(string? path)
    {
        var stem = System.IO.Path.GetFileNameWithoutExtension(path ?? string.Empty);
        // The stem must be the two-character prefix plus exactly 64 characters. "m_" followed by
        // 64 hex digits passes, while "m_abc.jpg" or a name without the prefix returns null.
        if (!stem.StartsWith(ReceivedPrefix, StringComparison.Ordinal) || stem.Length != ReceivedPrefix.Length + 64)
            return null;
        var sha = stem[ReceivedPrefix.Length..];
        // Uri.IsHexDigit accepts both cases, so the result is lowercased to match the lowercase
        // output of Sha256 and compare equal to it.
        return sha.All(Uri.IsHexDigit) ? sha.ToLowerInvariant() : null;
    }

    private static string UploadedFilePath()
    {
        // Only letters and digits of the tenant id are kept so that it can be part of a file name;
        // for example "ab-12/c" becomes "ab12c". With no tenant, "local" is used.
        var tenant = string.IsNullOrWhiteSpace(AppConfig.CloudTenantId)
            ? "local"
            : new string(AppConfig.CloudTenantId.Where(char.IsLetterOrDigit).ToArray());
        return Path.Combine(AppConfig.DataDirectory, "cloud", "medias-envoyes-" + tenant + ".txt");
    }

    private static HashSet<string> Uploaded()
    {
        lock (UploadedLock)
        {
            var file = UploadedFilePath();
            // The cached set is reused only while the computed path is unchanged, so switching
            // cloud accounts reloads the list of that account.
            if (_uploaded != null && _uploadedFile == file)
                return _uploaded;
            _uploadedFile = file;
            // Blank lines are ignored, and the set compares case-insensitively, so "produit:ABC…"
            // and "produit:abc…" count as one key.
            _uploaded = File.Exists(file)
                ? File.ReadAllLines(file).Where(l => l.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return _uploaded;
        }
    }

    private static void MarkUploaded(IEnumerable<string> keys)
    {
        lock (UploadedLock)
        {
            var uploaded = Uploaded();
            // Where(uploaded.Add) both inserts into the in-memory set and keeps only keys that
            // were not there yet. Repeated or already-known keys are therefore never appended to
            // the file twice; ToList runs this inside the lock.
            var added = keys.Where(uploaded.Add).ToList();
            if (added.Count == 0)
                return;
            // _uploadedFile was set by the Uploaded() call above, and its folder may not exist yet
            // on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(_uploadedFile)!);
            File.AppendAllLines(_uploadedFile!, added);
        }
    }

    public static bool IsUploaded(string kind, string sha256)
        => Uploaded().Contains(kind + ":" + sha256);

    public static void ResetUploadedForTests(params (string Kind, string Sha256)[] uploaded)
    {
        lock (UploadedLock)
        {
            _uploadedFile = UploadedFilePath();
            // Replaces the in-memory set without reading or writing the file. Setting the path to
            // the current one stops Uploaded() from reloading the file over it.
            _uploaded = uploaded.Select(u => u.Kind + ":" + u.Sha256).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Photos d'articles, de variantes et pièces jointes présentes
    /// localement. Calcule et enregistre le SHA-256 des pièces jointes qui n'en
    /// ont pas encore.</summary>
    public static async Task<List<LocalMedia>> LocalMediaAsync(AppDbContext db, CancellationToken ct = default)
    {
        var result = new List<LocalMedia>();
        var images = await db.ProductImages.AsNoTracking().ToListAsync(ct);
        // When several images share a file name, compared case-insensitively, the one with the
        // latest DateCreation is kept.
        var byName = images
            .GroupBy(i => i.FileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(i => i.DateCreation).First(), StringComparer.OrdinalIgnoreCase);

        ProductImage? ImageFor(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            // Only the file-name part of the stored path is looked up, so the folder in ImagePath
            // does not matter.
            if (!byName.TryGetValue(Path.GetFileName(path), out var image))
                return null;
            var size = image.Data.Length;
            // Empty images and images over 2,097,152 bytes are treated as absent, so the owning
            // article or variant is skipped.
            return size > 0 && size <= MaxImageBytes ? image : null;
        }

        var products = await db.Products.AsNoTracking()
            .Where(p => p.ImagePath != null && p.ImagePath != "")
            .ToListAsync(ct);
        foreach (var product in products)
        {
            var image = ImageFor(product.ImagePath);
            if (image == null)
                continue;
            var key = ProductKey(product);
            // ProductKey falls back from Reference to CodeBarre to the trimmed name; if all of
            // them are blank, the article has no key and is skipped.
            if (string.IsNullOrWhiteSpace(key))
                continue;
            // The hash comes from the cache keyed by file name and length, so an image shown by
            // several articles is hashed once per process.
            result.Add(new LocalMedia(Product, ShaOf(image.FileName, image.Data),
                Path.GetExtension(image.FileName).ToLowerInvariant(), image.Data, image.DateCreation,
                $"{Product}|{key}", product.Reference, product.CodeBarre, product.Name,
                null, null, null, null));
        }

        // Default variants are excluded. Include loads the parent article because the variant key
        // is built from the article's key.
        var variants = await db.ProductVariants.AsNoTracking()
            .Include(v => v.Product)
            .Where(v => v.ImagePath != null && v.ImagePath != "" && !v.IsDefault)
            .ToListAsync(ct);
        foreach (var variant in variants)
        {
            if (variant.Product == null)
                continue;
            var image = ImageFor(variant.ImagePath);
            // The label is required because it is part of the variant's record key.
            if (image == null || string.IsNullOrWhiteSpace(variant.Libelle))
                continue;
            result.Add(new LocalMedia(Variant, ShaOf(image.FileName, image.Data),
                Path.GetExtension(image.FileName).ToLowerInvariant(), image.Data, image.DateCreation,
                $"{Variant}|{ProductKey(variant.Product)}|{variant.Libelle.Trim()}",
                variant.Product.Reference, variant.Product.CodeBarre, variant.Product.Name,
                variant.Libelle.Trim(), null, null, null));
        }

        // This query is tracked, unlike the others, because missing hashes are written back and
        // saved below.
        var attachments = await db.MiscOperationAttachments
            .Include(a => a.Operation)
            .Where(a => a.Operation != null && a.Operation.Numero != null && a.Operation.Numero != "" && a.Taille > 0)
            .ToListAsync(ct);
        var changed = false;
        foreach (var attachment in attachments)
        {
            // The query filters on the recorded size, but the actual bytes are checked here too;
            // empty data or data over 5,242,880 bytes is skipped.
            if (attachment.Data.Length == 0 || attachment.Data.Length > MaxAttachmentBytes)
                continue;
            if (string.IsNullOrWhiteSpace(attachment.Sha256))
            {
                attachment.Sha256 = Sha256(attachment.Data);
                changed = true;
            }
            var numero = attachment.Operation!.Numero!.Trim();
            // The first 16 hash characters keep the keys of several attachments of one operation
            // distinct.
            result.Add(new LocalMedia(Attachment, attachment.Sha256,
                Path.GetExtension(attachment.FileName).ToLowerInvariant(), attachment.Data, attachment.DateAjout,
                $"{Attachment}|{numero}|{attachment.Sha256[..16]}",
                null, null, null, null, numero, attachment.FileName, attachment.ContentType));
        }
        // The database is written only when at least one hash was filled in.
        if (changed)
            await db.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>Envoie au serveur les fichiers locaux qu'il n'a pas encore.
    /// Renvoie le nombre de fichiers envoyés.</summary>
    public static async Task<int> UploadMissingAsync(CloudApiClient api, AppDbContext db, CancellationToken ct = default)
    {
        var sent = 0;
        try
        {
            // Entries already in the sent list are dropped before the server is asked. Grouping on
            // (Kind, Sha256) sends a photo shared by several articles only once.
            var pending = (await LocalMediaAsync(db, ct))
                .Where(m => !IsUploaded(m.Kind, m.Sha256))
                .GroupBy(m => (m.Kind, m.Sha256))
                .Select(g => g.First())
                .ToList();
            foreach (var batch in pending.Chunk(BatchSize))
            {
                // The server returns which pairs of this batch it lacks; only those are sent.
                var missingList = await api.GetMissingMediaAsync(batch.Select(m => (m.Kind, m.Sha256)).ToList(), ct);
                var missing = missingList.ToHashSet();
                var done = new List<string>();
                foreach (var media in batch)
                {
                    if (missing.Contains((media.Kind, media.Sha256)))
                    {
                        try
                        {
                            await api.PutMediaAsync(media.Kind, media.Sha256, media.Data, ct);
                            sent++;
                        }
                        catch (CloudApiException ex) when (!ex.IsNetwork)
                        {
                            LoggerService.LogWarning("CLOUD", $"Fichier {media.Kind} {media.Sha256[..12]} refusé par le serveur : {ex.Message}");
                        }
                    }
                    // Every entry of the batch is marked as done, including those the server
                    // already had and those it refused with a non-network error, so none of them
                    // is retried. A network error leaves the loop through the outer catch, so the
                    // current batch is not marked, while earlier batches stay marked.
                    done.Add(media.Kind + ":" + media.Sha256);
                }
                MarkUploaded(done);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation is logged, and the count sent so far is returned;
            // cancellation propagates to the caller.
            LoggerService.LogWarning("CLOUD", "Envoi des photos et pièces jointes reporté : " + ex.Message);
        }
        return sent;
    }

    /// <summary>Télécharge les photos reçues et les pièces jointes dont les
    /// octets manquent localement. Renvoie le nombre de fichiers reçus.</summary>
    public static async Task<int> DownloadMissingAsync(CloudApiClient api, Func<AppDbContext> dbFactory, CancellationToken ct = default)
    {
        var received = 0;
        try
        {
            // A context of its own is created from the factory and disposed when the method ends.
            await using var db = dbFactory();
            var storedNames = await db.ProductImages.AsNoTracking().Select(i => i.FileName).ToListAsync(ct);
            // Tracks stored image names case-insensitively. Names downloaded below are added to it
            // as well.
            var stored = storedNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var wanted = new List<(string Kind, string ImagePath, string Sha)>();

            // The Contains filter narrows the rows in the database; ShaFromReceivedName then
            // enforces the exact name form.
            var productPaths = await db.Products.AsNoTracking()
                .Where(p => p.ImagePath != null && p.ImagePath.Contains(ReceivedPrefix))
                .Select(p => p.ImagePath)
                .ToListAsync(ct);
            foreach (var path in productPaths)
            {
                var sha = ShaFromReceivedName(path);
                if (sha != null && !stored.Contains(Path.GetFileName(path)))
                    wanted.Add((Product, path, sha));
            }

            var variantPaths = await db.ProductVariants.AsNoTracking()
                .Where(v => v.ImagePath != null && v.ImagePath.Contains(ReceivedPrefix))
                .Select(v => v.ImagePath)
                .ToListAsync(ct);
            foreach (var path in variantPaths)
            {
                var sha = ShaFromReceivedName(path);
                if (sha != null && !stored.Contains(Path.GetFileName(path)))
                    wanted.Add((Variant, path, sha));
            }

            // A file name used by both an article and a variant is downloaded once, with the kind
            // of its first occurrence (articles come first).
            foreach (var (kind, path, sha) in wanted.DistinctBy(w => Path.GetFileName(w.ImagePath)))
            {
                var data = await api.GetMediaAsync(kind, sha, ct);
                // A response is dropped when it is empty, larger than 2,097,152 bytes, or when its
                // own hash differs from the hash in the name.
                if (data == null || data.Length == 0 || data.Length > MaxImageBytes || Sha256(data) != sha)
                    continue;
                var name = Path.GetFileName(path);
                Directory.CreateDirectory(ProductImageService.ImagesDirectory);
                // The bytes are written both as a file in the images folder and as a ProductImage
                // row, using the received name.
                await File.WriteAllBytesAsync(Path.Combine(ProductImageService.ImagesDirectory, name), data, ct);
                db.ProductImages.Add(new ProductImage { FileName = name, Data = data, DateCreation = DateTime.Now });
                ProductImageService.Invalidate(path);
                stored.Add(name);
                received++;
            }

            // Tracked so that the Data and Taille assignments below are saved; empty data is
            // filtered in memory.
            var attachments = await db.MiscOperationAttachments
                .Where(a => a.Taille > 0 && a.Sha256 != null)
                .ToListAsync(ct);
            foreach (var attachment in attachments.Where(a => a.Data.Length == 0))
            {
                var data = await api.GetMediaAsync(Attachment, attachment.Sha256, ct);
                if (data == null || data.Length == 0 || data.Length > MaxAttachmentBytes || Sha256(data) != attachment.Sha256)
                    continue;
                attachment.Data = data;
                // The recorded size is replaced by the length actually received.
                attachment.Taille = data.Length;
                received++;
            }

            // New image rows and filled attachments are saved in one call at the end. An exception
            // before this point skips the save, while image files already written stay on disk.
            if (received > 0)
                await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LoggerService.LogWarning("CLOUD", "Téléchargement des photos et pièces jointes reporté : " + ex.Message);
        }
        return received;
    }
}
