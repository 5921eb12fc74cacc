/*
 * Converts a sales document to another type, or finalizes a draft, and reports the outcome to the
 * user. Each method checks the document and the sales permission, requires a logged-in user, and
 * decides whether the sale is recorded as cashed at once for a cash customer. It asks for
 * confirmation only when a confirm callback is set, then delegates to SalesDocumentService with a
 * new database context. On success it refreshes the lists, raises SaleCompleted and shows the
 * resulting number; on any exception it logs it, shows its message and returns false.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SalesViewModel : ViewModelBase
{
    public async Task<bool> ConvertDocumentCoreAsync(SalesDocument? doc, string targetType)
    {
        // A missing document or missing permission returns false without any message.
        if (doc == null || !CanCreateSales) return false;

        var user = CurrentSession.CurrentUser;
        if (user == null)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Connectez-vous pour effectuer cette opération.");
            return false;
        }

        // With no customer id the sale counts as a cash sale. When an id exists but Customer is
        // not loaded, the stored name is compared with "Client comptant", ignoring case. Otherwise
        // the customer's own flag decides.
        bool isClientComptant;
        if (doc.CustomerId.HasValue)
        {
            isClientComptant = doc.Customer == null
                ? string.Equals(doc.NomClient, "Client comptant", StringComparison.OrdinalIgnoreCase)
                : doc.Customer.IsClientComptant;
        }
        else
        {
            isClientComptant = true;
        }
        // Only a conversion to a sales invoice for a cash customer is recorded as paid; converting
        // a quote for an account customer leaves this false.
        var encaisserImmediatement = targetType == "Facture de vente" && isClientComptant;

        // Without a confirm callback the conversion runs without asking.
        if (ConfirmAsync != null)
        {
            var message = targetType == "Facture de vente"
                ? encaisserImmediatement
                    ? $"Convertir {doc.TypeDocument} {doc.Numero} ({doc.ClientAffiche} — {doc.FormattedTotalTtc}) en facture de vente ?\n\nS'agissant d'un client comptant, le règlement sera enregistré comme encaissé."
                    : $"Convertir {doc.TypeDocument} {doc.Numero} ({doc.ClientAffiche} — {doc.FormattedTotalTtc}) en facture de vente ?"
                : $"Convertir {doc.TypeDocument} {doc.Numero} ({doc.ClientAffiche} — {doc.FormattedTotalTtc}) en {targetType.ToLowerInvariant()} ?";
            var ok = await ConfirmAsync(message);
            if (!ok) return false;
        }

        try
        {
            using var context = _dbFactory();
            var converted = await SalesDocumentService.ConvertDocumentAsync(context, doc.Id, targetType, user, encaisserImmediatement);
            // On the all-documents tab the view stays put; otherwise it jumps to the target's tab,
            // e.g. "Facture proforma" selects tab 2, and an unlisted type keeps the current index.
            if (!IsAllTab)
            {
                SelectedTabIndex = targetType switch
                {
                    "Facture de vente" => 3,
                    "Facture proforma" => 2,
                    "Bon de livraison" => 4,
                    _ => SelectedTabIndex
                };
            }
            RefreshAll();
            SaleCompleted?.Invoke();
            if (ShowMessageAsync != null) await ShowMessageAsync($"{converted.TypeDocument} {converted.Numero} créée avec succès à partir de {doc.Numero}.");
            return true;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SalesViewModel.ConvertDocumentCoreAsync");
            if (ShowMessageAsync != null) await ShowMessageAsync(ex.Message);
            return false;
        }
    }

    public async Task<bool> ValidateDraftCoreAsync(SalesDocument? doc)
    {
        if (doc == null || !doc.EstBrouillon || !CanCreateSales) return false;

        var user = CurrentSession.CurrentUser;
        // Unlike conversion, a missing user here returns false with no message.
        if (user == null) return false;

        bool isClientComptant;
        if (doc.CustomerId.HasValue)
        {
            isClientComptant = doc.Customer == null
                ? string.Equals(doc.NomClient, "Client comptant", StringComparison.OrdinalIgnoreCase)
                : doc.Customer.IsClientComptant;
        }
        else
        {
            isClientComptant = true;
        }
        // The draft's own type, not a target type, decides whether payment is collected
        // immediately.
        var encaisserImmediatement = doc.TypeDocument == "Facture de vente" && isClientComptant;

        if (ConfirmAsync != null)
        {
            var ok = await ConfirmAsync($"Valider définitivement le brouillon {doc.TypeDocument} {doc.Numero} ({doc.ClientAffiche} — {doc.FormattedTotalTtc}) ?");
            if (!ok) return false;
        }

        try
        {
            // The context is disposed when the try block exits, whether the service call succeeds
            // or throws.
            using var context = _dbFactory();
            var validated = await SalesDocumentService.ValidateDraftAsync(context, doc.Id, user, encaisserImmediatement);
            RefreshAll();
            SaleCompleted?.Invoke();
            if (ShowMessageAsync != null) await ShowMessageAsync($"{validated.TypeDocument} {validated.Numero} validé(e) avec succès.");
            return true;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SalesViewModel.ValidateDraftCoreAsync");
            if (ShowMessageAsync != null) await ShowMessageAsync(ex.Message);
            return false;
        }
    }
}
