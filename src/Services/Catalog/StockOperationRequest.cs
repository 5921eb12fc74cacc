using System;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// A pick either names an existing lot by LotId or describes a lot by number and dates; Existing
/// leaves Numero and DateExpiration null and DateUnknown false.
/// </summary>
public sealed record LotPick(
    int? LotId,
    string? Numero,
    DateTime? DateExpiration,
    decimal Quantity,
    DateTime? DateFabrication = null,
    bool DateUnknown = false)
{
    // Pick d'un lot existant pour consommer une quantité.
    public static LotPick Existing(int lotId, decimal quantity)
        => new(lotId, null, null, quantity);
}

/// <summary>
/// IsWarning separates an expired lot that only warns from one that blocks.
/// </summary>
public sealed class ExpiredLotException : InvalidOperationException
{
    public ExpiredLotException(string message, bool isWarning)
        : base(message) => IsWarning = isWarning;

    public bool IsWarning { get; }
}

/// <summary>
/// Sortie d'un article lot-suivi sans lot explicite : refusée.
/// </summary>
public sealed class LotRequiredException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so existing catches of that type also catch this.
    /// </summary>
    public LotRequiredException(string message) : base(message) { }
}
