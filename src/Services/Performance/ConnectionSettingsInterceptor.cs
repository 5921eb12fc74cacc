using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Mon_Gestionnaire_Pro.Services.Performance;

/// <summary>
/// Positionne sur chaque connexion la duree d'attente en cas de verrou et deux réglages SQLite de vitesse de travail.
/// </summary>
/// <remarks>
/// Sans ces réglages, une requête bloquée par une sauvegarde ou une lecture longue refuse de répondre au
/// bout de quelques secondes. C'est la cause des messages du type « Une opération de base de donnees est bloquee ».
///
/// Avec cette valeur, une connexion attend jusqu'à cinq secondes que le verrou soit libéré.
/// La duree est limitée pour que l'utilisateur puisse toujours annuler une opération.
///
/// <list type="bullet">
/// <item><description><c>temp_store = MEMORY</c> : les tables et index temporaires (tri, regroupements, pagination) restent en mémoire au lieu d'aller sur le disque.</description></item>
/// <item><description><c>cache_size = -20000</c> : environ 20 Mo de pages lues recemment restent en mémoire. La valeur est négative donc exprimée en kilo-octets.</description></item>
/// </list>
/// Le mode de journal n'est pas modifié ici.
/// </remarks>
public sealed class ConnectionSettingsInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// Réglages SQLite appliqués à chaque connexion au moment de son ouverture.
    /// </summary>
    public const string Pragmas = "PRAGMA temp_store = MEMORY; PRAGMA cache_size = -20000; PRAGMA busy_timeout = 5000;";

    /// <summary>Une seule instance suffit : le message ne dépend d'aucun état propre à une connexion.</summary>
    public static readonly ConnectionSettingsInterceptor Instance = new();

    private static void Apply(DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = Pragmas;
        command.ExecuteNonQuery();

        if (connection is SqliteConnection sqlite) RegisterCultureInvariantFunctions(sqlite);
    }

    /// <summary>
    /// Enregistre sur la connexion deux collations et une fonction de comparaison.
    /// </summary>
    /// <remarks>
    /// Les valeurs sont comparées comme des décimaux lus en culture invariante ; une valeur nulle passe en premier,
    /// une valeur non numérique passe avant les nombres, et deux valeurs non numériques sont comparées en ordinal.
    /// </remarks>
    public static void RegisterCultureInvariantFunctions(SqliteConnection sqlite)
    {
        // Nulls sort first, and non-numeric text sorts before any number. Two numbers compare by
        // value, so "10" sorts after "9", unlike ordinal text order. NumberStyles.Any also accepts
        // thousands separators, exponents and a currency symbol, so "1,000" reads as 1000 in the
        // invariant culture.
        sqlite.CreateCollation("EF_DECIMAL", (s1, s2) =>
        {
            if (s1 == null && s2 == null) return 0;
            if (s1 == null) return -1;
            if (s2 == null) return 1;

            var ok1 = decimal.TryParse(s1, NumberStyles.Any, CultureInfo.InvariantCulture, out var d1);
            var ok2 = decimal.TryParse(s2, NumberStyles.Any, CultureInfo.InvariantCulture, out var d2);

            if (ok1 && ok2) return d1.CompareTo(d2);
            if (ok1) return 1;
            if (ok2) return -1;

            return string.Compare(s1, s2, StringComparison.Ordinal);
        });

        // Same ordering rules as EF_DECIMAL, registered under a second name so SQL can use either
        // one.
        sqlite.CreateCollation("DECIMAL", (s1, s2) =>
        {
            if (s1 == null && s2 == null) return 0;
            if (s1 == null) return -1;
            if (s2 == null) return 1;

            var ok1 = decimal.TryParse(s1, NumberStyles.Any, CultureInfo.InvariantCulture, out var d1);
            var ok2 = decimal.TryParse(s2, NumberStyles.Any, CultureInfo.InvariantCulture, out var d2);

            if (ok1 && ok2) return d1.CompareTo(d2);
            if (ok1) return 1;
            if (ok2) return -1;

            return string.Compare(s1, s2, StringComparison.Ordinal);
        });

        // Exposes the same ordering as a callable SQL function. It returns a negative, zero or
        // positive value rather than strictly -1, 0 or 1, because string.Compare may return other
        // magnitudes.
        sqlite.CreateFunction<string?, string?, int>("ef_compare", (s1, s2) =>
        {
            if (s1 == null && s2 == null) return 0;
            if (s1 == null) return -1;
            if (s2 == null) return 1;

            var ok1 = decimal.TryParse(s1, NumberStyles.Any, CultureInfo.InvariantCulture, out var d1);
            var ok2 = decimal.TryParse(s2, NumberStyles.Any, CultureInfo.InvariantCulture, out var d2);

            if (ok1 && ok2) return d1.CompareTo(d2);
            if (ok1) return 1;
            if (ok2) return -1;

            return string.Compare(s1, s2, StringComparison.Ordinal);
        }, isDeterministic: false);
    }

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData) => Apply(connection);

    public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        Apply(connection);
        return Task.CompletedTask;
    }
}
