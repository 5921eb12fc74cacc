using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Pos;

/// <summary>
/// Résultat du calcul d'une remise commerciale sur une ligne (TTC).
/// </summary>
public sealed record PromotionLineResult(
    decimal DiscountTTC,
    string Label,
    PosPromotion? AppliedPromotion);
