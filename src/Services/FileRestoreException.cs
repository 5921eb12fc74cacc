using System;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Erreur métier de restauration portable.
///
/// Le message porte une clé locale interne, jamais une phrase en dur.
/// </summary>
public sealed class FileRestoreException : Exception
{
    /// <summary>Code stable identifiant l'erreur.</summary>
    public string Code { get; }

    /// <summary>
    /// The message is built from the key "FileRestore." plus the code, so each code needs a
    /// matching localized entry; the arguments fill its placeholders.
    /// </summary>
    public FileRestoreException(string code, params object[] arguments)
        : base(LocalizationService.Instance.Format("FileRestore." + code, arguments))
    {
        Code = code;
    }
}
