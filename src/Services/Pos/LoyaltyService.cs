using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Pos;

public static class LoyaltyService
{
    // Normalise un numéro (retire espaces, tirets, parenthèses, +, etc.) pour
    // permettre de retrouver un client quelle que soit la façon dont il a été saisi.
    public static string NormalizePhoneDigits(string rawPhone)
    {
        if (string.IsNullOrWhiteSpace(rawPhone))
        {
            return string.Empty;
        }

        return System.Text.RegularExpressions.Regex.Replace(rawPhone, "[^\\d]", string.Empty);
    }

    // Points gagnés pour un encaissement net : floor(montant / montantParPoint)
    public static decimal ComputePointsEarned(decimal netSaleAmountFcfa)
    {
        // Zero is returned when loyalty is off, the sale is not positive, or the rate is invalid,
        // so nothing is ever divided by zero.
        if (!AppConfig.LoyaltyEnabled || netSaleAmountFcfa <= 0m || AppConfig.LoyaltyAmountPerPoint <= 0m)
        {
            return 0m;
        }

        // Any remainder is dropped. For example, 2,750 FCFA with 1,000 per point gives 2 points.
        return Math.Floor(netSaleAmountFcfa / AppConfig.LoyaltyAmountPerPoint);
    }

    // Valeur FCFA d'un nombre de points (points × valeurPointFcfa). Sert à chiffrer
    // aussi bien un gain de points qu'une utilisation de la cagnotte.
    public static decimal ComputeFcfaValue(decimal points)
    {
        if (points <= 0m || AppConfig.LoyaltyPointValueFcfa <= 0m)
        {
            return 0m;
        }

        // The result is rounded to whole FCFA. For example, 3 points × 25 gives 75.
        return Math.Round(points * AppConfig.LoyaltyPointValueFcfa);
    }

    // Recherche un client actif par numéro, en ne comparant que les chiffres.
    // /!\ Ne jamais retirer un indicatif pays "erronément" : un faux-positif
    // (mauvais client crédité) est bien plus grave qu'un oubli.
    public static async Task<Customer?> FindByPhoneAsync(string rawPhone, AppDbContext? existingDb = null)
    {
        var digits = NormalizePhoneDigits(rawPhone);
        // Fewer than 6 digits, including empty or null input, returns no match instead of scanning
        // every customer.
        if (digits.Length < 6)
        {
            return null;
        }

        // Le DbContext n'est pas thread-safe : on instancie donc un contexte
        // jetable local pour cette recherche, sauf si l'appelant fournit le sien.
        AppDbContext? ownedDb = existingDb is null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;
            // All active customers that have a phone are loaded. Matching happens in memory
            // because the stored numbers are not normalised.
            var candidates = await db.Customers
                .AsNoTracking()
                .Where(c => c.Actif && c.Telephone != string.Empty)
                .ToListAsync();

            // Compare toujours à partir du suffixe numérique le plus fiable :
            // 8 derniers chiffres (assez pour la plupart des formats locaux).
            var suffix = digits.Length <= 8 ? digits : digits[^8..];
            return candidates.FirstOrDefault(c =>
            {
                var stored = NormalizePhoneDigits(c.Telephone);
                // Either the digit strings match exactly, or a stored number of at least 8 digits
                // ends with the last 8 digits typed. For example, typing 0712345678 matches a
                // stored +225 07 12 34 56 78. Shorter stored or typed numbers match only exactly.
                return stored == digits || (digits.Length >= 8 && stored.Length >= 8 && stored.EndsWith(suffix, StringComparison.Ordinal));
            });
        }
        finally
        {
            if (ownedDb is not null)
            {
                await ownedDb.DisposeAsync();
            }
        }
    }

    // Trouve le client porteur de ce numéro ou le crée (type Particulier).
    public static async Task<Customer> FindOrCreateByPhoneAsync(string rawPhone, string? customerName = null, AppDbContext? existingDb = null)
    {
        // This is the same 6-digit threshold as FindByPhoneAsync, so any number accepted here can
        // later be found again.
        if (NormalizePhoneDigits(rawPhone).Length < 6)
        {
            throw new ArgumentException("Saisissez un numéro de téléphone valide (au moins 6 chiffres).");
        }

        // Même logique que FindByPhoneAsync : on utilise le DbContext de
        // l'appelant s'il en fournit un.
        AppDbContext? ownedDb = existingDb is null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;

            // The caller's context, or the one owned here, is passed on so that FindByPhoneAsync
            // neither opens nor disposes a second one.
            var existing = await FindByPhoneAsync(rawPhone, db);
            if (existing is not null)
            {
                return existing;
            }

            var customer = new Customer
            {
                Nom = string.IsNullOrWhiteSpace(customerName) ? "Client " + rawPhone.Trim() : customerName.Trim(),
                Telephone = rawPhone.Trim(),
                Type = "Particulier",
                Actif = true,
                DateCreation = DateTime.Now
            };

            db.Customers.Add(customer);
            // The save happens before the sync request so that the new customer already exists
            // locally when the sync runs.
            await db.SaveChangesAsync();
            CloudSync.RequestCatalogSync(false);
            return customer;
        }
        finally
        {
            if (ownedDb is not null)
            {
                await ownedDb.DisposeAsync();
            }
        }
    }

    // Crédite les points gagnés sur une vente : `saleId` est le Id de la Sale
    // créée. Si un `existingDb` est fourni, il est utilisé et sauvegardé ; sinon
    // on crée un contexte jetable.
    public static async Task<decimal> AwardPointsForSaleAsync(int customerId, int saleId, decimal netSaleAmountFcfa, AppDbContext? existingDb = null)
    {
        var pointsEarned = ComputePointsEarned(netSaleAmountFcfa);
        // No context is opened when there is nothing to credit.
        if (pointsEarned <= 0m)
        {
            return 0m;
        }

        AppDbContext? ownedDb = existingDb is null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;
            var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == customerId);
            // A missing customer or the walk-in cash customer earns nothing, and no error is
            // raised.
            if (customer is null || customer.IsClientComptant)
            {
                return 0m; // pas de fidélité pour le client comptant
            }

            // The balance and the lifetime total rise together. Redemption lowers only the
            // balance.
            customer.LoyaltyPoints += pointsEarned;
            customer.LoyaltyTotalEarned += pointsEarned;

            db.LoyaltyTransactions.Add(new LoyaltyTransaction
            {
                CustomerId = customerId,
                SaleId = saleId,
                Type = "Gain",
                PointsDelta = pointsEarned,
                FcfaValue = ComputeFcfaValue(pointsEarned),
                Note = $"Points gagnés sur vente #{saleId}",
                CreatedAt = DateTime.Now
            });

            await db.SaveChangesAsync();
            CloudSync.RequestCatalogSync(false);
            return pointsEarned;
        }
        finally
        {
            if (ownedDb is not null)
            {
                await ownedDb.DisposeAsync();
            }
        }
    }

    // Débite des points en échange d'une réduction sur la vente en cours.
    // Retourne la réduction FCFA accordée.
    public static async Task<decimal> RedeemPointsForSaleAsync(int customerId, int saleId, decimal pointsToRedeem, AppDbContext? existingDb = null)
    {
        if (pointsToRedeem <= 0m)
        {
            return 0m;
        }

        AppDbContext? ownedDb = existingDb is null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;
            var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == customerId)
                ?? throw new InvalidOperationException("Client introuvable pour l'utilisation des points.");

            // Minimum and balance checks come before any change, so a refused redemption leaves
            // the balance and the ledger untouched.
            if (pointsToRedeem < AppConfig.LoyaltyMinRedeemPoints)
            {
                throw new InvalidOperationException($"Un minimum de {AppConfig.LoyaltyMinRedeemPoints:N0} points est requis pour utiliser la cagnotte.");
            }

            if (pointsToRedeem > customer.LoyaltyPoints)
            {
                throw new InvalidOperationException($"Solde insuffisant : ce client dispose de {customer.LoyaltyPoints:N0} point(s).");
            }

            var fcfaDiscount = ComputeFcfaValue(pointsToRedeem);

            // PointsDelta is stored negative so that summing the deltas in the ledger reproduces
            // the current balance.
            customer.LoyaltyPoints -= pointsToRedeem;
            db.LoyaltyTransactions.Add(new LoyaltyTransaction
            {
                CustomerId = customerId,
                SaleId = saleId,
                Type = "Utilisation",
                PointsDelta = -pointsToRedeem,
                FcfaValue = fcfaDiscount,
                Note = $"Cagnotte utilisée sur vente #{saleId}",
                CreatedAt = DateTime.Now
            });

            await db.SaveChangesAsync();
            CloudSync.RequestCatalogSync(false);
            return fcfaDiscount;
        }
        finally
        {
            if (ownedDb is not null)
            {
                await ownedDb.DisposeAsync();
            }
        }
    }
}
