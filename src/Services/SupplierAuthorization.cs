/*
 * Role checks on the session's current user control reading, editing and status management of
 * suppliers, and the Require methods turn a failed check into an UnauthorizedAccessException; the
 * remaining classes carry a supplier payment split across debts and a balance summary.
 */
using System;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services;

public static class SupplierAuthorization
{
    /// <summary>
    /// With no signed-in user, Role is null, so this and the other checks return false.
    /// </summary>
    public static bool CanRead =>
        CurrentSession.CurrentUser?.Role is "Administrateur" or "Stock" or "Comptable";

    public static bool CanEdit =>
        CurrentSession.CurrentUser?.Role is "Administrateur" or "Stock";

    public static bool CanManageStatus =>
        CurrentSession.CurrentUser?.Role == "Administrateur";

    /// <summary>
    /// Call before a supplier change so that a Comptable, who can read, is still refused.
    /// </summary>
    public static void RequireEdit()
    {
        if (!CanEdit)
            throw new UnauthorizedAccessException("Votre profil ne peut pas modifier les fournisseurs.");
    }

    public static void RequireStatusManagement()
    {
        if (!CanManageStatus)
            throw new UnauthorizedAccessException("Seul un administrateur peut suspendre, archiver ou supprimer un fournisseur.");
    }
}

public class SupplierDebtAllocationInput
{
    public int SourceId { get; set; }
    public string SourceType { get; set; } = "Reception";
    public decimal Montant { get; set; }
}

public class SupplierPaymentRequest
{
    public int SupplierId { get; set; }
    public DateTime Date { get; set; } = DateTime.Today;
    public string Mode { get; set; } = "Espèces";
    public string? Operateur { get; set; }
    public int? TreasuryAccountId { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public List<SupplierDebtAllocationInput> Allocations { get; set; } = new();
}

public class SupplierBalance
{
    public decimal SoldeDu { get; set; }
    public decimal DontEchu { get; set; }
    public DateTime? ProchaineEcheance { get; set; }
    public decimal CreditNonImpute { get; set; }
    public decimal TropPaye { get; set; }
    public decimal CreditTotal => CreditNonImpute + TropPaye;
    /// <summary>
    /// Example: SoldeDu 100, CreditNonImpute 30, TropPaye 10 gives 60; with larger credits the
    /// result goes negative.
    /// </summary>
    public decimal SoldeNet => SoldeDu - CreditNonImpute - TropPaye;
}
