/*
 * Runs the built assembly as a child process on a new temporary data folder to check its
 * command-line modes. Snapshots of the database file, taken before and after a run, show that a
 * repeated or refused migration leaves the file unchanged. The schema tests open the shared test
 * database through TestEnvironment.Db and begin a transaction. They insert rows through EF Core,
 * then send raw SQL that the database's triggers must reject. Refused looks for the trigger's
 * message on the SqliteException or on its inner exception. Each schema test rolls back at the
 * end, so its rows never persist.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>
/// Data layer (issue 3) and the program's command-line modes (issue 2): --version, --migrate-db on a
/// fresh and an up-to-date folder, the refusal of a newer database, and the rules the schema holds
/// itself (triggers, numbering). The command-line runs start the program on their own data folder;
/// the schema rules run on the shared database inside a transaction that is rolled back.
/// </summary>
public class DataTests
{
    [Fact] // issue 2: --version prints AppInfo.Version, the assembly's informational version
    public void Version_PrintsTheAssemblyVersion()
    {
        // The program runs on an empty folder of its own, so the shared test database is not
        // touched, and stderr is ignored here.
        var (code, output, _) = RunProgram(NewFolder(), "--version");

        // Only the part before any '+' build-metadata suffix is compared, so "1.2.3+abc" counts as
        // "1.2.3".
        var informational = typeof(AppInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
        Assert.Equal(0, code);
        Assert.Equal(AppInfo.Version, output.Trim());
        Assert.Equal(informational, AppInfo.Version);
    }

    [Fact] // issue 3: --migrate-db on an empty folder makes every table and step; run again changes nothing
    public void MigrateDb_CreatesTheWholeSchema_AndRunAgainChangesNothing()
    {
        var folder = NewFolder();
        var first = RunProgram(folder, "--migrate-db");
        Assert.True(first.Code == 0, first.Error);
        Assert.Equal("MIGRATION_SUCCESS", first.Output.Trim());
        var file = Path.Combine(folder, "gestionnaire.db");

        // The file is opened read-only, so these checks cannot change it before the snapshot
        // comparison below.
        using (var connection = Open(file))
        {
            // The test context is used only for its EF model: every mapped table except views must
            // exist in the new file, with every mapped column.
            using var db = TestEnvironment.Db();
            foreach (var entity in db.Model.GetEntityTypes().Where(e => e.GetTableName() != null && e.GetViewName() == null))
            {
                var table = entity.GetTableName()!;
                var columns = Strings(connection, $"SELECT name FROM pragma_table_info('{table}')");
                Assert.True(columns.Count > 0, $"table {table} absente");
                // Column names are resolved against this table's store object, because a
                // property's column name can differ from one table to another.
                var store = Microsoft.EntityFrameworkCore.Metadata.StoreObjectIdentifier.Table(table, null);
                foreach (var column in entity.GetProperties().Select(p => p.GetColumnName(store)).OfType<string>())
                    Assert.True(columns.Contains(column), $"colonne {table}.{column} absente");
            }
            var versions = Strings(connection, "SELECT Version FROM SchemaVersions ORDER BY Version");
            // Version rows start at 21. With CurrentSchemaVersion 25, for example, the expected
            // rows are "21" to "25", which is 25 - 20 = 5 rows, compared as invariant strings.
            Assert.Equal(Enumerable.Range(21, AppDbContext.CurrentSchemaVersion - 20).Select(v => v.ToString()), versions);
        }

        // Equal snapshots mean the second run changed no schema text, no table's row count and no
        // version row.
        var before = Snapshot(file);
        var again = RunProgram(folder, "--migrate-db");
        Assert.True(again.Code == 0, again.Error);
        Assert.Equal(before, Snapshot(file));
    }

    [Fact] // issue 3: a database written by a newer version is refused and left as it is
    public void MigrateDb_RefusesADatabaseFromANewerVersion()
    {
        var folder = NewFolder();
        Assert.Equal(0, RunProgram(folder, "--migrate-db").Code);
        var file = Path.Combine(folder, "gestionnaire.db");
        int newer = AppDbContext.CurrentSchemaVersion + 1;
        // The connection is writable here, and Pooling=False in Open makes disposing it release
        // the file before the program runs again.
        using (var connection = Open(file, readOnly: false))
        using (var insert = connection.CreateCommand())
        {
            // Only the version number matters to the refusal; the date, description and checksum
            // are filler values.
            insert.CommandText = "INSERT INTO SchemaVersions (Version, Date, Description, Checksum) VALUES ($v, datetime('now'), 'future', 'x')";
            insert.Parameters.AddWithValue("$v", newer);
            insert.ExecuteNonQuery();
        }
        // The snapshot is taken after the insert, so the comparison covers only the refused run.
        var before = Snapshot(file);

        var (code, output, error) = RunProgram(folder, "--migrate-db");

        Assert.NotEqual(0, code);
        Assert.DoesNotContain("MIGRATION_SUCCESS", output);
        // The message must name both the database's version and the program's current version.
        Assert.Contains($"provient d'une version supérieure du logiciel (v{newer}, version actuelle : v{AppDbContext.CurrentSchemaVersion})", error);
        Assert.Equal(before, Snapshot(file));
    }

    [Fact] // schema rule: a numbered invoice is neither deleted nor re-priced, a draft is deleted
    public void SalesTriggers_ProtectNumberedInvoices()
    {
        using var db = TestEnvironment.Db();
        // The transaction covers both the EF saves and the raw SQL, so Rollback discards
        // everything; if an assertion fails first, disposing the uncommitted transaction rolls
        // back as well.
        using var tx = db.Database.BeginTransaction();
        // The GUID in the number keeps it unique in the shared database across runs.
        var invoice = new Sale { Numero = "TST-" + Guid.NewGuid().ToString("N"), Statut = "Payée", Total = 1000, TotalHT = 1000 };
        var draft = new Sale { Statut = "Brouillon", Total = 500 };
        var credit = new CreditNote { Numero = "TSTAV-" + Guid.NewGuid().ToString("N"), Sale = invoice };
        db.AddRange(invoice, draft, credit);
        db.SaveChanges();

        // ExecuteSql turns the interpolated Id into a parameter, not literal SQL text.
        Refused("INTERDIT", () => db.Database.ExecuteSql($"DELETE FROM Sales WHERE Id = {invoice.Id}"));
        Refused("INTERDIT", () => db.Database.ExecuteSql($"UPDATE Sales SET Total = 1 WHERE Id = {invoice.Id}"));
        Refused("INTERDIT", () => db.Database.ExecuteSql($"DELETE FROM CreditNotes WHERE Id = {credit.Id}"));
        // Setting Total to its own value is accepted, so the price guard reacts to a changed
        // amount, not to Total merely appearing in the SET clause.
        Assert.Equal(1, db.Database.ExecuteSql($"UPDATE Sales SET NomClient = 'Client', Total = Total WHERE Id = {invoice.Id}"));
        // A draft has no number, so the guard does not apply to it and deleting it removes one
        // row.
        Assert.Equal(1, db.Database.ExecuteSql($"DELETE FROM Sales WHERE Id = {draft.Id}"));
        tx.Rollback();
    }

    [Fact] // schema rule: recorded stock movements are kept; a lone opening stock may still be removed
    public void StockMovementTriggers_KeepRecordedMovements()
    {
        using var db = TestEnvironment.Db();
        using var tx = db.Database.BeginTransaction();
        var alone = new Product { Name = "Stock seul " + Guid.NewGuid().ToString("N"), Reference = Guid.NewGuid().ToString("N") };
        var used = new Product { Name = "Stock mouvementé " + Guid.NewGuid().ToString("N"), Reference = Guid.NewGuid().ToString("N") };
        // Both opening stocks are identical, but only usedOpening shares its product with a later
        // sale, and that is what protects it.
        var opening = new StockMovement { Product = alone, Quantite = 5, Variation = 5, MotifCode = "StockInitial" };
        var usedOpening = new StockMovement { Product = used, Quantite = 5, Variation = 5, MotifCode = "StockInitial" };
        var sale = new StockMovement { Product = used, Quantite = 2, Variation = -2, MotifCode = "Vente" };
        db.AddRange(opening, usedOpening, sale);
        db.SaveChanges();

        Refused("INTERDIT", () => db.Database.ExecuteSql($"DELETE FROM StockMovements WHERE Id = {usedOpening.Id}"));
        Refused("INTERDIT", () => db.Database.ExecuteSql($"UPDATE StockMovements SET Quantite = 3 WHERE Id = {sale.Id}"));
        // The same date change succeeds below for the lone opening stock.
        Refused("INTERDIT", () => db.Database.ExecuteSql($"UPDATE StockMovements SET DateMouvement = '2000-01-01' WHERE Id = {usedOpening.Id}"));
        // A missing source link may be filled once, never changed afterwards.
        Assert.Equal(1, db.Database.ExecuteSql($"UPDATE StockMovements SET SourceNumero = 'FAC-1' WHERE Id = {sale.Id}"));
        // The link was filled once just above, so this second change counts as an edit and is
        // refused.
        Refused("INTERDIT", () => db.Database.ExecuteSql($"UPDATE StockMovements SET SourceNumero = 'FAC-2' WHERE Id = {sale.Id}"));
        Assert.Equal(1, db.Database.ExecuteSql($"UPDATE StockMovements SET DateMouvement = '2000-01-01' WHERE Id = {opening.Id}"));
        // Deleting the opening stock is allowed because its product has no other movement.
        Assert.Equal(1, db.Database.ExecuteSql($"DELETE FROM StockMovements WHERE Id = {opening.Id}"));
        tx.Rollback();
    }

    [Fact] // schema rule: the audit log only grows; closed periods refuse entries except closing ones
    public void AuditAndClosedPeriodTriggers_RefuseChanges()
    {
        using var db = TestEnvironment.Db();
        using var tx = db.Database.BeginTransaction();
        var log = new AuditLog { Action = "Test", Resume = "Essai" };
        // The user and fiscal year exist only to fill the entry's CreePar and FiscalYear links.
        var user = new User { Nom = "Clôture", Email = Guid.NewGuid().ToString("N") + "@tests.local" };
        var year = new FiscalYear { Libelle = "1990", DateDebut = new DateTime(1990, 1, 1), DateFin = new DateTime(1990, 12, 31) };
        // The closure runs to 1990-12-31, so the entries dated 1990-06-01 fall inside the closed
        // period.
        db.AddRange(log, user, year,
            new PeriodClosure { ClosedByUserName = "Test", ClosedUntilDate = new DateTime(1990, 12, 31) });
        db.SaveChanges();

        Refused("Le journal d'audit ne peut pas être modifié", () => db.Database.ExecuteSql($"UPDATE AuditLogs SET Resume = 'x' WHERE Id = {log.Id}"));
        Refused("Le journal d'audit ne peut pas être supprimé", () => db.Database.ExecuteSql($"DELETE FROM AuditLogs WHERE Id = {log.Id}"));

        // Builds entries that differ only by Source, which decides whether the closed period
        // accepts them.
        JournalEntry Entry(string source) => new()
        {
            Numero = "TST-" + Guid.NewGuid().ToString("N"), Date = new DateTime(1990, 6, 1), JournalCode = "OD",
            FiscalYear = year, CreePar = user, Libelle = "Essai", Source = source
        };
        // An entry with source "Cloture" is accepted on insert, but once saved it can be neither
        // edited nor deleted.
        var closing = Entry("Cloture");
        db.Add(closing);
        db.SaveChanges();
        Refused("période clôturée", () => db.Database.ExecuteSql($"UPDATE JournalEntries SET Libelle = 'x' WHERE Id = {closing.Id}"));
        Refused("période clôturée", () => db.Database.ExecuteSql($"DELETE FROM JournalEntries WHERE Id = {closing.Id}"));
        db.Add(Entry("Manuelle"));
        // The refusal surfaces from SaveChanges wrapped in EF's update exception, which is why
        // Refused also checks the inner exception.
        Refused("période clôturée", () => db.SaveChanges());
        tx.Rollback();
    }

    [Fact] // schema numbering: next number after the database and the unsaved ones, past the recent-rows window
    public void Numbering_FollowsSavedAndUnsavedNumbers()
    {
        using var db = TestEnvironment.Db();
        using var tx = db.Database.BeginTransaction();
        // A far-future year keeps this prefix clear of any real expense numbers.
        const int year = 2091;
        var prefix = DocumentNumberingService.BuildPrefix("DEP", year);
        var category = db.ExpenseCategories.First().Id;
        Expense Expense(string numero) => new() { Numero = numero, CategoryId = category, Libelle = "Essai" };
        // With no expense under this prefix yet, numbering starts at 0001.
        Assert.Equal(prefix + "0001", AppDbContext.GetNextExpenseNumber(db, year));

        // 0003 sits beyond the last 2000 rows; the recent 0002 is followed by a number already taken.
        db.Add(Expense(prefix + "0003"));
        db.SaveChanges();
        // 2000 unrelated rows push 0003 out of the recent-rows window. A result of 0004, not 0003
        // (0002 + 1, already taken), shows the saved maximum is still found.
        db.AddRange(Enumerable.Range(0, 2000).Select(i => Expense("TST-" + i)));
        db.Add(Expense(prefix + "0002"));
        db.SaveChanges();
        Assert.Equal(prefix + "0004", AppDbContext.GetNextExpenseNumber(db, year));

        // The added expense is tracked but not saved, and the next number still moves past it to
        // 0005.
        db.Add(Expense(AppDbContext.GetNextExpenseNumber(db, year)));
        Assert.Equal(prefix + "0005", AppDbContext.GetNextExpenseNumber(db, year));
        tx.Rollback();
    }

    // ── helpers ──

    private static string NewFolder()
    {
        // The GUID gives each run its own folder, so runs never share a database file.
        var folder = Path.Combine(Path.GetTempPath(), "mgp-data-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Starts the built program (the same assembly the tests reference) on a data folder.</summary>
    private static (int Code, string Output, string Error) RunProgram(string dataFolder, string argument)
    {
        // When it is set, DOTNET_HOST_PATH points at the dotnet executable running the tests;
        // otherwise "dotnet" is looked up on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(typeof(AppDbContext).Assembly.Location);
        start.ArgumentList.Add(argument);
        // The child process reads its data folder from this environment variable, so it works on
        // the temporary folder.
        start.Environment[AppConfig.DataDirectoryVariable] = dataFolder;
        using var process = Process.Start(start)!;
        // stderr is read asynchronously while stdout is read to the end, because reading both
        // pipes one after the other can block once the unread one fills.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    private static SqliteConnection Open(string file, bool readOnly = true)
    {
        // Pooling=False makes disposing the connection close the file at once, so a following run
        // or snapshot sees it free.
        var connection = new SqliteConnection($"Data Source={file};Pooling=False" + (readOnly ? ";Mode=ReadOnly" : ""));
        connection.Open();
        return connection;
    }

    private static List<string> Strings(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read()) values.Add(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)!);
        return values;
    }

    /// <summary>Schema text, row count of every table and the SchemaVersions rows of a database file.</summary>
    private static string Snapshot(string file)
    {
        using var connection = Open(file);
        var text = new StringBuilder();
        // Each schema object's type, name and SQL text, so any added or altered table, index or
        // trigger changes the snapshot.
        text.AppendJoin('\n', Strings(connection, "SELECT type || ' ' || name || ' ' || COALESCE(sql, '') FROM sqlite_master ORDER BY type, name"));
        foreach (var table in Strings(connection, "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name"))
            text.Append('\n').Append(table).Append(' ').AppendJoin("", Strings(connection, $"SELECT COUNT(*) FROM \"{table}\""));
        // The Date column is included, so a run that rewrote an existing version row would also
        // change the snapshot.
        text.Append('\n').AppendJoin('\n', Strings(connection, "SELECT Version || ' ' || Date || ' ' || Description FROM SchemaVersions ORDER BY Version"));
        return text.ToString();
    }

    /// <summary>The statement is stopped by the schema with the given message.</summary>
    private static void Refused(string message, Action statement)
    {
        // Record.Exception catches the exception instead of letting it end the test, so its type
        // and message can be inspected.
        var exception = Record.Exception(statement);
        Assert.NotNull(exception);
        // Raw ExecuteSql throws the SqliteException directly, while SaveChanges wraps it in
        // another exception.
        var sqlite = exception as SqliteException ?? exception.InnerException as SqliteException;
        // Matching is by substring, and a failure shows the whole exception text.
        Assert.True(sqlite != null && sqlite.Message.Contains(message), exception.ToString());
    }
}
