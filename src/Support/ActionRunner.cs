using System;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Support;

/// <summary>
/// Exécute une action de génération de fichier sur un contexte de base neuf : indicateur
/// d'occupation, ouverture du fichier produit, erreur journalisée et rendue en message.
/// </summary>
public static class ActionRunner
{
    public static async Task<(bool Ok, string Message)> RunAsync(
        Func<AppDbContext> contextFactory,
        Func<AppDbContext, Task<string>> action,
        string label,
        Action<bool> setBusy,
        Func<string, Task> onSuccess)
    {
        setBusy(true);
        try
        {
            string path;
            await using (var db = contextFactory())
                path = await action(db);
            await onSuccess(path);
            return (true, path);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, label);
            return (false, $"{label} : {ex.Message}");
        }
        finally
        {
            setBusy(false);
        }
    }
}
