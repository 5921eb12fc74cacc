using System;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Utils
{
    /// <summary>
    /// Journalise les exceptions non gérées du thread de l'interface avant qu'elles
    /// n'arrêtent l'application (celles des autres threads le sont par Program.Main).
    /// </summary>
    public static class CrashLogger
    {
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            Dispatcher.UIThread.UnhandledException += (_, e) =>
                LoggerService.LogException(e.Exception, "Dispatcher.UnhandledException");
        }
    }
}
