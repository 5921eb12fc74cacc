/*
 * Links media references carried by pulled cloud records to local data: image paths of products
 * and variants, and attachments of miscellaneous operations. ReconcilePulledMediaAsync parses each
 * record's payload and keeps only references with a 64-character hex SHA-256. It then handles
 * product and variant kinds first and attachment kinds second, counting every change.
 * ProductImageNeedsRefresh decides for each image whether its current path already shows the
 * received content, using a file-name map of local images built once per call. Changes are saved
 * together, and only when at least one was made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Une image de produit ou de variante n'est remplacée que si elle ne montre pas déjà l'image reçue :
    /// ni le fichier reçu lui-même (même SHA-256 dans son nom m_…), ni une image locale de même empreinte.
    /// </summary>
    private static bool ProductImageNeedsRefresh(string? currentPath, MediaRefPayload dto,
        Dictionary<string, ProductImage> pendingByFileName)
    {
        // With no current image, the received one is always applied.
        if (string.IsNullOrWhiteSpace(currentPath)) return true;
        var sha = dto.Sha256.ToLowerInvariant();
        if (CloudMediaSync.ShaFromReceivedName(currentPath) == sha) return false;
        // The current image is kept when a local image with the same file name has non-empty data
        // hashing to the received value; an unknown name or empty data means a refresh.
        return !(pendingByFileName.TryGetValue(Path.GetFileName(currentPath), out var image)
                 && image.Data.Length > 0 && CloudMediaSync.Sha256(image.Data) == sha);
    }

    // Rattache aux enregistrements locaux les médias référencés par les enregistrements
    // pullés : image des produits/variantes et pièces jointes des opérations. Une pièce
    // jointe absente est ajoutée avec ses métadonnées et son empreinte, sans octets.
    private static async Task<int> ReconcilePulledMediaAsync(AppDbContext db,
        List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Payloads that fail to deserialize, or whose Sha256 is not exactly 64 hex characters, are
        // dropped here; mixed-case hex still passes and is lowercased where it is compared.
        var mediaDtoByRef = records
            .Select(r => Deserialize<MediaRefPayload>(r.PayloadJson))
            .Where(d => d is { Sha256.Length: 64 } && d.Sha256.All(Uri.IsHexDigit))
            .Select(d => d!)
            .ToList();
        // Returns before any database query when nothing usable was pulled.
        if (mediaDtoByRef.Count == 0) return 0;

        int n = 0;
        // The projection into new ProductImage objects keeps these copies out of tracking, so the
        // lookup never writes back.
        var pendingImages = await db.ProductImages.AsNoTracking()
            .Select(i => new ProductImage { FileName = i.FileName, DateCreation = i.DateCreation, Data = i.Data })
            .ToListAsync(ct);
        // When several images share a file name ignoring case, the one with the latest
        // DateCreation wins.
        var pendingByFileName = pendingImages
            .GroupBy(i => i.FileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(i => i.DateCreation).First(),
                StringComparer.OrdinalIgnoreCase);

        var productDtos = mediaDtoByRef.Where(d => d.Kind is "produit" or "variante").ToList();
        if (productDtos.Count > 0)
        {
            var products = await db.Products.ToListAsync(ct);
            // Variants are loaded only if some reference targets one; default variants are
            // excluded, so a label never matches them.
            var variants = productDtos.Any(d => d.Kind == "variante")
                ? await db.ProductVariants.Where(v => !v.IsDefault).ToListAsync(ct)
                : new List<ProductVariant>();
            foreach (var dto in productDtos)
            {
                // References whose product has no local match are skipped without counting.
                var product = MatchExistingProduct(products, dto.ProductReference, dto.ProductBarcode, dto.ProductName);
                if (product is null) continue;
                if (dto.Kind == "produit")
                {
                    if (ProductImageNeedsRefresh(product.ImagePath, dto, pendingByFileName))
                    {
                        product.ImagePath = MediaLocalPath(dto);
                        n++;
                    }
                }
                else
                {
                    // Matching uses product id plus trimmed label, ignoring case; a null
                    // VariantLabel finds nothing.
                    var variant = variants.FirstOrDefault(v => v.ProductId == product.Id &&
                        string.Equals(v.Libelle.Trim(), dto.VariantLabel?.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (variant is not null && ProductImageNeedsRefresh(variant.ImagePath, dto, pendingByFileName))
                    {
                        variant.ImagePath = MediaLocalPath(dto);
                        n++;
                    }
                }
            }
        }

        var attachmentDtos = mediaDtoByRef
            .Where(d => d.Kind == "piece-jointe" && !string.IsNullOrWhiteSpace(d.OperationNumero))
            .ToList();
        if (attachmentDtos.Count > 0)
        {
            var numeros = attachmentDtos.Select(d => d.OperationNumero.Trim()).Distinct().ToList();
            // Attachments are included so the duplicate check below sees those already stored.
            var ops = await db.MiscOperations.Include(o => o.Attachments)
                .Where(o => o.Numero != null && numeros.Contains(o.Numero))
                .ToListAsync(ct);
            // If several loaded operations share a number ignoring case, the first one receives
            // the attachments.
            var opsByNumero = ops
                .GroupBy(o => o.Numero, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key!, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var dto in attachmentDtos)
            {
                var numero = dto.OperationNumero.Trim();
                if (!opsByNumero.TryGetValue(numero, out var op)) continue;
                string sha = dto.Sha256.ToLowerInvariant();
                // Skips the reference when an attachment already records the hash, or has no
                // recorded hash but data hashing to it; a repeat in the same batch is skipped too,
                // because the attachment added for it carries Sha256.
                if (op.Attachments.Any(a => string.Equals(a.Sha256, sha, StringComparison.OrdinalIgnoreCase)
                    || (a.Sha256 == null && a.Data.Length != 0 && CloudMediaSync.Sha256(a.Data) == sha))) continue;
                // Only metadata and hash are stored, with empty Data; a size of 0 becomes 1, and
                // "docs/a.pdf" becomes "a.pdf".
                op.Attachments.Add(new MiscOperationAttachment
                {
                    FileName = string.IsNullOrWhiteSpace(dto.FileName)
                        ? "piece-jointe" + dto.Extension : Path.GetFileName(dto.FileName),
                    ContentType = string.IsNullOrWhiteSpace(dto.ContentType)
                        ? "application/octet-stream" : dto.ContentType,
                    Taille = Math.Max(1L, dto.Size),
                    Data = Array.Empty<byte>(),
                    Sha256 = sha,
                    DateAjout = dto.LastModifiedUtc.ToLocalTime(),
                });
                n++;
            }
        }

        // A single save covers both product paths and new attachments.
        if (n > 0)
            await db.SaveChangesAsync(ct);
        return n;
    }
}
