/*
 * When the return source changes, this code reloads what can be returned for the selected product,
 * using a fresh database context. For serial-tracked products, it lists the serial numbers whose
 * status matches the source, limited to the chosen variant if there is one. For other products, it
 * loads lots, limits the quantity input to the stock available in that source, and proposes a unit
 * cost. The context is disposed in a finally block, and exceptions are logged rather than
 * rethrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierReturnWindow : Window
{
    /// <summary>Changement de source (CmbSource) : recharge les numéros de série ou la quantité
    /// disponible du produit choisi dans cette source.</summary>
    private async Task OnSourceChangedAsync()
    {
        var p = _selectedProduct;
        // Nothing is loaded until both a product and a source are chosen.
        if (p == null || CmbSource.SelectedItem == null)
            return;
        try
        {
            var db = new AppDbContext();
            try
            {
                string source = SelectedSource;
                // Only one of the two panels is visible, depending on whether the product tracks
                // serial numbers.
                PnlSerials.IsVisible = p.TracksSerialNumbers;
                PnlQuantite.IsVisible = !p.TracksSerialNumbers;

                if (p.TracksSerialNumbers)
                {
                    string status = SupplierReturnSource.SerialStatusFor(source);
                    // A null filter keeps serials from every variant.
                    int? variantFilter = SelectedVariant?.Id;
                    // ToListAsync runs before Select, so the label concatenation and CoutEffectif
                    // run in memory. The fallback cost passed in is the variant's PrixAchat when
                    // the product has variants and the serial has one, otherwise the product's
                    // PrixAchat.
                    var serials = (await db.SerialNumbers.AsNoTracking()
                        .Include(s => s.Variant)
                        .Where(s => s.ProductId == p.Id && s.Statut == status
                            && (variantFilter == null || s.VariantId == variantFilter))
                        .OrderBy(s => s.Numero)
                        .ToListAsync())
                        .Select(s => new ReturnSerialOption
                        {
                            Id = s.Id,
                            Numero = p.HasVariants && s.Variant != null ? s.Numero + " (" + s.Variant.Libelle + ")" : s.Numero,
                            Cost = s.CoutEffectif(s.Variant != null && p.HasVariants ? s.Variant.PrixAchat : p.PrixAchat),
                            IsEstimated = s.IsCoutEstime,
                        })
                        .ToList();
                    LstSerials.ItemsSource = serials;
                    TxtSerialsLabel.Text = serials.Count == 0
                        ? $"Aucun numéro de série au statut « {status} » pour ce produit."
                        : $"Numéros de série « {status} » à retourner (cliquez pour sélectionner)";
                    // Options whose id is in _initialSerialIds are selected again. Ids that no
                    // longer have the current status do not appear in the list, so they are not
                    // selected.
                    foreach (var option in serials.Where(o => _initialSerialIds.Contains(o.Id)))
                        LstSerials.SelectedItems?.Add(option);
                    TxtCostInfo.Text = "Coût estimé : coût d'achat enregistré de chaque numéro de série (PUMP du produit à défaut).";
                }
                else
                {
                    var variant = SelectedVariant;
                    // Without a variant, a product with variants has no stock figure to bound the
                    // quantity. The early return still passes through the finally block that
                    // disposes the context.
                    if (p.HasVariants && variant == null)
                    {
                        TxtQuantiteLabel.Text = "Quantité";
                        TxtCostInfo.Text = "Choisissez la variante à retourner.";
                        return;
                    }

                    await LoadLotsAsync(db, p, source);

                    // Any source other than "EnStock" reads the defective stock.
                    decimal available = variant != null
                        ? (source == "EnStock" ? variant.Quantity : variant.StockDefectueux)
                        : (source == "EnStock" ? p.Quantity : p.StockDefectueux);
                    decimal step = Qty.Step(p.QuantityDecimals);
                    NumQuantite.FormatString = Qty.InputFormat(p.QuantityDecimals);
                    NumQuantite.Minimum = step;
                    // The maximum never drops below one step, so the range stays valid even when
                    // available is zero.
                    NumQuantite.Maximum = Math.Max(step, available);
                    // The current value, or 1 if empty, is only capped here. For example, with
                    // available 3 and value 5, the value becomes 3.
                    NumQuantite.Value = Math.Min(NumQuantite.Value ?? 1m, Math.Max(step, available));
                    TxtQuantiteLabel.Text = $"Quantité (max {Qty.Format(available)})";

                    // Coût d'achat HT auto-proposé : PUMP de la variante si variante, sinon dernier achat chez le fournisseur ou PrixAchat du produit.
                    decimal cost = variant != null
                        ? variant.PrixAchat
                        : (SelectedSupplierId is int sid
                            ? await SupplierReturnService.GetEstimatedUnitCostAsync(db, p, sid)
                            : p.PrixAchat);

                    // The wording compares the cost with PrixAchat. A last supplier purchase equal
                    // to PrixAchat is therefore labelled as the product's PUMP.
                    if (variant != null)
                        TxtCostInfo.Text = $"Coût unitaire HT estimé : {AppConfig.FormatAmount(cost)} (PUMP de la variante).";
                    else
                        TxtCostInfo.Text = cost == p.PrixAchat
                            ? $"Coût unitaire HT estimé : {AppConfig.FormatAmount(cost)} (PUMP du produit)."
                            : $"Coût unitaire HT estimé : {AppConfig.FormatAmount(cost)} (dernier achat chez ce fournisseur).";
                }
            }
            finally
            {
                await db.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierReturnWindow.OnSourceChangedAsync");
        }
    }

    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The key is marked handled before validation is awaited.
        if (e.Key == Key.F10) { e.Handled = true; await ValidateAsync(); return; }
        // Escape closes the window with false as its result.
        if (e.Key == Key.Escape) Close(false);
    }
}
