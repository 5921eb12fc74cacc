using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Passe une date de DateTime à DateTimeOffset et inversement (nullable ou non), dans les deux
/// sens : CalendarDatePicker.SelectedDate est un DateTime?, DatePicker.SelectedDate un
/// DateTimeOffset?, et la propriété liée du modèle de vue peut être de l'autre type.
/// </summary>
public class DateTimeOffsetConverter : IValueConverter
{
    public static readonly DateTimeOffsetConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Change(value, targetType);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Change(value, targetType);

    private static object? Change(object? value, Type targetType)
    {
        // Null stays null; a value already of the wanted type passes unchanged.
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        return value switch
        {
            DateTimeOffset offset when type == typeof(DateTime) => offset.DateTime,
            DateTime date when type == typeof(DateTimeOffset) => new DateTimeOffset(date),
            _ => value
        };
    }
}
