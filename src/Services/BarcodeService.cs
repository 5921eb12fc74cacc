using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Étiquettes code-barres des articles : une planche A4 de 3 colonnes, chaque étiquette portant la
/// désignation, la référence, le prix et le code (code-barres de l'article, à défaut sa référence),
/// répétée autant de fois que demandé.
/// </summary>
public static class BarcodeService
{
    /// <summary>Une étiquette à imprimer <see cref="Copies"/> fois ; <see cref="Extra"/> ajoute une ligne (lot, péremption).</summary>
    public sealed record LabelItem(string Name, string Reference, string Code, decimal Price, int Copies)
    {
        public string? Extra { get; init; }

        public static LabelItem ForProduct(Product product, int copies) =>
            new(product.Name, product.Reference, string.IsNullOrWhiteSpace(product.CodeBarre) ? product.Reference : product.CodeBarre!,
                product.Price, copies);

        public static LabelItem ForVariant(Product product, ProductVariant variant, int copies) =>
            new(VariantService.LineName(product, variant), VariantService.LineReference(product, variant),
                !string.IsNullOrWhiteSpace(variant.CodeBarre) ? variant.CodeBarre!
                    : !string.IsNullOrWhiteSpace(variant.Reference) ? variant.Reference : product.Reference,
                VariantService.Price(product, variant), copies);
    }

    /// <summary>
    /// Une étiquette par article ; pour un article à variantes, une par variante active (hors ligne
    /// par défaut sans libellé).
    /// </summary>
    public static List<LabelItem> LabelsFor(IEnumerable<Product> products, IReadOnlyDictionary<int, List<ProductVariant>> variantsByProduct)
    {
        var labels = new List<LabelItem>();
        foreach (var product in products)
        {
            if (product.HasVariants && variantsByProduct.TryGetValue(product.Id, out var variants))
                labels.AddRange(variants
                    .Where(v => !v.IsArchived && (!v.IsDefault || !string.IsNullOrEmpty(v.Libelle)))
                    .Select(v => LabelItem.ForVariant(product, v, 1)));
            else
                labels.Add(LabelItem.ForProduct(product, 1));
        }
        return labels;
    }

    /// <summary>Écrit la planche d'étiquettes au format PDF dans <paramref name="path"/>.</summary>
    public static void GenerateBarcodeLabelsPdf(IReadOnlyList<LabelItem> labels, string path)
    {
        QuestPDF.Settings.License = LicenseType.Community;
        var copies = labels.SelectMany(l => Enumerable.Repeat(l, Math.Max(0, l.Copies))).ToList();
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(20);
                page.Content().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });
                    foreach (var label in copies)
                    {
                        table.Cell().Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(6).Column(c =>
                        {
                            c.Item().Text(label.Name).FontSize(9).Bold();
                            c.Item().Text(label.Reference).FontSize(7).FontColor(Colors.Grey.Darken1);
                            using var generator = new QRCoder.QRCodeGenerator();
                            using var data = generator.CreateQrCode(label.Code, QRCoder.QRCodeGenerator.ECCLevel.M);
                            c.Item().PaddingVertical(3).Width(48).Image(new QRCoder.PngByteQRCode(data).GetGraphic(10));
                            c.Item().Text(label.Code).FontSize(8);
                            c.Item().Text(AppConfig.FormatAmount(label.Price)).FontSize(10).Bold();
                            if (!string.IsNullOrWhiteSpace(label.Extra))
                                c.Item().Text(label.Extra!).FontSize(7);
                        });
                    }
                });
            });
        }).GeneratePdf(path);
    }
}
