/*
 * Builds a French message for a serial number found in the imported sales history. It cleans the
 * number, reads the first matching history row without change tracking, and formats its product,
 * sale date, customer and origin invoice. It returns null when the cleaned number is empty or no
 * row matches.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Import;

public static partial class ImportService
{
    #region Helpers

    /// <summary>Constat d'un numéro de série venu de l'historique importé des ventes,
    /// ou null si le numéro est vide ou absent de cet historique.</summary>
    private static async Task<string?> CheckSerialAuthorMetierAsync(
        string numero, AppDbContext db)
    {
        var wanted = ImportText.Clean(numero);
        if (wanted.Length == 0)
        {
            return null;
        }

        // The query has no ordering, so if several history rows share the number, any one of them
        // may be returned; a missing customer is projected as a null name.
        var author = await db.SerialSaleHistories.AsNoTracking()
            .Where(h => h.SerialNumber.Numero == wanted)
            .Select(h => new
            {
                Numero = h.SerialNumber.Numero,
                Produit = h.SerialNumber.Product.Name,
                h.DateVente,
                Client = h.Customer != null ? h.Customer.Nom : null,
                FactureOrigine = h.FactureOrigine,
            })
            .FirstOrDefaultAsync();
        if (author == null)
        {
            return null;
        }

        // A blank value drops its whole part, so with no customer and no invoice the sentence ends
        // right after the date.
        var originePart = string.IsNullOrWhiteSpace(author.FactureOrigine)
            ? string.Empty
            : $", facture d'origine {author.FactureOrigine}";
        var clientPart = string.IsNullOrWhiteSpace(author.Client)
            ? string.Empty
            : $" à {author.Client}";
        return $"Le numéro de série « {author.Numero} » ({author.Produit}) vient de " +
            $"l'historique importé : vendu le {AppConfig.FormatDate(author.DateVente)}" +
            $"{clientPart}{originePart}. " +
            "Cette vente n'a pas de facture dans le logiciel : le retour client de ce " +
            "numéro n'est pas géré ici. Sa garantie reste consultable dans les rapports " +
            "« Garanties à expirer » et « Traçabilité d'un numéro de série ».";
    }

    #endregion
}
