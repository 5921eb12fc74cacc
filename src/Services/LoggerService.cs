using System;
using System.IO;
using System.Text;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Service centralisé de journalisation des exceptions dans un fichier texte local.
    /// Fonctionne sans aucune base de données pour pouvoir consigner les erreurs détaillées d'initialisation.
    /// </summary>
    public static class LoggerService
    {
        /// <summary>
        /// Both LogException and Log take this lock, so entries written from several threads never
        /// interleave within the shared daily file.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// A failure to create the folder is swallowed here, because an exception escaping a static
        /// constructor would make every later call fail with TypeInitializationException.
        /// </summary>
        static LoggerService()
        {
            try
            {
                if (!Directory.Exists(AppConfig.LogsDirectory))
                {
                    Directory.CreateDirectory(AppConfig.LogsDirectory);
                }
            }
            catch { }
        }

        /// <summary>
        /// Evaluated on each write, so a process running past midnight starts appending to the next
        /// day's file, e.g. app_2024-03-01.log becomes app_2024-03-02.log.
        /// </summary>
        public static string CurrentLogFile => Path.Combine(AppConfig.LogsDirectory, $"app_{DateTime.Now:yyyy-MM-dd}.log");

        /// <summary>
        /// Loggue une exception détaillée (Type, Message, StackTrace).
        /// </summary>
        public static void LogException(Exception ex, string context = "Application")
        {
            try
            {
                lock (_lock)
                {
                    // The folder is checked again under the lock, since it may have been deleted
                    // after startup or its creation may have failed in the static constructor.
                    if (!Directory.Exists(AppConfig.LogsDirectory))
                    {
                        Directory.CreateDirectory(AppConfig.LogsDirectory);
                    }

                    var sb = new StringBuilder();
                    sb.AppendLine("================================================================================");
                    sb.AppendLine($"[ERREUR] Date : {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                    sb.AppendLine($"Contexte : {context}");
                    sb.AppendLine($"Type     : {ex.GetType().FullName}");
                    sb.AppendLine($"Message  : {ex.Message}");
                    sb.AppendLine("Trace de la pile :");
                    // StackTrace is null for an exception that was never thrown, and
                    // AppendLine(null) then writes just an empty line.
                    sb.AppendLine(ex.StackTrace);

                    // Only one level of inner exception is written; deeper inner exceptions and
                    // the inner exceptions of an AggregateException are left out.
                    if (ex.InnerException != null)
                    {
                        sb.AppendLine("--- Exception interne ---");
                        sb.AppendLine($"Type    : {ex.InnerException.GetType().FullName}");
                        sb.AppendLine($"Message : {ex.InnerException.Message}");
                        sb.AppendLine(ex.InnerException.StackTrace);
                    }

                    sb.AppendLine();
                    File.AppendAllText(CurrentLogFile, sb.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
                // En cas d'échec silencieux de log, empêcher tout crash global de l'application
            }
        }

        /// <summary>
        /// Loggue un message d'information technique simple.
        /// </summary>
        public static void Log(string category, string message)
        {
            try
            {
                lock (_lock)
                {
                    if (!Directory.Exists(AppConfig.LogsDirectory))
                    {
                        Directory.CreateDirectory(AppConfig.LogsDirectory);
                    }

                    // A null category throws on ToUpper, and that exception is swallowed by the
                    // catch below, so the message is silently lost.
                    string logLine = $"[{category.ToUpper()}] {DateTime.Now:yyyy-MM-dd HH:mm:ss} — {message}{Environment.NewLine}";
                    File.AppendAllText(CurrentLogFile, logLine, Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// Journalise un événement d'information technique (alias explicite de <see cref="Log"/>).
        /// </summary>
        public static void LogInfo(string message) => Log("INFO", message);

        /// <summary>
        /// Journalise un fait suspect survenu dans le flux normal (ex : données incohérentes).
        /// </summary>
        public static void LogWarning(string category, string message) => Log(category, "[AVERTISSEMENT] " + message);

        /// <summary>Avertissement sans catégorie particulière.</summary>
        public static void LogWarning(string message) => LogWarning("WARNING", message);

        /// <summary>
        /// Journalise une erreur, avec le message d'exception quand il est disponible.
        /// </summary>
        public static void LogError(string category, string message, Exception? ex = null)
        {
            // With an exception, the category and message go into the Contexte line of the
            // detailed entry instead of being written as a separate line.
            if (ex != null)
            {
                LogException(ex, category + ": " + message);
                return;
            }
            Log(category, "[ERREUR] " + message);
        }
    }
}
