using System;
using System.IO;
using System.Text.Json;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Security;

/// <summary>
/// Préférences de l'écran de connexion, hors base (fichier dans le dossier de
/// données de l'application). Une panne d'accès disque ne doit jamais bloquer
/// la connexion : on retombe sur des valeurs vides.
/// </summary>
public sealed class LoginPreferences
{
    /// <summary>
    /// When path is null the file sits in the application data directory; passing a path lets
    /// another location be used.
    /// </summary>
    public LoginPreferences(string? path = null)
    {
        FilePath = path ?? Path.Combine(AppConfig.DataDirectory, "connexion.json");
    }

    public string FilePath { get; }

    /// <summary>Dernier email mémorisé, null si absent ou illisible.</summary>
    public string? RememberedEmail
    {
        get
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // Any read or parse failure, including a malformed file, falls to the catch and
                // yields null, so a damaged file never blocks login.
                var content = JsonSerializer.Deserialize<FileContent>(File.ReadAllText(FilePath));
                var email = content?.EmailMemorise?.Trim();
                // A stored value that is blank after trimming counts as no remembered email.
                return string.IsNullOrEmpty(email) ? null : email;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public void Remember(string email)
    {
        try
        {
            // The directory may not exist yet on first use; failures here are logged, not thrown,
            // so login proceeds.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(new FileContent { EmailMemorise = email.Trim() });
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "LoginPreferences.Remember");
        }
    }

    public void Forget()
    {
        try
        {
            // Missing file is a no-op; a delete failure is only logged.
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "LoginPreferences.Forget");
        }
    }

    private sealed class FileContent
    {
        public string? EmailMemorise { get; set; }
    }
}
