using System;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Documents;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Impressions de service du point de vente (bon de préparation).</summary>
public static class PrinterService
{
    /// <summary>
    /// Imprime le bon de préparation d'une vente sur l'imprimante ticket ; renvoie true si
    /// l'impression a été confiée à l'imprimante. Appel bloquant, à lancer hors du fil d'interface.
    /// </summary>
    public static bool PrintPreparationTicket(Sale sale)
    {
        try
        {
            var result = PrintService.PrintDirectAsync(DocumentModel.FromSale(sale, "Bon de préparation"))
                .GetAwaiter().GetResult();
            if (!result.Success)
                LoggerService.LogWarning("IMPRESSION", "Bon de préparation non imprimé : " + result.ErrorMessage);
            return result.Success;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrinterService.PrintPreparationTicket");
            return false;
        }
    }
}
