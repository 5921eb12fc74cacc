namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Délai d'inactivité après l'impression d'un ticket de préparation : la caisse arme un court
/// délai, et <see cref="IsArmed"/> reste vrai jusqu'à son échéance.
/// </summary>
public sealed class PreparationIdleService
{
    public static PreparationIdleService Shared { get; } = new();

    /// <summary>Durée du court délai en secondes ; 0 le désactive.</summary>
    public static int ShortIdleSeconds { get; set; }

    private DateTime? _armedUntil;

    public bool IsArmed => _armedUntil.HasValue && DateTime.Now < _armedUntil.Value;

    public void Arm(TimeSpan delay) => _armedUntil = DateTime.Now + delay;
}
