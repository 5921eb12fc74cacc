using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Règlement d'un fournisseur : solde global du fournisseur, puis affectation du règlement à une
/// ou plusieurs dettes ouvertes (facture ou solde d'ouverture), via SupplierDebtService.
/// </summary>
public partial class SupplierPaymentWindow : Window
{
    /// <summary>
    /// Deux natures de règlement : un encaissement normal ("Paiement", sortie de caisse comme
    /// aujourd'hui) ou une imputation du crédit fournisseur non encore consommé ("Compensation",
    /// sans sortie de caisse, code SPC).
    /// </summary>
    private sealed record ModeOption(string Value, string Label)
    {
        /// <summary>
        /// The mode selector displays the label while the code keeps the value.
        /// </summary>
        public override string ToString() => Label;
    }

    private async Task ValidateAsync()
    {
        // Guards against a second validation (F10 pressed again or a double click) starting while
        // a save is still awaited.
        if (_isSaving)
        {
            return;
        }

        HideError();
        var user = CurrentSession.CurrentUser;
        if (user is null)
        {
            ShowError("Aucun utilisateur connecté.");
            return;
        }

        if (SelectedSupplierId is null)
        {
            ShowError("Choisissez un fournisseur.");
            return;
        }

        // An amount above a debt's remaining balance is rejected before the request is built, so
        // the service never receives an allocation that would overpay one debt.
        var overpaid = _rows.FirstOrDefault(r => r.IsSelected && r.Montant > r.Debt.Reste);
        if (overpaid is not null)
        {
            ShowError($"Le montant affecté à {overpaid.Debt.Piece} dépasse son reste dû ({overpaid.Debt.FormattedReste}).");
            return;
        }

        var request = BuildRequest();
        if (request.Allocations.Count == 0)
        {
            ShowError("Cochez au moins une dette et saisissez un montant supérieur à 0.");
            return;
        }

        // In compensation mode the whole allocated total must fit within the unconsumed supplier
        // credit; cash payments have no such ceiling here.
        if (IsCreditMode && request.Allocations.Sum(a => a.Montant) > _creditAvailable)
        {
            ShowError($"Le montant dépasse le crédit fournisseur non imputé ({AppConfig.FormatAmount(_creditAvailable)}).");
            return;
        }

        _isSaving = true;
        BtnValidate.IsEnabled = false;
        try
        {
            var result = await SupplierDebtService.RegisterPaymentAsync(request, user, null);
            await new ConfirmDialog(result.IsCompensation
                ? $"Compensation {result.Numero} : {result.FormattedMontant} de crédit fournisseur imputés sur les dettes."
                : $"Règlement {result.Numero} de {result.FormattedMontant} enregistré.", true).ShowDialog<bool>(this);
            // The dialog result true tells the caller a payment was recorded.
            Close(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierPaymentWindow.ValidateAsync");
            ShowError("Erreur lors de l'enregistrement du règlement : " + ex.Message);
        }
        finally
        {
            // Always reset, so the window can be validated again after any error.
            _isSaving = false;
            BtnValidate.IsEnabled = true;
        }
    }

    /// <summary>
    /// Entrée dans une zone de saisie passe au champ suivant, comme Tab ; les autres touches sont
    /// laissées à l'appelant.
    /// </summary>
    private void OnNavigationKeyDown(KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.Source is not TextBox)
            return;
        if (FocusManager?.TryMoveFocus(NavigationDirection.Next) == true)
            e.Handled = true;
    }

    private async void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Navigation keys are handled first, so F10 and Escape still apply afterwards.
        OnNavigationKeyDown(e);

        if (e.Key == Key.F10)
        {
            e.Handled = true;
            await ValidateAsync();
        }
        else if (e.Key == Key.Escape)
        {
            Close(false);
        }
    }
}
