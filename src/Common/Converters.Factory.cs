/*
 * Gathers converter instances into static readonly fields so XAML can reach them through one
 * class. Each field copies the converter type's own Instance member once, when the class is first
 * used, and the same instance is then reused for every binding. IntConverters exposes the two
 * integer tests under shorter names.
 */
using Avalonia.Data.Converters;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Répertoire central des convertisseurs généraux de l'application, accessibles
/// depuis XAML.
/// </summary>
public static class Converters
{
    public static readonly DateFormatLabelConverter DateFormatLabel = DateFormatLabelConverter.Instance;
    public static readonly EqualityConverter Equal = EqualityConverter.Instance;
    public static readonly BoolToStringConverter BoolToString = BoolToStringConverter.Instance;
    public static readonly BoolToColorConverter BoolToColor = BoolToColorConverter.Instance;
    public static readonly IntEqualsZeroConverter IntEqualsZero = IntEqualsZeroConverter.Instance;
    public static readonly IntGreaterThanZeroConverter IntGreaterThanZero = IntGreaterThanZeroConverter.Instance;
    public static readonly StringMatchToColorConverter StringMatchToColor = StringMatchToColorConverter.Instance;

    public static readonly DbLabelConverter DbLabel = DbLabelConverter.Instance;

    public static readonly SyscohadaLabelConverter SyscohadaLabel = SyscohadaLabelConverter.Instance;
}

/// <summary>
/// Convertisseurs de test sur des entiers (nul, strictement positif).
/// </summary>
public static class IntConverters
{
    /// <summary>
    /// IsZero and IsPositive read the same Instance members as Converters.IntEqualsZero and
    /// Converters.IntGreaterThanZero, so views can use either naming.
    /// </summary>
    public static readonly IntEqualsZeroConverter IsZero = IntEqualsZeroConverter.Instance;
    public static readonly IntGreaterThanZeroConverter IsPositive = IntGreaterThanZeroConverter.Instance;
}
