/*
 * When an edited product switches to lot tracking while holding stock, this asks how that stock
 * should be split into lots and keeps the answers in _openingLots. Keys are variant ids, or 0 for
 * a product without variants. It returns false to block submission when there is no prompt
 * callback or the user cancels any prompt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class AddProductViewModel : ViewModelBase
    {
        private async Task<bool> PrepareOpeningLotsAsync(AppDbContext db)
        {
            // Reset so picks from an earlier attempt are never reused; it stays null when no split
            // was needed.
            _openingLots = null;

            // Produit existant qui passe « suivi » avec du stock détenu : ce stock doit être
            // réparti en lots ; si la répartition est abandonnée, la soumission est bloquée.
            if (IsEditing && TracksLots && !_originalTracksLots && CurrentStock > 0
                && _editingId is { } id)
            {
                if (AskOpeningLotsAsync is null) return false;
                // Reads the stored product, not the form, so the prompts use the stock actually
                // held; FirstAsync throws if the row is gone.
                var existing = await db.Products.AsNoTracking().FirstAsync(p => p.Id == id);
                _openingLots = new();
                if (existing.HasVariants)
                {
                    // Only variants holding stock are prompted, in display order; if none qualify,
                    // the dictionary stays empty and true is returned.
                    var variants = await db.ProductVariants.AsNoTracking()
                        .Where(v => v.ProductId == id && v.Quantity > 0)
                        .OrderBy(v => v.SortOrder)
                        .ToListAsync();
                    foreach (var v in variants)
                    {
                        var picked = await AskOpeningLotsAsync(
                            $"Répartir le stock de « {v.FullName(existing)} » en lots", v.Quantity);
                        // Cancelling one variant aborts the whole preparation, even after earlier
                        // variants were answered.
                        if (picked is null) return false;
                        _openingLots[v.Id] = picked;
                    }
                }
                else
                {
                    var picked = await AskOpeningLotsAsync(
                        $"Répartir le stock de « {existing.Name} » en lots", existing.Quantity);
                    if (picked is null) return false;
                    // Key 0 stands for the product itself, e.g. a product holding 12 gives one
                    // prompt for 12 stored under 0.
                    _openingLots[0] = picked;
                }
            }
            return true;
        }
    }
}
