/*
 * Saves and loads named secrets as UTF-8 text through a store that is chosen on first use: DPAPI
 * on Windows and an unsupported store elsewhere. The Current setter can replace it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Chiffre les secrets de poste par l'API native de protection Windows.</summary>
public static class CloudSecretStore
{
    private static ICloudSecretStore? _current;
    public static ICloudSecretStore Current
    {
        get => _current ??= OperatingSystem.IsWindows() ? new DpapiSecretStore() : new UnsupportedSecretStore();
        set => _current = value;
    }
    public static void SaveText(string name, string value) => Current.Save(name, Encoding.UTF8.GetBytes(value));
    public static string? LoadText(string name)
    {
        var bytes = Current.Load(name);
        // A missing secret returns null instead of an empty string.
        return bytes == null ? null : Encoding.UTF8.GetString(bytes);
    }
}
