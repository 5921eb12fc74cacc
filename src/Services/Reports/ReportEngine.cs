/*
 * Builds and runs raw SQL for configurable reports. Each definition's query is wrapped as subquery
 * r, and search, ordering, paging and aggregate totals are layered on top of it. TotalsAsync,
 * PageAsync and StreamAsync each check access first, then copy the definition's parameters into a
 * fresh dictionary that SearchClause and paging extend before the SQL is assembled. Every
 * statement goes through CreateCommandAsync, which reuses the context's connection and current
 * transaction. StreamSqlAsync then reads rows as object arrays, with database nulls turned into
 * null.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services.Reports;

// Curseur SQL generique pour les etats personnalisables.
//
// Le parcours fige par l'utilisateur est encapsule tel quel (sous-requete
// alias r) : filtres et tri s'y appliquent apres, et les fonctions
// d'agregation des calculs (COUNT, SUM...) operent sur ses lignes.
//
// Connexion de la transaction courante ou ouverte a la volee pour la requete.
public static class ReportEngine
{
    public static readonly int[] PageSizes = [25, 50, 100];

    private static async Task<DbCommand> CreateCommandAsync(
        AppDbContext db, string sql,
        IEnumerable<KeyValuePair<string, object?>>? parameters, CancellationToken ct)
    {
        var connection = db.Database.GetDbConnection();
        // The connection belongs to the DbContext and is opened only if needed; nothing here
        // closes it again.
        if (connection.State != System.Data.ConnectionState.Open)
            await db.Database.OpenConnectionAsync(ct);

        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Enlists the command in the context's active transaction so it sees that transaction's
        // pending changes; this is null when none is active.
        command.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();

        if (parameters != null)
        {
            foreach (var (key, value) in parameters)
            {
                var parameter = command.CreateParameter();
                // Keys are normalised so "q" and "@q" both become "@q"; the internal "@__q",
                // "@__limit" and "@__offset" keys pass through unchanged.
                parameter.ParameterName = key.StartsWith('@') ? key : "@" + key;
                // Les decimal ne passent pas par le fournisseur -> REAL.
                parameter.Value = value is decimal d ? (double)d : value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
        }

        return command;
    }

    public static async Task<List<object?[]>> RowsAsync(
        AppDbContext db, string sql,
        IEnumerable<KeyValuePair<string, object?>>? parameters = null,
        CancellationToken ct = default)
    {
        var rows = new List<object?[]>();
        await foreach (var row in StreamSqlAsync(db, sql, parameters, ct))
            rows.Add(row);
        return rows;
    }

    public static async IAsyncEnumerable<object?[]> StreamSqlAsync(
        AppDbContext db, string sql,
        IEnumerable<KeyValuePair<string, object?>>? parameters = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Being an async iterator, nothing here runs until the caller starts enumerating; the
        // command and reader are disposed when enumeration ends or is abandoned.
        await using var command = await CreateCommandAsync(db, sql, parameters, ct);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A new array is allocated per row so callers such as RowsAsync can keep every yielded
            // row.
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            yield return row;
        }
    }

    public static async Task<double> NumberAsync(
        AppDbContext db, string sql,
        IEnumerable<KeyValuePair<string, object?>>? parameters = null,
        CancellationToken ct = default)
    {
        await using var command = await CreateCommandAsync(db, sql, parameters, ct);
        // ExecuteScalar takes the first column of the first row, or null when the query returns no
        // rows.
        return ReportValue.ToDouble(await command.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Duplicate keys make ToDictionary throw an ArgumentException.
    /// </summary>
    public static Dictionary<string, object?> Params(params (string Key, object? Value)[] values)
        => values.ToDictionary(v => v.Key, v => v.Value);

    /// <summary>
    /// Embedded double quotes are removed rather than escaped, so a key a"b is emitted as "ab".
    /// </summary>
    private static string Quote(string key) => "\"" + key.Replace("\"", string.Empty) + "\"";

    // Recherche textuelle : LIKE sur les colonnes textuelles (et periodes).
    private static string SearchClause(
        IReadOnlyList<ReportColumn> columns, string? search,
        Dictionary<string, object?> parameters)
    {
        if (string.IsNullOrWhiteSpace(search))
            return string.Empty;

        var searchable = columns
            .Where(c => c.Type is ReportColumnType.Text or ReportColumnType.Period)
            .ToList();
        if (searchable.Count == 0)
            return string.Empty;

        // Wildcards typed by the user are neutralised: " 50%_off " is trimmed, its % dropped and
        // its _ turned into a space, giving "%50 off%".
        parameters["@__q"] = "%" + search.Trim().Replace("%", string.Empty)
            .Replace("_", " ") + "%";
        // CAST to TEXT lets period columns be matched as text too; one LIKE per searchable column,
        // joined with OR.
        return " WHERE (" + string.Join(" OR ",
            searchable.Select(c => "CAST(r." + Quote(c.Key) + " AS TEXT) LIKE @__q")) + ")";
    }

    private static string OrderClause(
        IReadOnlyList<ReportColumn> columns, ReportQuery query,
        string? sortKey, bool descending)
    {
        // Only a key matching a declared column is accepted, so arbitrary caller text never
        // reaches the SQL.
        var column = columns.FirstOrDefault(c => c.Key == sortKey);
        if (column is null)
        {
            // The fallback uses the query's default column and direction, overriding the caller's
            // descending flag.
            column = columns.FirstOrDefault(c => c.Key == query.OrderBy);
            descending = query.Descending;
        }
        if (column is null)
            return string.Empty;

        // Text columns sort case-insensitively; other types keep their natural order.
        var collate = column.Type == ReportColumnType.Text ? " COLLATE NOCASE" : string.Empty;
        return $" ORDER BY r.{Quote(column.Key)}{collate} {(descending ? "DESC" : "ASC")}";
    }

    private static string SelectList(IReadOnlyList<ReportColumn> columns)
        => string.Join(", ", columns.Select(c => "r." + Quote(c.Key)));

    // Totaux (agregations) sur l'ensemble filtre, sans pagination.
    public static async Task<ReportTotals> TotalsAsync(
        ReportDefinition definition, ReportContext context,
        string? search = null, CancellationToken ct = default)
    {
        ReportCatalog.EnsureAllowed(definition, context.User);

        var columns = definition.Columns(context);
        var query = definition.Query(context);
        // Copying keeps the added search parameter out of the definition's own dictionary.
        var parameters = new Dictionary<string, object?>(query.Parameters);
        var searchClause = SearchClause(columns, search, parameters);

        var totalColumns = columns.Where(c => c.HasTotal).ToList();
        var select = new System.Text.StringBuilder("SELECT COUNT(*)");
        foreach (var column in totalColumns)
            select.Append(", ").Append(column.TotalSql ?? "SUM(r." + Quote(column.Key) + ")");
        // With total columns a and b this yields SELECT COUNT(*), SUM(r."a"), SUM(r."b") FROM
        // (...) AS r plus any WHERE.
        select.Append(" FROM (").Append(query.Sql).Append(") AS r").Append(searchClause);

        var totals = new ReportTotals();
        var row = (await RowsAsync(context.Db, select.ToString(), parameters, ct))
            .FirstOrDefault();
        if (row != null)
        {
            // Column 0 holds the row count, and total i sits at index i + 1; the cast truncates
            // toward zero.
            totals.RowCount = (int)ReportValue.ToDouble(row[0]);
            for (var i = 0; i < totalColumns.Count; i++)
                totals.Values[totalColumns[i].Key] = ReportValue.ToDouble(row[i + 1]);
        }
        return totals;
    }

    public static async Task<ReportPage> PageAsync(
        ReportDefinition definition, ReportContext context,
        string? search, string? sortKey, bool descending,
        int page, int pageSize, CancellationToken ct = default)
    {
        ReportCatalog.EnsureAllowed(definition, context.User);

        var columns = definition.Columns(context);
        var query = definition.Query(context);
        var parameters = new Dictionary<string, object?>(query.Parameters);

        var searchClause = SearchClause(columns, search, parameters);
        var orderClause = OrderClause(columns, query, sortKey, descending);

        // Le compte porte sur les lignes encore disponibles apres filtrage :
        // agregations (GROUP BY) incluses.
        var countSql = $"SELECT COUNT(*) FROM ({query.Sql}) AS r{searchClause}";
        // The count reuses the search clause, so TotalRows matches the filtered rows and not the
        // whole query.
        var totalRows = (int)await NumberAsync(context.Db, countSql, parameters, ct);

        parameters["@__limit"] = pageSize;
        // Page 3 of 25 gives offset 50; a page of 0 or below is clamped to offset 0.
        parameters["@__offset"] = Math.Max(0, page - 1) * pageSize;

        // ORDER BY must precede LIMIT and OFFSET; without a sort column the order of rows across
        // pages is left to the database.
        var pageSql = $"SELECT {SelectList(columns)} FROM ({query.Sql}) AS r"
            + $"{searchClause}{orderClause} LIMIT @__limit OFFSET @__offset";

        return new ReportPage
        {
            Rows = await RowsAsync(context.Db, pageSql, parameters, ct),
            TotalRows = totalRows
        };
    }

    // Export : toutes les lignes filtrees, sans pagination.
    public static IAsyncEnumerable<object?[]> StreamAsync(
        ReportDefinition definition, ReportContext context,
        string? search = null, string? sortKey = null, bool descending = false,
        CancellationToken ct = default)
    {
        // The access check runs at call time, because this method returns the iterator instead of
        // being one.
        ReportCatalog.EnsureAllowed(definition, context.User);

        var columns = definition.Columns(context);
        var query = definition.Query(context);
        var parameters = new Dictionary<string, object?>(query.Parameters);
        var searchClause = SearchClause(columns, search, parameters);
        var sql = $"SELECT {SelectList(columns)} FROM ({query.Sql}) AS r{searchClause}"
            + OrderClause(columns, query, sortKey, descending);

        return StreamSqlAsync(context.Db, sql, parameters, ct);
    }

    public static async Task<List<ReportFilterOption>> FilterOptionsAsync(
        ReportFilterDefinition filter, AppDbContext db,
        Models.User user)
    {
        var options = new List<ReportFilterOption>();
        // The all entry comes first with an empty value, ahead of any options the filter supplies.
        if (filter.AllLabel != null)
            options.Add(new ReportFilterOption { Value = string.Empty, Label = filter.AllLabel });
        if (filter.Options != null)
            options.AddRange(await filter.Options(db, user));
        return options;
    }

    // Helper : options a partir d'une requete (valeur, libelle). La
    // connexion est geree comme RowsAsync (transaction courante ou ouverte
    // a la volee).
    public static async Task<List<ReportFilterOption>> OptionsAsync(
        AppDbContext db, string sql,
        IEnumerable<KeyValuePair<string, object?>>? parameters = null)
    {
        // No cancellation token is taken, so the query runs with the default token.
        var rows = await RowsAsync(db, sql, parameters);
        // The value comes from the first column and the label from the last; a single-column query
        // uses the same value for both, and nulls become empty strings.
        return rows.Select(r => new ReportFilterOption
        {
            Value = r[0]?.ToString() ?? string.Empty,
            Label = r[^1]?.ToString() ?? string.Empty
        }).ToList();
    }
}
