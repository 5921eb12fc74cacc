using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Mon_Gestionnaire_Pro.Services.Performance;

/// <summary>
/// Note la durée de chaque requête exécutée par EF Core, au-delà du seuil.
/// </summary>
/// <remarks>
/// C'est EF Core qui mesure la durée : le temps consacré à matérialiser les résultats n'y figure pas.
/// </remarks>
public sealed class SlowQueryInterceptor : DbCommandInterceptor
{
    /// <summary>Une seule instance suffit : l'interception ne dépend d'aucun état propre à une connexion.</summary>
    public static readonly SlowQueryInterceptor Instance = new();

    /// <summary>
    /// Runs only after a command has completed. The enabled and threshold checks are repeated here
    /// so the regex work in Scrub is skipped for fast commands.
    /// </summary>
    private static void Note(DbCommand command, CommandExecutedEventData data)
    {
        if (!SlowOperationLog.Enabled) return;

        var duration = (long)data.Duration.TotalMilliseconds;
        if (duration < SlowOperationLog.ThresholdMs) return;

        // The prefix separates database commands from other operations measured with
        // SlowOperationLog.Measure. The command text is scrubbed before it reaches the file.
        SlowOperationLog.Record("Requête : " + SlowOperationLog.Scrub(command.CommandText), duration);
    }

    /// <summary>
    /// The reader is returned unchanged. Rows consumed later are read after this point and are not
    /// part of the measured duration.
    /// </summary>
    public override DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
    {
        Note(command, eventData);
        return result;
    }

    public override ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command, CommandExecutedEventData eventData, DbDataReader result, CancellationToken cancellationToken = default)
    {
        Note(command, eventData);
        // Completes synchronously because noting the duration performs no awaited work.
        return ValueTask.FromResult(result);
    }

    public override int NonQueryExecuted(DbCommand command, CommandExecutedEventData eventData, int result)
    {
        Note(command, eventData);
        return result;
    }

    public override ValueTask<int> NonQueryExecutedAsync(DbCommand command, CommandExecutedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        Note(command, eventData);
        return ValueTask.FromResult(result);
    }

    public override object? ScalarExecuted(DbCommand command, CommandExecutedEventData eventData, object? result)
    {
        Note(command, eventData);
        return result;
    }

    public override ValueTask<object?> ScalarExecutedAsync(DbCommand command, CommandExecutedEventData eventData, object? result, CancellationToken cancellationToken = default)
    {
        Note(command, eventData);
        return ValueTask.FromResult(result);
    }
}
