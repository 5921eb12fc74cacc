/*
 * Builds the supplier-return window's list item layouts in code and saves the entered return. The
 * two templates create a grid per item and bind it to properties looked up by name on whatever
 * object it displays. The detailed one shows Title, Detail and Info, plus a Warning that appears
 * only when HasWarning is true; the simple one shows only Title and Detail. ValidateAsync checks
 * the user, supplier and lines in that order, builds one SupplierReturnRequest and sends it to
 * SupplierReturnService. The _isSaving flag and the disabled button block a second save while one
 * is running, and both are reset in finally.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Saisie d'un RETOUR FOURNISSEUR : produits défectueux / périmés renvoyés.
/// A la validation, stock décrémenté + bon de retour imprimable.
/// </summary>
public partial class SupplierReturnWindow : Window
{
    /// <summary>
    /// The first column is star-sized, so title and detail fill the remaining width while Info and
    /// Warning take only the width their text needs on the right.
    /// </summary>
    internal static readonly FuncDataTemplate<object> DetailedItemTemplate = new((_, _) =>
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

        var titles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(titles, 0);
        grid.Children.Add(titles);

        var title = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The colour comes from a resource observable rather than a fixed value, so it follows
        // later changes to the TextPrimary resource, such as a theme switch.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));
        titles.Children.Add(title);

        var detail = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextSecondary"));
        titles.Children.Add(detail);

        var info = new TextBlock
        {
            FontSize = 11.5,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 1);
        info.Bind(TextBlock.TextProperty, new Binding("Info"));
        info.Bind(TextBlock.ForegroundProperty, info.GetResourceObservable("SuccessFg"));
        grid.Children.Add(info);

        var warning = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(warning, 2);
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("WarningFg"));
        // When HasWarning is false the warning is hidden, and its Auto column then takes no width.
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        grid.Children.Add(warning);

        return grid;
    });

    /// <summary>
    /// This is the two-column variant for items that have no info or warning text.
    /// </summary>
    internal static readonly FuncDataTemplate<object> SimpleItemTemplate = new((_, _) =>
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var title = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));
        grid.Children.Add(title);

        var detail = new TextBlock { FontSize = 11.5 };
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextSecondary"));
        grid.Children.Add(detail);

        return grid;
    });

    private async Task ValidateAsync()
    {
        // This guard ignores a second click while a save is still running.
        if (_isSaving) return;
        HideError();

        var user = CurrentSession.CurrentUser;
        if (user == null)
        {
            ShowError("Aucun utilisateur connecté.");
            return;
        }
        // The pattern both rejects a null selection and unwraps the int in one test.
        if (SelectedSupplierId is not int supplierId)
        {
            ShowError("Choisissez le fournisseur.");
            return;
        }
        if (_lines.Count == 0)
        {
            ShowError("Ajoutez au moins un article à retourner.");
            return;
        }

        var request = new SupplierReturnRequest
        {
            SupplierId = supplierId,
            Motif = (CmbMotif.SelectedItem as string) ?? "Produit défectueux",
            Commentaire = TxtCommentaire.Text,
            ReceptionId = (CmbReception.SelectedItem as FilterOption)?.Id,
            Notes = TxtNotes.Text,
            Lines = _lines.Select(l => new SupplierReturnLineInput
            {
                ProductId = l.Product.Id,
                VariantId = l.Variant?.Id,
                LotId = l.LotId,
                Source = l.Source,
                // Sérialisé : on renvoie des NUMÉROS choisis, pas une quantité libre.
                Quantite = l.HasSerials ? 0 : l.Quantite,
                SerialNumberIds = l.Serials.Select(s => s.Id).ToList()
            }).ToList()
        };

        _isSaving = true;
        BtnValidate.IsEnabled = false;
        try
        {
            // Any exception from here or from the dialog skips Close and falls through to the
            // catch blocks below.
            var created = await SupplierReturnService.CreateReturnAsync(request, user, null);
            await new ConfirmDialog(
                $"Retour {created.Numero} enregistré : {created.NombreArticles} article(s) sorti(s). " +
                "Pensez à imprimer le bon de retour.", true).ShowDialog<bool>(this);
            // The window closes with true only after the confirmation is dismissed.
            Close(true);
        }
        catch (InvalidOperationException ex) { ShowError(ex.Message); }
        catch (UnauthorizedAccessException ex) { ShowError(ex.Message); }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierReturnWindow.ValidateAsync");
            ShowError($"Erreur lors de l'enregistrement du retour : {ex.Message}");
        }
        finally
        {
            // The button is re-enabled even after a failure, so the user can correct the input and
            // retry.
            _isSaving = false;
            BtnValidate.IsEnabled = true;
        }
    }
}
