/*
 * Turns a bound image source into a Bitmap for display. Any other value gives null, as do an empty
 * byte array, a blank or missing path, or a load that throws, so a broken image shows nothing
 * instead of breaking the binding.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Image liée → Bitmap : chemin de fichier, adresse avares://, octets d'image ou Bitmap déjà
/// chargé. Une image absente ou illisible ne donne rien.
/// </summary>
public class BitmapValueConverter : IValueConverter
{
    public static readonly BitmapValueConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            switch (value)
            {
                // An already loaded Bitmap is handed back as is, not reloaded.
                case Bitmap bitmap:
                    return bitmap;
                case byte[] { Length: > 0 } bytes:
                    using (var stream = new MemoryStream(bytes))
                        return new Bitmap(stream);
                case string path when !string.IsNullOrWhiteSpace(path):
                    // Asset URIs are read from the application's embedded resources; any other
                    // text is treated as a file path.
                    if (path.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
                        return new Bitmap(AssetLoader.Open(new Uri(path)));
                    return File.Exists(path) ? new Bitmap(path) : null;
                default:
                    return null;
            }
        }
        catch (Exception ex)
        {
            // Reading or decoding errors are logged as a warning and then swallowed.
            LoggerService.LogWarning("BitmapValueConverter", ex.Message);
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
