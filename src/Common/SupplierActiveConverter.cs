using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Vrai pour un fournisseur actif : tout statut autre que "Suspendu" et "Archivé", comme pour
/// les couleurs de <see cref="SupplierStatusBrushConverter"/>.
/// </summary>
public sealed class SupplierActiveConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value?.ToString() is not ("Suspendu" or "Archivé");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
