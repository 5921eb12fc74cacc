using System;
using System.IO;
using System.Threading;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Sauvegarde déchiffrée et vérifiée, encore inactive.
/// </summary>
public sealed class RestaurationPreparee : IDisposable
{
    /// <summary>Dossier temporaire contenant l'extraction.</summary>
    internal string Dossier { get; }

    /// <summary>Base extraite — seule chose que la confirmation copie réellement.</summary>
    internal string Base => Path.Combine(Dossier, "gestionnaire.db");

    internal bool Liberee { get; private set; }

    public DateTime DateFichier { get; internal init; }
    public long NombreComptes { get; internal init; }
    public int Version { get; internal init; }
    public string Entreprise { get; internal init; } = "";

    internal RestaurationPreparee(string dossier)
    {
        Dossier = dossier;
    }

    public void Dispose()
    {
        if (Liberee) return;
        // Set before deleting so a second Dispose, even after a failed attempt, never retries or
        // logs again.
        Liberee = true;

        // Petites tentatives : l'antivirus ou un verrou de copie peut rester
        // quelques instants après la fin de l'extraction.
        for (int essai = 0; essai < 3; essai++)
        {
            try
            {
                // Recursive delete; an already missing folder counts as success.
                if (Directory.Exists(Dossier)) Directory.Delete(Dossier, true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Three attempts with 200 ms pauses, about 400 ms in total; after the last failure
                // only a warning is logged and the folder stays on disk.
                if (essai == 2)
                    LoggerService.LogWarning("RESTAURATION", "Dossier temporaire non supprimé : " + ex.Message);
                else
                    Thread.Sleep(200);
            }
        }
    }
}
