/*
 * Handles one-shot command-line modes that print or generate output and return before any desktop
 * setup; otherwise it starts the Avalonia desktop app. On the normal path it sets the Windows app
 * identity and, only when no other instance is using the database, tries to apply a pending
 * update. It then creates the named mutexes, starts the data-protection startup check, installs
 * process-wide exception logging and runs the UI. The two static mutex fields are shared by the
 * acquire and release methods.
 */
using Avalonia;
using Mon_Gestionnaire_Pro.Services;
using System.Runtime.InteropServices;

namespace Mon_Gestionnaire_Pro;

internal class Program
{
    // Mutex nommés permanents, indépendants du numéro de build.
    private static Mutex? _runningMutex;
    /// <summary>
    /// The Global\ name lives in the machine-wide namespace on Windows, while the other mutex name
    /// is scoped to the current session.
    /// </summary>
    private static Mutex? _runningMutexGlobal;

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into a thrown exception, which the catch around
    /// the call logs.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(string? appId);

    [STAThread]
    public static void Main(string[] args)
    {
        // Each mode tests only args[0] and returns before the mutexes are created, so command-line
        // runs never hold them.
        if (args.Length >= 1 && args[0] == "--version")
        {
            Console.WriteLine(Common.AppInfo.Version); return;
        }
        if (args.Length >= 2 && args[0] == "--manuel")
        {
            Services.Help.ManualPdfService.Generate(args[1]); return;
        }
        if (args.Length >= 2 && args[0] == "--formation")
        {
            Services.Help.ManualPdfService.GenerateTrainingGuide(args[1]); return;
        }
        if (args.Length >= 1 && args[0] == "--generate-samples")
        {
            // A relative default, so it resolves against the current working directory.
            string outDir = args.Length >= 2 ? args[1] : "exemples-documents";
            var paths = Services.Documents.DocumentSampleGenerator.GenerateAllVerificationSamples(outDir);
            Console.WriteLine($"GENERATED_{paths.Count}_SAMPLES"); return;
        }
        if (args.Length >= 1 && args[0] == "--migrate-db")
        {
            Data.AppDbContext.InitializeDatabase();
            Console.WriteLine("MIGRATION_SUCCESS");
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            try
            {
                SetCurrentProcessExplicitAppUserModelID("GarroRa.MonGestionnairePro");
            }
            catch (Exception appIdEx)
            {
                LoggerService.LogException(appIdEx, "Program.AppUserModelId");
            }
        }

        try
        {
            // An exception from this check or from the update attempt is caught below, and startup
            // continues without the update.
            if (!DataProtectionService.IsAnotherInstanceRunning(Data.AppDbContext.DatabasePath))
            {
                // Si aucune autre instance n'utilise la base, une mise à jour en attente
                // est appliquée ici, avant l'acquisition des mutex.
                // Toute erreur ici ne bloque JAMAIS le démarrage.
                var startupOutcome = Services.Distribution.UpdateService.TryApplyPendingUpdateAtStartup();
                if (startupOutcome.Status == Services.Distribution.StartupUpdateStatus.Launched)
                {
                    // Installeur lancé : cette instance se termine sans acquérir les mutex.
                    return;
                }

                // A blank message leaves the notice untouched; every status other than Launched
                // falls through to a normal start.
                if (!string.IsNullOrWhiteSpace(startupOutcome.Message))
                {
                    Services.Distribution.UpdateService.LastStartupNotice = startupOutcome.Message;
                }
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "Program.Main - PendingUpdateAtStartup");
        }

        // The mutexes are created with initiallyOwned false, so this process only holds open
        // handles to the named objects.
        AcquireRunningMutexes();
        DataProtectionService.StartStartupCheck(Data.AppDbContext.DatabasePath);

        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                LoggerService.LogException(ex, "AppDomain.UnhandledException");
            }
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            LoggerService.LogException(e.Exception, "TaskScheduler.UnobservedTaskException");
            // Marks the exception as handled once it has been logged.
            e.SetObserved();
        };

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "Program.Main - Fatal Crash");
            // Rethrows with the original stack after logging, so the fatal crash still ends the
            // process.
            throw;
        }
    }

    // Mutex permanents : créés une fois par processus, jamais dans les modes en ligne de commande.
    public static void AcquireRunningMutexes()
    {
        // The null checks make repeated calls no-ops; a creation that failed leaves its field
        // null, so a later call tries again.
        if (_runningMutex == null)
        {
            try { _runningMutex = new Mutex(false, "MonGestionnairePro_EnCours"); }
            catch (Exception ex) { LoggerService.LogException(ex, "Program.AcquireRunningMutexes"); }
        }
        if (_runningMutexGlobal == null)
        {
            try { _runningMutexGlobal = new Mutex(false, @"Global\MonGestionnairePro_EnCours"); }
            catch (Exception ex) { LoggerService.LogException(ex, "Program.AcquireRunningMutexesGlobal"); }
        }
    }

    public static void ReleaseRunningMutexes()
    {
        // Nulling each field after Dispose lets AcquireRunningMutexes recreate it, and any
        // exception is swallowed.
        try { _runningMutex?.Dispose(); _runningMutex = null; } catch { }
        try { _runningMutexGlobal?.Dispose(); _runningMutexGlobal = null; } catch { }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // Same chain as Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace(), written
        // as static calls.
        return LoggingExtensions.LogToTrace(AppBuilderExtension.WithInterFont(AppBuilderDesktopExtensions.UsePlatformDetect(AppBuilder.Configure<App>())));
    }
}
