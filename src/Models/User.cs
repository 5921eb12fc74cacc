/*
 * Holds a user account stored by Entity Framework Core, plus many computed properties that the
 * screens bind to. Login security fields, quick POS authentication hashes and notification
 * preferences are persisted. Cloud membership state and LastLoginDisplay are NotMapped and are
 * assigned from outside. DisplayName builds a readable name from Nom, Email and Role, and
 * AvatarInitial is derived from it. The Can* flags depend on the exact Role string, except
 * CanAccessDashboard, which is always true, and CanEncaisserReglements, which also reads
 * AppConfig.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models
{
    public class User
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string MotDePasseHash { get; set; } = string.Empty;
        /// <summary>
        /// A User created without setting Role is an Administrateur and passes every Administrateur
        /// check below.
        /// </summary>
        public string Role { get; set; } = "Administrateur";
        public bool Actif { get; set; } = true;
        /// <summary>
        /// This is stamped with local time, while IsLocked compares LockedUntil against UTC.
        /// </summary>
        public DateTime DateCreation { get; set; } = DateTime.Now;

        // ===== v1.4.6.1 — SÉCURITÉ DE CONNEXION =====
        /// <summary>True = l'utilisateur doit changer son mot de passe à la prochaine connexion (force reset).</summary>
        public bool MustChangePassword { get; set; }

        /// <summary>Nombre d'échecs de connexion consécutifs.</summary>
        public int FailedLoginCount { get; set; }

        /// <summary>Si verrouillé, jusqu'à quelle date UTC.</summary>
        public DateTime? LockedUntil { get; set; }

        /// <summary>v1.4.6.1 — Date du dernier changement de mot de passe (pour expiration optionnelle).</summary>
        public DateTime? PasswordChangedAt { get; set; }

        /// <summary>v1.4.6.1 — Hash d'une clé de récupération à usage unique.
        /// Quand l'utilisateur a oublié son mot de passe, il peut s'en servir une seule fois
        /// pour se connecter et definir un nouveau mot de passe.</summary>
        public string? RecoveryKeyHash { get; set; }

        /// <summary>2.0.0 — PIN 4 à 6 chiffres réservé à l'interface caisse tactile.
        /// Ce hash est volontairement distinct du mot de passe de connexion.</summary>
        public string? PosPinHash { get; set; }

        /// <summary>2.0.0 — Hash du jeton d'un badge physique (QR code, carte NFC ou tag).
        /// Le jeton visible n'est jamais stocké en clair : la base ne conserve que le SHA-256.</summary>
        public string? PosBadgeTokenHash { get; set; }

        /// <summary>2.0.0 — Nom lisible du badge, sans secret.</summary>
        public string? PosBadgeLabel { get; set; }

        /// <summary>2.0.0 — Hash d'un schéma tactile court (au moins 4 points distincts).</summary>
        public string? PosPatternHash { get; set; }

        /// <summary>
        /// NotMapped keeps these derived flags out of the database schema. A hash holding only
        /// whitespace counts as not configured.
        /// </summary>
        [NotMapped]
        public bool HasPosPin => !string.IsNullOrWhiteSpace(PosPinHash);

        [NotMapped]
        public bool HasPosBadge => !string.IsNullOrWhiteSpace(PosBadgeTokenHash);

        [NotMapped]
        public bool HasPosPattern => !string.IsNullOrWhiteSpace(PosPatternHash);

        [NotMapped]
        public bool HasAnyPosQuickAuth => HasPosPin || HasPosBadge || HasPosPattern;

        [NotMapped]
        public string PosQuickAuthSummary
        {
            get
            {
                // The order is always badge, pattern, PIN. Example: with a badge and a PIN set the
                // result is "Badge QR/NFC • PIN"; with none set it is "Non configuré".
                var values = new List<string>(3);
                if (HasPosBadge)
                {
                    values.Add("Badge QR/NFC");
                }
                if (HasPosPattern)
                {
                    values.Add("Schéma");
                }
                if (HasPosPin)
                {
                    values.Add("PIN");
                }

                return values.Count > 0 ? string.Join(" • ", values) : "Non configuré";
            }
        }

        /// <summary>
        /// The lock ends on its own once UtcNow passes LockedUntil, so nothing has to be reset to
        /// unlock. LockedUntil must be written in UTC, or the lock window shifts by the local
        /// offset. FailedLoginCount is not read here.
        /// </summary>
        public bool IsLocked => LockedUntil.HasValue && LockedUntil.Value > DateTime.UtcNow;
        // Préférences notification (v1.1)
        public bool NotifyNouveauxAchats { get; set; }
        public bool NotifyRappelsEcheances { get; set; }
        /// <summary>
        /// Sales and low-stock notifications default to on, while the two preferences above default
        /// to off.
        /// </summary>
        public bool NotifyNouvellesVentes { get; set; } = true;
        public bool NotifyStockFaible { get; set; } = true;

        // ===== Cloud multi-utilisateurs (worker `members`) — affichage liste utilisateurs =====
        [NotMapped]
        public string? CloudStatus { get; set; }   // aucun | invite | actif | suspendu | expire | revoque
        /// <summary>
        /// Only ShowRevokeCloud reads this, and it offers revocation only when the member id is not
        /// null.
        /// </summary>
        [NotMapped]
        public string? CloudMemberId { get; set; }

        /// <summary>
        /// The first four Show* flags below each match a different set of statuses. "aucun" or
        /// "revoque" offers an invitation, "invite" or "expire" a resend, "actif" a suspension and
        /// "suspendu" a reactivation. A null or unknown status enables none of them.
        /// </summary>
        public bool HasCloudStatus => CloudStatus != null;
        public string CloudStatusText => Mon_Gestionnaire_Pro.Services.Cloud.CloudMembersService.Label(CloudStatus);
        public bool ShowInviteToCloud => CloudStatus is "aucun" or "revoque";
        public bool ShowResendCloudInvitation => CloudStatus is "invite" or "expire";
        public bool ShowSuspendCloud => CloudStatus == "actif";
        public bool ShowReactivateCloud => CloudStatus == "suspendu";
        /// <summary>
        /// All the or patterns apply to CloudStatus, so revocation needs a member id plus one of
        /// the four listed statuses. Example: status "actif" with a null CloudMemberId shows
        /// suspend but not revoke.
        /// </summary>
        public bool ShowRevokeCloud => CloudMemberId != null && CloudStatus is "invite" or "expire" or "actif" or "suspendu";

        /// <summary>True si le nom est vide ou correspond à un rôle système.</summary>
        public static bool IsGenericRoleName(string? name)
        {
            // Null, empty and whitespace count as generic, so callers move on to another name
            // source. Matching trims the name and ignores case, so " admin " counts as generic.
            if (string.IsNullOrWhiteSpace(name)) return true;
            var n = name.Trim();
            return string.Equals(n, "Administrateur", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Vendeur", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Comptable", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Stock", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Gestionnaire de stock", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Caissier", StringComparison.OrdinalIgnoreCase);
        }

        public static string FormatNameFromEmail(string? email)
        {
            if (string.IsNullOrWhiteSpace(email)) return string.Empty;

            // Only the part before the first @ is kept, and only if @ is not the first character;
            // "@x" stays whole.
            var local = email.Trim();
            var at = local.IndexOf('@');
            if (at > 0)
            {
                local = local[..at];
            }

            // Dots, underscores, hyphens and plus signs become word breaks. Example:
            // "front-desk.MAIN@x" gives "Front Desk Main". If the local part is made only of
            // separators there are no parts, and the trimmed address is returned instead.
            var parts = local.Split(new[] { '.', '_', '-', '+' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return email.Trim();

            for (var i = 0; i < parts.Length; i++)
            {
                var p = parts[i].Trim();
                // Split already removed empty entries, so this only catches parts made of
                // whitespace. Such a part becomes empty and leaves a double space inside the
                // joined result.
                if (p.Length == 0)
                {
                    parts[i] = string.Empty;
                    continue;
                }

                parts[i] = p.Length == 1
                    ? p.ToUpperInvariant()
                    : char.ToUpperInvariant(p[0]) + p[1..].ToLowerInvariant();
            }

            var joined = string.Join(" ", parts).Trim();
            // If every part ended up blank, this falls back to the trimmed address.
            return string.IsNullOrWhiteSpace(joined) ? email.Trim() : joined;
        }

        [NotMapped]
        public string DisplayName
        {
            get
            {
                // The priority is: a stored Nom that is not a role name; then a name derived from
                // Email that is not a role name; then Nom even if it is generic; then Role when
                // Email is blank; else the trimmed Email. Example: Nom "Vendeur" with Email
                // "admin@shop" gives "Vendeur", because "Admin" is generic. Nom "Vendeur" with
                // Email "north.desk@shop" gives "North Desk".
                var stored = Nom?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(stored) && !IsGenericRoleName(stored))
                {
                    return stored;
                }

                if (!string.IsNullOrWhiteSpace(Email))
                {
                    var fromEmail = FormatNameFromEmail(Email);
                    if (!string.IsNullOrWhiteSpace(fromEmail) && !IsGenericRoleName(fromEmail))
                    {
                        return fromEmail;
                    }
                }

                if (!string.IsNullOrWhiteSpace(stored))
                {
                    return stored;
                }

                if (string.IsNullOrWhiteSpace(Email))
                {
                    return Role;
                }

                var trimmedEmail = Email.Trim();
                return string.IsNullOrWhiteSpace(trimmedEmail) ? Role : trimmedEmail;
            }
        }
        public string AvatarInitial
        {
            get
            {
                // Two or more words give their two first letters; otherwise the first two
                // characters are used. Examples: "North Desk" gives "ND", "Vendeur" gives "VE" and
                // "X" gives "X". "U" covers a blank name, which happens when Nom, Email and Role
                // are all blank.
                var s = DisplayName;
                if (string.IsNullOrWhiteSpace(s)) return "U";
                var parts = s.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2) return char.ToUpperInvariant(parts[0][0]).ToString() + char.ToUpperInvariant(parts[1][0]).ToString();
                return s.Length >= 2 ? s.Substring(0, 2).ToUpperInvariant() : s.ToUpperInvariant();
            }
        }
        /// <summary>
        /// This NotMapped default is shown until a caller assigns a formatted value.
        /// </summary>
        [NotMapped]
        public string LastLoginDisplay { get; set; } = "—";

        // ── Pour l'écran Utilisateurs (badges couleur statut voulus par l'utilisateur) ──

        public string StatutBadgeText => Actif ? "✓ Actif" : "Inactif";
        /// <summary>
        /// Each status has a background and foreground hex pair for the badge, which swaps with
        /// Actif.
        /// </summary>
        public string StatutBadgeBg => Actif ? "#DCFCE7" : "#FEE2E2";
        public string StatutBadgeFg => Actif ? "#15803D" : "#991B1B";
        public string ToggleStatusActionText => Actif ? "Désactiver le compte" : "Activer le compte";

        /// <summary>
        /// Any other role, including Caissier and Gestionnaire de stock, uses the last, fallback
        /// colour.
        /// </summary>
        public string AvatarBg => Role switch
        {
            "Administrateur" => "#0A1224",
            "Vendeur" => "#0066FF",
            "Comptable" => "#10B981",
            "Stock" => "#8B5CF6",
            _ => "#64748B"
        };

        /// <summary>
        /// Every role check below is an exact, case-sensitive comparison against four names:
        /// Administrateur, Vendeur, Comptable and Stock. Any other Role value, such as Caissier,
        /// fails all of them, leaving only CanAccessDashboard true.
        /// </summary>
        public bool IsAdmin => Role == "Administrateur";
        public bool CanAccessStock => Role is "Administrateur" or "Stock" or "Vendeur";
        
        /// <summary>Seuls Administrateur et Stock peuvent modifier les produits (prix, codes-barres, etc.).</summary>
        public bool CanEditProducts => Role is "Administrateur" or "Stock";
        
        /// <summary>Gestion du catalogue produits : ajout, modification, suppression, import/export.</summary>
        public bool CanManageCatalog => Role is "Administrateur" or "Stock";
        
        /// <summary>Rapports et analyses : visibles par tous les rôles.</summary>
        public bool CanAccessReports => Role is "Administrateur" or "Vendeur" or "Comptable" or "Stock";
        
        /// <summary>Alias lisible : peut consulter tous les rapports financiers (Admin ou Comptable).</summary>
        public bool CanAccessAllReports => Role is "Administrateur" or "Comptable";
        
        /// <summary>
        /// Comptable can view and export sales and credit notes, but only Administrateur and
        /// Vendeur can create either.
        /// </summary>
        public bool CanAccessSales => Role is "Administrateur" or "Vendeur" or "Comptable";
        /// <summary>Lecture seule historique. Création de ventes réservée à Admin + Vendeur.</summary>
        public bool CanCreateSales => Role is "Administrateur" or "Vendeur";
        public bool CanExportSales => Role is "Administrateur" or "Comptable" or "Vendeur";
        public bool CanAccessCreditNotes => Role is "Administrateur" or "Vendeur" or "Comptable";
        public bool CanCreateCreditNotes => Role is "Administrateur" or "Vendeur";
        public bool CanExportCreditNotes => Role is "Administrateur" or "Comptable" or "Vendeur";
        /// <summary>
        /// Comptable can view and export purchases but cannot manage or receive them.
        /// CanViewPurchasesCost below hides cost figures from Stock.
        /// </summary>
        public bool CanAccessPurchases => Role is "Administrateur" or "Stock" or "Comptable";
        public bool CanManagePurchases => Role is "Administrateur" or "Stock";
        public bool CanReceivePurchases => Role is "Administrateur" or "Stock";
        public bool CanExportPurchases => Role is "Administrateur" or "Stock" or "Comptable";
        /// <summary>Voir PAHT/PUHT/marge/valorisation sur écran Achats et Accueil. Comptable et Admin uniquement.</summary>
        public bool CanViewPurchasesCost => Role is "Administrateur" or "Comptable";
        public bool CanAccessSettings => Role is "Administrateur";
        public bool CanManageUsers => Role is "Administrateur";
        /// <summary>
        /// Only Administrateur can archive customers. Vendeur creates and edits customers but
        /// cannot export them, and Comptable only views and exports them.
        /// </summary>
        public bool CanAccessCustomers => Role is "Administrateur" or "Comptable" or "Vendeur";
        public bool CanCreateCustomers => Role is "Administrateur" or "Vendeur";
        public bool CanEditCustomers => Role is "Administrateur" or "Vendeur";
        public bool CanArchiveCustomers => Role is "Administrateur";
        /// <summary>
        /// Administrateur and Comptable always qualify. Vendeur qualifies only while
        /// AppConfig.AllowSellersToCollectPayments is true, and that setting is read on every
        /// access, so a change applies without reloading the user.
        /// </summary>
        public bool CanEncaisserReglements => Role is "Administrateur" or "Comptable" || (Role == "Vendeur" && AppConfig.AllowSellersToCollectPayments);
        public bool CanExportCustomers => Role is "Administrateur" or "Comptable";
        /// <summary>
        /// This is always true, so every account can reach the dashboard, whatever its role.
        /// </summary>
        public bool CanAccessDashboard => true;

        /// <summary>v1.2.10/B2/B3 — Voir PAHT, marge, ventes HT/TTC, TVA.</summary>
        public bool CanViewFinancialMargins  => Role is "Administrateur" or "Comptable";
        /// <summary>v1.2.10/B2 — Voir la valorisation du stock (PAHT × qté).</summary>
        public bool CanViewStockValuation    => Role is "Administrateur" or "Comptable";
        /// <summary>v1.2.10/B5 — Tableau de bord purchases : valorisation, marge potentielle.</summary>
        public bool CanViewPurchasesMetrics  => Role is "Administrateur" or "Comptable";
        /// <summary>v1.2.10/B4 — Tableau de bord ventes : marge sur non-offertes.</summary>
        public bool CanViewSalesMetrics      => Role is "Administrateur" or "Comptable" or "Vendeur";
        /// <summary>v1.2.10/B6 — Export Compte de résultat / Bilan simplifié.</summary>
        public bool CanExportFinancialReport => Role is "Administrateur" or "Comptable";

        public bool IsVendeurRole => Role == "Vendeur";
        public bool IsStockRole => Role == "Stock";

        /// <summary>
        /// Vendeur runs the till but cannot see the expected cash, the discrepancy or the Z report,
        /// which belong to Administrateur and Comptable. Comptable cannot sell, open or close a
        /// session, or cash in. Direct cash-out is Administrateur only.
        /// </summary>
        public bool CanAccessCash => Role is "Administrateur" or "Comptable" or "Vendeur";
        public bool CanOpenCashSession => Role is "Administrateur" or "Vendeur";
        public bool CanCloseCashSession => Role is "Administrateur" or "Vendeur";
        public bool CanSell => Role is "Administrateur" or "Vendeur";
        public bool CanAccessPOSMode => Role is "Administrateur" or "Vendeur";
        public bool CanCashIn => Role is "Administrateur" or "Vendeur";
        public bool CanCashOutDirect => Role is "Administrateur";
        public bool CanViewExpectedCashAndDiscrepancy => Role is "Administrateur" or "Comptable";
        public bool CanGenerateZReport => Role is "Administrateur" or "Comptable";

        /// <summary>
        /// Stock manages inventories and Comptable reviews them, but only Administrateur validates
        /// them or controls stock. Vendeur has CanAccessStock but not stock movements.
        /// </summary>
        public bool CanAccessStockMovements => Role is "Administrateur" or "Comptable" or "Stock";
        public bool CanAccessInventories => Role is "Administrateur" or "Comptable" or "Stock";
        public bool CanAdjustStock => Role is "Administrateur" or "Stock";
        public bool CanEnterStock => Role is "Administrateur" or "Stock";
        public bool CanManageInventories => Role is "Administrateur" or "Stock";
        public bool CanReviewInventories => Role is "Administrateur" or "Comptable";
        public bool CanValidateInventories => Role == "Administrateur";
        public bool CanControlStock => Role == "Administrateur";

        /// <summary>
        /// Closing the fiscal year, locking periods and changing accounting settings are
        /// Administrateur only; Comptable holds the other accounting rights.
        /// </summary>
        public bool CanAccessAccounting => Role is "Administrateur" or "Comptable";
        public bool CanManageAccountingSettings => Role == "Administrateur";
        public bool CanPostManualEntries => Role is "Administrateur" or "Comptable";
        public bool CanCloseFiscalYear => Role == "Administrateur";
        public bool CanLockPeriods => Role == "Administrateur";
        public bool CanLiquidateVat => Role is "Administrateur" or "Comptable";
        public bool CanPayVat => Role is "Administrateur" or "Comptable";
        public bool CanViewFinancialStatements => Role is "Administrateur" or "Comptable";
        public bool CanExportAccounting => Role is "Administrateur" or "Comptable";
        public bool CanAccessSupplierDebts => Role is "Administrateur" or "Comptable";
        public bool CanPaySuppliers => Role is "Administrateur" or "Comptable";
        public bool CanManageExpenses => Role is "Administrateur" or "Comptable";
        public bool CanManageExpenseCategories => Role is "Administrateur" or "Comptable";

        /// <summary>
        /// Stock creates and cancels supplier returns and scraps stock, while Comptable records
        /// supplier credit notes and views the credits.
        /// </summary>
        public bool CanAccessSupplierReturns => Role is "Administrateur" or "Comptable" or "Stock";
        public bool CanCreateSupplierReturns => Role is "Administrateur" or "Stock";
        public bool CanCancelSupplierReturns => Role is "Administrateur" or "Stock";
        public bool CanRecordSupplierCreditNotes => Role is "Administrateur" or "Comptable";
        public bool CanViewSupplierCredits => Role is "Administrateur" or "Comptable";
        public bool CanScrapStock => Role is "Administrateur" or "Stock";

        /// <summary>
        /// Comptable can view go-live and run the parallel check but cannot manage go-live.
        /// </summary>
        public bool CanManageGoLive => Role is "Administrateur";
        public bool CanViewGoLive => Role == "Administrateur" || Role == "Comptable";
        public bool CanUseParallelCheck => Role == "Administrateur" || Role == "Comptable";

        // v1.2.84
        public bool CanViewSystemHealth => Role is "Administrateur" or "Comptable";

        // v1.2.85
        public bool CanViewAuditLog => Role is "Administrateur" or "Comptable";
        public bool CanExportAuditLog => Role is "Administrateur" or "Comptable";

        // v1.2.86
        public bool CanManageBackups => Role == "Administrateur";
        public bool CanRestoreDatabase => Role == "Administrateur";
    }
}
