namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Niveau mémorisé d'une série de numérotation : plus haut numéro de séquence déjà attribué
/// pour un type de document, un poste et une année, avec le dernier numéro formaté.
/// </summary>
public sealed record DocumentSeriesHighWaterMark(
    string SeriesKey,
    string DocType,
    string DeviceCode,
    int Year,
    long LastSequence,
    string? LastNumber);
