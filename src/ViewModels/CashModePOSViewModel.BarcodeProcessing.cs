/*
 * Applies a manually typed net weight to the selected cart line, or to the last line when none is
 * selected. The input is normalised into kilograms. For a product that allows decimal quantities
 * and does not track serial numbers, the rounded weight becomes the quantity after a stock check.
 * Otherwise the weight is folded into the line's unit price and name, with quantity 1. Totals are
 * recalculated after either change.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.Views;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class CashModePOSViewModel : ViewModelBase
    {
        /// <summary>
        /// Keeps, per cart line, the unit price seen the first time the price-folding path ran on
        /// it, so a repeat weighing scales that first price instead of an already weight-multiplied
        /// one. Entries do not keep their line alive.
        /// </summary>
        private readonly ConditionalWeakTable<object, StrongBox<decimal>> _weighedLineBaseUnitPrices = new ConditionalWeakTable<object, StrongBox<decimal>>();

        private async Task ProcessBarcodeAsync()
        {
            RegisterUserActivity();
            var activeLine = SelectedCartLine ?? CartLines.LastOrDefault();
            if (activeLine == null)
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync("Ajoutez ou sélectionnez d'abord un article dans le panier pour saisir une pesée.");
                return;
            }

            if (PromptWeightAsync != null)
            {
                var weightInput = await PromptWeightAsync("Saisissez le poids net pour « " + (activeLine.Product?.Name ?? activeLine.ProductName) + " » (en kg, ex. 1.250, ou en grammes avec 'g', ex. 750g) :");
                if (!string.IsNullOrWhiteSpace(weightInput))
                {
                    // Normalises the input, e.g. " 1,5 Kg" becomes "1.5kg".
                    var weightStr = weightInput.Trim().ToLowerInvariant().Replace(',', '.').Replace(" ", "");
                    // A trailing "kg" wins over "g", so "750g" is grams while "1.2kg" and a bare
                    // "1.2" are kilograms.
                    bool isGrams = !weightStr.EndsWith("kg") && weightStr.EndsWith("g");

                    // Both unit suffixes are stripped, and any other letters remain and make the
                    // parse below fail.
                    weightStr = weightStr.Replace("kg", "").Replace("g", "");

                    // Only an unsigned decimal with a dot is accepted and zero is rejected, e.g.
                    // "750g" parses to 750 and becomes 0.75 kg.
                    if (decimal.TryParse(weightStr, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rawWeight) && rawWeight > 0)
                    {
                        decimal weight = isGrams ? rawWeight / 1000m : rawWeight;

                        var weightedProduct = activeLine.Product;
                        if (weightedProduct != null
                            && weightedProduct.AllowsDecimalQuantity
                            && !activeLine.TracksSerialNumbers)
                        {
                            // Rounding can reduce a tiny weight to zero, in which case the line is
                            // left unchanged and no message is shown.
                            var roundedQuantity = weightedProduct.RoundQuantity(weight);
                            if (roundedQuantity > 0)
                            {
                                // Stock is only checked for stocked products, and on a shortage
                                // the line keeps its previous quantity.
                                if (weightedProduct.IsStocked && roundedQuantity > activeLine.AvailableStock)
                                {
                                    if (ShowMessageAsync != null)
                                        await ShowMessageAsync($"Stock insuffisant pour « {activeLine.ProductName} » : {weightedProduct.FormatQuantity(activeLine.AvailableStock)} disponible(s).");
                                }
                                else
                                {
                                    activeLine.Quantite = roundedQuantity;
                                    activeLine.NotifyCalculations(true);
                                    RecalculateTotals();
                                }
                            }
                            // Returning here keeps decimal-quantity products out of the
                            // price-folding path below, even when rounding yielded zero.
                            return;
                        }

                        // Fallback for non-weighted items or unconfigured scale products.
                        var baseUnitPrice = activeLine.Product?.Price > 0m
                            ? activeLine.Product.Price
                            : _weighedLineBaseUnitPrices.GetValue(activeLine, _ => new StrongBox<decimal>(activeLine.PrixUnitaire)).Value;
                        // The weight is shown with French formatting and up to three decimals,
                        // e.g. 1.25 becomes "1,25 kg".
                        activeLine.ProductName = $"{(activeLine.Product?.Name ?? activeLine.ProductName)} ({weight.ToString("0.###", CultureInfo.GetCultureInfo("fr-FR"))} kg)";
                        activeLine.PrixUnitaire = ScaleBarcodeParser.ComputeWeightLinePrice(baseUnitPrice, weight, AppConfig.Currency);
                        if (activeLine.Product?.PrixAchat > 0m)
                        {
                            activeLine.CoutAchatUnitaire = ScaleBarcodeParser.ComputeWeightLinePrice(
                                activeLine.Product.PrixAchat,
                                weight,
                                AppConfig.Currency);
                        }
                        // The weight is already in the unit price, so the quantity is forced to 1
                        // to avoid counting it twice.
                        activeLine.Quantite = 1m;
                        activeLine.NotifyCalculations(true);
                        RecalculateTotals();
                    }
                    else
                    {
                        if (ShowMessageAsync != null)
                            await ShowMessageAsync("Poids invalide. Exemple : 1.250 (kg) ou 750g.");
                    }
                }
            }
        }
    }
}
