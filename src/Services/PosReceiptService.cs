using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Tickets de caisse du point de vente : ticket provisoire construit depuis le panier (non validé)
/// et impression directe avec retour d'erreur lisible pour le caissier.
/// </summary>
public static class PosReceiptService
{
    /// <summary>Ticket provisoire (brouillon) à partir des lignes du panier.</summary>
    public static DocumentModel FromCart(IEnumerable<SaleCartLineItem> cartLines, Customer? customer, string? sellerName)
    {
        var lines = cartLines.ToList();
        var model = new DocumentModel
        {
            DocumentType = "Ticket de caisse",
            Numero = "PANIER",
            Date = DateTime.Now,
            Statut = "Brouillon",
            IsDraft = true,
            Vendeur = string.IsNullOrWhiteSpace(sellerName) ? "—" : sellerName!,
            CustomerName = customer?.Nom ?? string.Empty,
            CustomerAddress = customer?.Adresse ?? string.Empty,
            CustomerPhone = customer?.Telephone ?? string.Empty,
            CustomerEmail = customer?.Email ?? string.Empty,
            TotalHT = lines.Sum(l => l.NetFinalHT),
            TotalTVA = lines.Sum(l => l.NetFinalTVA),
            TotalTTC = lines.Sum(l => l.NetFinalTTC),
            RemiseGlobale = lines.Sum(l => l.PartRemiseGlobale),
        };
        model.NetAPayer = model.TotalTTC;
        model.ResteAPayer = model.TotalTTC;

        foreach (var line in lines)
        {
            model.Lines.Add(new DocumentLineItem
            {
                Reference = line.Reference,
                Designation = line.ProductName,
                OptionsDisplay = line.OptionsDisplay,
                SerialNumber = line.SerialNumbersDisplay ?? string.Empty,
                Quantite = line.Quantite,
                Unite = line.Product?.UniteMesure ?? "U",
                PrixUnitaireHT = line.TauxTva > 0 ? Math.Round(line.PrixUnitaire / (1 + line.TauxTva / 100m), 2) : line.PrixUnitaire,
                PrixUnitaireTTC = line.PrixUnitaire,
                Remise = line.LineRemiseTTC,
                TauxTva = line.TauxTva,
                TotalHT = line.NetFinalHT,
                TotalTTC = line.LineTotalTTC,
            });
        }

        model.CalculateVatBreakdown();
        model.AmountInWords = NumberToWordsConverter.ToFullSentence(model.TotalTTC, AppConfig.Currency, model.DocumentType);
        return model;
    }

    /// <summary>Impression directe sur l'imprimante ticket du poste ; un échec est rendu, pas masqué.</summary>
    public static Task<PrintResult> PrintAsync(DocumentModel document)
        => PrintService.PrintDirectAsync(document);

    /// <summary>
    /// Lance l'impression et renvoie null si elle a abouti, sinon le motif de l'échec
    /// (une exception est convertie en motif, jamais propagée).
    /// </summary>
    public static async Task<string?> TryPrintAsync(DocumentModel document, Func<DocumentModel, Task<PrintResult>>? print)
    {
        try
        {
            var result = await (print ?? PrintAsync)(document);
            if (result == null) return "aucune réponse de l'imprimante.";
            return result.Success ? null : (string.IsNullOrWhiteSpace(result.ErrorMessage) ? "erreur inconnue." : result.ErrorMessage);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PosReceiptService.TryPrintAsync");
            return ex.Message;
        }
    }
}
