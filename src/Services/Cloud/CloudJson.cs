using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Sérialisation JSON commune des échanges cloud (champs camelCase, dates ISO 8601 UTC).</summary>
public static class CloudJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize(object? value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Horodatage UTC à largeur fixe (comparable comme texte) : 2025-01-31T08:15:00.000Z.
    /// Une date locale ou non qualifiée est convertie en UTC.</summary>
    public static string Iso(DateTime value)
    {
        var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    public static string? Iso(DateTime? value) => value is { } v ? Iso(v) : null;

    /// <summary>Date calendaire locale (jour comptable) : 2025-01-31.</summary>
    public static string Day(DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string? Day(DateTime? value) => value is { } v ? Day(v) : null;

    public static string Sha256Hex(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
