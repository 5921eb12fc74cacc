using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Data;

public partial class AppDbContext : DbContext
{
    /// <summary>
    /// 20B.1 — infrastructure des soldes d'ouverture et des contrôles parallèles.
    ///  • GoLive (ligne unique permanente)
    ///  • brouillons d'écritures d'ouverture ; soldes d'ouverture tiers
    ///  • Payments : SaleId NULL admis (règlement sans pièce), +OpeningBalanceItemId, +TreasuryAccountId
    ///  • contrôles parallèles et points de contrôle du Go-Live
    /// </summary>
    private static void MigrateStep20B(AppDbContext context)
    {
        // CREATE IF NOT EXISTS — idempotent.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS GoLive (
                Id INTEGER NOT NULL CONSTRAINT PK_GoLive PRIMARY KEY,
                Statut TEXT NOT NULL,
                DateBasculePrevue TEXT NULL,
                DateBascule TEXT NULL,
                ValideeParId INTEGER NULL,
                DateValidation TEXT NULL,
                OpeningEntryId INTEGER NULL,
                CheminBilanOuverture TEXT NULL,
                ResumeJson TEXT NULL,
                EtapeCourante INTEGER NOT NULL DEFAULT 1,
                StockSansCoutConfirme INTEGER NOT NULL DEFAULT 0,
                CONSTRAINT FK_GoLive_Users_ValideeParId FOREIGN KEY (ValideeParId) REFERENCES Users (Id) ON DELETE SET NULL
            )");

        // Amounts are stored as TEXT with a '0' default. RESTRICT means an Accounts row still
        // referenced by a draft line cannot be deleted while foreign keys are enforced.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS OpeningDraftLines (
                Id INTEGER NOT NULL CONSTRAINT PK_OpeningDraftLines PRIMARY KEY AUTOINCREMENT,
                Type TEXT NOT NULL,
                AccountId INTEGER NOT NULL,
                Montant TEXT NOT NULL DEFAULT '0',
                Sens TEXT NOT NULL,
                Libelle TEXT NOT NULL DEFAULT '',
                CONSTRAINT FK_OpeningDraftLines_Accounts_AccountId FOREIGN KEY (AccountId) REFERENCES Accounts (Id) ON DELETE RESTRICT
            )");

        // TiersId has no foreign key, so nothing in the schema checks it against a customer or
        // supplier table; Type is the only column that tells the two kinds of rows apart.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS OpeningBalanceItems (
                Id INTEGER NOT NULL CONSTRAINT PK_OpeningBalanceItems PRIMARY KEY AUTOINCREMENT,
                Type TEXT NOT NULL,
                TiersId INTEGER NOT NULL,
                Reference TEXT NOT NULL DEFAULT '',
                DatePiece TEXT NOT NULL,
                DateEcheance TEXT NULL,
                MontantTTC TEXT NOT NULL DEFAULT '0',
                Statut TEXT NOT NULL
            )");

        // External value, software value and their difference are all TEXT with a '0' default.
        // Deleting the user keeps the check row and only clears UserId.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ParallelChecks (
                Id INTEGER NOT NULL CONSTRAINT PK_ParallelChecks PRIMARY KEY AUTOINCREMENT,
                Date TEXT NOT NULL,
                Indicateur TEXT NOT NULL,
                ValeurExterne TEXT NOT NULL DEFAULT '0',
                ValeurLogiciel TEXT NOT NULL DEFAULT '0',
                Ecart TEXT NOT NULL DEFAULT '0',
                Commentaire TEXT NULL,
                UserId INTEGER NULL,
                DateSaisie TEXT NOT NULL,
                CONSTRAINT FK_ParallelChecks_Users_UserId FOREIGN KEY (UserId) REFERENCES Users (Id) ON DELETE SET NULL
            )");

        // Points de contrôle du Go-Live.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS GoLiveChecklistItems (
                Id INTEGER NOT NULL CONSTRAINT PK_GoLiveChecklistItems PRIMARY KEY AUTOINCREMENT,
                Code TEXT NOT NULL,
                Libelle TEXT NOT NULL,
                Fait INTEGER NOT NULL DEFAULT 0,
                DateFait TEXT NULL,
                UserId INTEGER NULL,
                CONSTRAINT FK_GoLiveChecklistItems_Users_UserId FOREIGN KEY (UserId) REFERENCES Users (Id) ON DELETE SET NULL
            )");

        // These indexes match the lookups by Type, by Type plus TiersId and by Type plus Statut.
        // IF NOT EXISTS lets the whole step run again on every start.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_OpeningDraftLines_Type ON OpeningDraftLines (Type);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_OpeningBalanceItems_Type_TiersId ON OpeningBalanceItems (Type, TiersId);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_OpeningBalanceItems_Type_Statut ON OpeningBalanceItems (Type, Statut);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_ParallelChecks_Date ON ParallelChecks (Date);");
        // Unique on Code: inserting a second checklist item with an existing code fails, so
        // seeding code must test before inserting.
        context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_GoLiveChecklistItems_Code ON GoLiveChecklistItems (Code);");

        // -- Payments : SaleId obligatoire -> nullable + lien à un solde d'ouverture --
        // SQLite ne sait pas retirer une contrainte NOT NULL en place : reconstruction de table.
        if (IsColumnNotNull(context, "Payments", "SaleId"))
        {
            // La reconstruction recrée Payments depuis zéro : le plafond de sqlite_sequence
            // est relevé avant, pour ne jamais réattribuer un identifiant déjà utilisé.
            long paymentsSeqFloor = ScalarLong(context, "SELECT COALESCE((SELECT seq FROM sqlite_sequence WHERE name = 'Payments'), 0)");
            // The row count taken before the copy is what the copied count must equal before the
            // original table may be dropped.
            long paymentsRowsBefore = ScalarLong(context, "SELECT COUNT(*) FROM Payments");
            // Removes a leftover copy from an earlier run that stopped between the copy and the
            // drop, so the CREATE below does not fail.
            context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS Payments_20B");
            // The new table keeps the constraint name PK_Payments and drops NOT NULL on SaleId. A
            // payment still follows its sale on delete (CASCADE), while an OpeningBalanceItems row
            // cannot be deleted while a payment points to it.
            context.Database.ExecuteSqlRaw(@"
                CREATE TABLE Payments_20B (
                    Id INTEGER NOT NULL CONSTRAINT PK_Payments PRIMARY KEY AUTOINCREMENT,
                    SaleId INTEGER NULL,
                    Mode TEXT NOT NULL DEFAULT 'Espèces',
                    Montant TEXT NOT NULL DEFAULT '0',
                    Reference TEXT NULL,
                    Date TEXT NOT NULL,
                    UserId INTEGER NULL,
                    Notes TEXT NULL,
                    CashSessionId INTEGER NULL,
                    OpeningBalanceItemId INTEGER NULL,
                    CONSTRAINT FK_Payments_Sales_SaleId FOREIGN KEY (SaleId) REFERENCES Sales (Id) ON DELETE CASCADE,
                    CONSTRAINT FK_Payments_Users_UserId FOREIGN KEY (UserId) REFERENCES Users (Id) ON DELETE SET NULL,
                    CONSTRAINT FK_Payments_OpeningBalanceItems_OpeningBalanceItemId FOREIGN KEY (OpeningBalanceItemId) REFERENCES OpeningBalanceItems (Id) ON DELETE RESTRICT
                )");
            // Ids are copied explicitly, so every existing reference to a payment Id stays valid.
            // OpeningBalanceItemId is not listed and starts NULL on every copied row.
            context.Database.ExecuteSqlRaw(@"
                INSERT INTO Payments_20B (Id, SaleId, Mode, Montant, Reference, Date, UserId, Notes, CashSessionId)
                SELECT Id, SaleId, Mode, Montant, Reference, Date, UserId, Notes, CashSessionId FROM Payments");
            // Confirms the copy before anything destructive happens. For example, 120 rows before
            // and 120 after lets the rebuild go on; any other count stops it.
            long paymentsRowsAfter = ScalarLong(context, "SELECT COUNT(*) FROM Payments_20B");
            if (paymentsRowsAfter != paymentsRowsBefore)
            {
                // The original Payments table is still intact at this point. Payments_20B stays
                // behind and is dropped at the start of the next run.
                throw new System.InvalidOperationException(
                    $"Migration des règlements interrompue : {paymentsRowsBefore} règlement(s) attendus, " +
                    $"{paymentsRowsAfter} recopié(s). Rien n'a été modifié.");
            }
            // Drop and rename are a pair. The rename is what gives the new table the name that
            // every other query uses.
            context.Database.ExecuteSqlRaw("DROP TABLE Payments");
            context.Database.ExecuteSqlRaw("ALTER TABLE Payments_20B RENAME TO Payments");
            // DROP TABLE Payments efface ses index : ils sont recréés ici.
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Payments_SaleId ON Payments (SaleId);");
            // These are the same index names used elsewhere with IF NOT EXISTS, so a later
            // EnsureReportIndexes call does not duplicate them.
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Payments_Date ON Payments (Date);");
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Payments_Mode ON Payments (Mode);");
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Payments_CashSessionId ON Payments (CashSessionId);");
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Rpt_Payments_Sale_Date ON Payments (SaleId, Date);");
            // On ne redescend JAMAIS sous le seq déjà atteint (ligne mise à jour ou créée).
            if (paymentsSeqFloor > 0)
            {
                // Raises the counter only when it is lower. Example: the old sequence reached 57
                // but the highest surviving Id is 50. After the copy the counter may sit at 50; it
                // is set back to 57, so the next AUTOINCREMENT Id is 58, not 51.
                context.Database.ExecuteSqlRaw(
                    "UPDATE sqlite_sequence SET seq = {0} WHERE name = 'Payments' AND seq < {0}",
                    paymentsSeqFloor);
                // Creates the sequence row when none exists under the name Payments, again with
                // the saved floor.
                context.Database.ExecuteSqlRaw(
                    "INSERT INTO sqlite_sequence (name, seq) SELECT 'Payments', {0} WHERE NOT EXISTS (SELECT 1 FROM sqlite_sequence WHERE name = 'Payments')",
                    paymentsSeqFloor);
            }
        }
        else if (!ColumnExists(context, "Payments", "OpeningBalanceItemId"))
        {
            // Reached when SaleId is already nullable, or when IsColumnNotNull finds no such
            // column, and the link column is still absent. A plain ADD COLUMN is then enough, and
            // no rebuild takes place.
            context.Database.ExecuteSqlRaw("ALTER TABLE Payments ADD COLUMN OpeningBalanceItemId INTEGER NULL");
        }
        // Runs on every path, because the column now exists whether it came from the rebuild or
        // from the ALTER.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Payments_OpeningBalanceItemId ON Payments (OpeningBalanceItemId);");
        // Added after the rebuild, because the rebuilt table does not declare this column. This
        // keeps both paths ending with the same columns.
        AddColumnIfMissing(context, "Payments", "TreasuryAccountId", "INTEGER NULL");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Payments_TreasuryAccountId ON Payments (TreasuryAccountId);");
    }

    /// INTEGER traité en 64 bits (cohérent avec GetInt64 sur la lecture) : un identifiant
    /// entre 2147483648 et 4294967295 tient en INT64 SQLite sans erreur de cast.
    private static long ScalarLong(AppDbContext context, string sql)
    {
        // Opens the shared connection if it is closed and does not close it again, so it stays
        // open for the raw commands that follow.
        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open) connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        // Microsoft.Data.Sqlite rejects a command on a connection with a pending transaction
        // unless the command is given that transaction. Setting it also lets the query see rows
        // written earlier in the same transaction.
        cmd.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
        var result = cmd.ExecuteScalar();
        // Returns 0 for NULL or no result. COUNT and the COALESCE above already never yield NULL,
        // so 0 here means an empty table or no sequence row.
        return result == null || result is System.DBNull ? 0L : System.Convert.ToInt64(result);
    }

    private static bool IsColumnNotNull(AppDbContext context, string table, string column)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open) connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + table + ")";
        cmd.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, System.StringComparison.OrdinalIgnoreCase))
                return reader.GetInt32(3) != 0;
        }
        return false;
    }


    /// <summary>
    /// Each statement runs on its own with IF NOT EXISTS, so repeated calls are harmless. If one of
    /// the named tables does not exist, its CREATE INDEX throws and the indexes after it in the
    /// list are not created.
    /// </summary>
    public static void EnsureReportIndexes(AppDbContext context)
    {
        foreach (var sql in new[]
        {
            // Ces index ne modifient pas les écritures comptables.
            "CREATE INDEX IF NOT EXISTS IX_GeneratedReports_UserId_DateGeneration ON GeneratedReports (UserId, DateGeneration)",
            "CREATE INDEX IF NOT EXISTS IX_GeneratedReports_DateGeneration ON GeneratedReports (DateGeneration)",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_ReportFavorites_UserId_ReportId ON ReportFavorites (UserId, ReportId)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_Sales_DateVente ON Sales (DateVente)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_Sales_Vendeur_Date ON Sales (VendeurId, DateVente)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_Sales_Customer_Date ON Sales (CustomerId, DateVente)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_SaleLines_Sale ON SaleLines (SaleId)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_SaleLines_Product ON SaleLines (ProductId)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_CreditNotes_Date ON CreditNotes (Date)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_CreditNoteLines_Note ON CreditNoteLines (CreditNoteId)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_Payments_Sale_Date ON Payments (SaleId, Date)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_Expenses_Date ON Expenses (Date)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_Receptions_Date ON PurchaseReceptions (DateReception)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_ReceptionLines_Reception ON PurchaseReceptionLines (ReceptionId)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_StockMovements_Product_Date ON StockMovements (ProductId, DateMouvement)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_JournalEntries_Date ON JournalEntries (Date)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_JournalLines_Account ON JournalLines (AccountId, EntryId)",
            "CREATE INDEX IF NOT EXISTS IX_Rpt_SerialNumbers_Product_Statut ON SerialNumbers (ProductId, Statut)"
        })
            context.Database.ExecuteSqlRaw(sql);
    }

    /// <summary>
    /// Returns the index names, sorted by the inner query and joined with commas, or an empty
    /// string when there are none. Two calls return equal strings when the same index names exist.
    /// </summary>
    private static string IndexSignature(AppDbContext context) =>
        context.Database.SqlQueryRaw<string>("SELECT COALESCE(group_concat(name, ','), '') AS Value FROM (SELECT name FROM sqlite_master WHERE type = 'index' ORDER BY name)").AsEnumerable().First();

    /// <summary>
    /// Returns the highest recorded version. It yields 0 when the table is absent, empty, or when
    /// any exception occurs while reading it.
    /// </summary>
    private static int StoredSchemaVersion(AppDbContext context)
    {
        try
        {
            if (!TableExists(context, "SchemaVersions")) return 0;
            return context.Database.SqlQueryRaw<int>("SELECT COALESCE(MAX(Version), 0) AS Value FROM SchemaVersions").AsEnumerable().First();
        }
        catch (Exception) { return 0; }
    }
    /// <summary>
    /// Uses a bound parameter for the table name. It closes the connection only when it opened it
    /// itself and no EF transaction is active.
    /// </summary>
    private static bool TableExists(AppDbContext context, string table)
    {
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != System.Data.ConnectionState.Open;
        if (wasClosed) connection.Open();
        try
        {
            using var checkCommand = connection.CreateCommand();
            checkCommand.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @tbl;";
            var param = checkCommand.CreateParameter();
            param.ParameterName = "@tbl";
            param.Value = table;
            checkCommand.Parameters.Add(param);
            checkCommand.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
            var result = System.Convert.ToInt64(checkCommand.ExecuteScalar() ?? 0);
            return result > 0;
        }
        finally
        {
            // Ne pas fermer une connexion qui appartient à la transaction Entity Framework.
            if (wasClosed && context.Database.CurrentTransaction == null) connection.Close();
        }
    }

    /// <summary>
    /// Recomputes every supplier's NameKey from Name. All rows are first read into memory, and the
    /// reader and any connection opened here are released before the updates are sent through EF.
    /// </summary>
    private static void NormalizeSupplierNameKeys(AppDbContext context)
    {
        var rows = new System.Collections.Generic.List<(long Id, string Name, string Key)>();
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != System.Data.ConnectionState.Open;
        if (wasClosed) connection.Open();
        try
        {
            // Lecture dans la transaction courante, s'il y en a une.
            using (var command = connection.CreateCommand())
            {
                command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                command.CommandText = "SELECT Id, Name, NameKey FROM Suppliers";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    rows.Add((reader.GetInt64(0), reader.IsDBNull(1) ? string.Empty : reader.GetString(1), reader.IsDBNull(2) ? string.Empty : reader.GetString(2)));
            }
        }
        finally
        {
            if (wasClosed && context.Database.CurrentTransaction == null) connection.Close();
        }
        foreach (var row in rows)
        {
            // Only rows whose stored key differs from the freshly normalized name are written. On
            // a second run with no name changes, no UPDATE is sent.
            var currentKey = SupplierNameNormalization.Normalize(row.Name);
            if (currentKey != row.Key)
                context.Database.ExecuteSqlRaw(
                    "UPDATE Suppliers SET NameKey = {0} WHERE Id = {1}", currentKey, row.Id);
        }
    }

    /// <summary>
    /// Ajoute les colonnes déclarées dans le modèle mais absentes du schéma réel.
    ///
    /// Cette opération complète le filet qui crée les TABLES manquantes
    /// (<see cref="EnsureModelSchema"/>) :
    /// sur une base antérieure, les tables existent déjà alors que des colonnes
    /// ajoutées depuis restent absentes, et chaque lecture incluant ces colonnes
    /// échoue.
    ///
    /// Chaque ajout est protégé individuellement : un échec est journalisé sans
    /// interrompre les autres colonnes.
    /// </summary>
    private static void AddMissingModelColumns(
        AppDbContext context,
        Dictionary<string, HashSet<string>> existing,
        List<string> created,
        List<string> missingTables,
        string[]? onlyTables)
    {
        // Tables are looked up case-insensitively. The existing-columns dictionary is updated as
        // columns are added, so the caller's view of the schema stays current.
        foreach (var entityType in context.Model.GetEntityTypes())
        {
            var table = entityType.GetTableName();
            // Entities mapped to a view, or with no table, have no columns to add and are skipped.
            if (table == null || entityType.GetViewName() != null) continue;
            // A null filter means every table. Otherwise only the listed tables are examined,
            // matched case-insensitively.
            if (onlyTables != null
                && !onlyTables.Contains(table, System.StringComparer.OrdinalIgnoreCase)) continue;
            if (!existing.TryGetValue(table, out var columns))
            {
                // Table absente : EnsureModelSchema la créera ; ses colonnes ne sont pas traitées ici.
                if (!missingTables.Contains(table, System.StringComparer.OrdinalIgnoreCase))
                    missingTables.Add(table);
                continue;
            }
            // The column name and type are resolved against this specific table, which matters
            // when a property maps to different columns in different tables.
            var storeObject = StoreObjectIdentifier.Table(table, entityType.GetSchema());
            foreach (var property in entityType.GetProperties())
            {
                var column = property.GetColumnName(storeObject);
                if (column == null || columns.Contains(column)) continue;
                // Returns null when a NOT NULL column has neither a default SQL, nor a configured
                // default, nor a usable CLR default. SQLite cannot add such a column to a table
                // that already holds rows.
                var definition = ModelColumnDefinition(property, storeObject);
                if (definition == null || property.IsPrimaryKey())
                {
                    // Clé primaire, ou aucune valeur par défaut sûre pour la propriété :
                    // impossible à créer d'office, seulement journalisé.
                    LoggerService.Log("MIGRATION", $"Colonne {table}.{column} absente de la base et impossible à créer automatiquement.");
                    continue;
                }
                try
                {
                    // Accolades doublées : ExecuteSqlRaw analyse le texte comme une chaîne de format.
                    context.Database.ExecuteSqlRaw($"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition}".Replace("{", "{{").Replace("}", "}}"));
                    // Recording the column right away keeps a second property mapped to the same
                    // column from being added twice.
                    columns.Add(column);
                    created.Add($"{table}.{column}");
                }
                catch (Microsoft.Data.Sqlite.SqliteException ex)
                {
                    LoggerService.Log("MIGRATION", $"Colonne {table}.{column} non créée automatiquement ({definition}) : {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Fixes up columns of the named tables only. It reads the schema fresh each time and discards
    /// both result lists, so missing tables are neither created nor reported here.
    /// </summary>
    private static void EnsureModelColumns(AppDbContext context, params string[] tables)
        => AddMissingModelColumns(context, ReadSchemaColumns(context), new List<string>(), new List<string>(), tables);

    /// <summary>
    /// Filet de sécurité de schéma : complète les colonnes manquantes des tables existantes,
    /// puis crée les tables déclarées dans le modèle mais absentes du fichier de la base,
    /// avec leurs index.
    /// </summary>
    /// <returns>
    /// Noms de tables créées — vide dans le cas normal (les créations sont journalisées).
    /// </returns>
    public static IReadOnlyList<string> EnsureModelSchema(AppDbContext context)
    {
        // Columns are handled first because that pass also collects the tables that are missing
        // entirely. The result mixes "Table.Column" entries from the column pass with plain table
        // names from the table pass.
        var created = new List<string>();
        var existing = ReadSchemaColumns(context);
        var missingTables = new List<string>();
        AddMissingModelColumns(context, existing, created, missingTables, null);
        if (missingTables.Count > 0)
        {
            // The script covers the whole model. Only the statements that target a table collected
            // as missing are executed.
            var script = context.Database.GenerateCreateScript();
            // Le script est découpé par instructions, jamais par lignes.
            foreach (var rawStatement in System.Text.RegularExpressions.Regex.Split(script, @";\s*(?:\r?\n|$)"))
            {
                var statement = rawStatement.Trim();
                if (statement.Length == 0) continue;
                // Matches either CREATE TABLE "T" or CREATE [UNIQUE] INDEX "name" ON "T" and
                // captures T. Example: CREATE UNIQUE INDEX "IX_Foo_Code" ON "Foo" ("Code") yields
                // Foo. Any other statement is skipped.
                var tableMatch = System.Text.RegularExpressions.Regex.Match(statement, "^CREATE (?:UNIQUE )?(?:TABLE|INDEX \"[^\"]+\" ON) \"(?<t>[^\"]+)\"");
                if (!tableMatch.Success) continue;
                var table = tableMatch.Groups["t"].Value;
                if (!missingTables.Contains(table, System.StringComparer.OrdinalIgnoreCase)) continue;
                // Accolades doublées : ExecuteSqlRaw analyse le texte comme une chaîne de format.
                context.Database.ExecuteSqlRaw(statement.Replace("{", "{{").Replace("}", "}}"));
                // Indexes run too, in script order after their table, but only CREATE TABLE
                // statements are reported as created.
                if (statement.StartsWith("CREATE TABLE", System.StringComparison.OrdinalIgnoreCase))
                    created.Add(table);
            }
        }
        if (created.Count > 0)
            LoggerService.Log("MIGRATION", "Schéma complété d'après le modèle (étape de migration manquante) : " + string.Join(", ", created));
        return created;
    }

    private static Dictionary<string, HashSet<string>> ReadSchemaColumns(AppDbContext context)
    {
        var existing = new Dictionary<string, HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != System.Data.ConnectionState.Open;
        if (wasClosed) connection.Open();
        try
        {
            using var command = connection.CreateCommand();
            command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
            command.CommandText = "SELECT m.name, p.name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var table = reader.GetString(0);
                if (!existing.TryGetValue(table, out var columns)) existing[table] = columns = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                columns.Add(reader.GetString(1));
            }
        }
        finally { if (wasClosed) connection.Close(); }
        return existing;
    }

    /// <summary>
    /// Picks the column clause in a fixed order: a nullable column becomes TYPE NULL, then a
    /// default SQL expression in parentheses, then a default value rendered as a literal. A missing
    /// column type falls back to TEXT.
    /// </summary>
    private static string? ModelColumnDefinition(Microsoft.EntityFrameworkCore.Metadata.IProperty property, StoreObjectIdentifier store)
    {
        var type = property.GetColumnType(store) ?? "TEXT";
        if (property.IsColumnNullable(store)) return type + " NULL";
        var defaultSql = property.GetDefaultValueSql(store);
        if (!string.IsNullOrWhiteSpace(defaultSql)) return type + " NOT NULL DEFAULT (" + defaultSql + ")";
        var clrType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
        // Without a configured default, the CLR default is used: an empty string, an empty byte
        // array, or the value type's zero value. Example: a non-nullable int whose column type is
        // INTEGER gives INTEGER NOT NULL DEFAULT 0. A reference type other than string or byte[]
        // gives null.
        var defaultValue = property.GetDefaultValue(store) ?? (clrType == typeof(string) ? string.Empty : clrType == typeof(byte[]) ? System.Array.Empty<byte>() : clrType.IsValueType ? System.Activator.CreateInstance(clrType) : null);
        if (defaultValue == null) return null;
        // The type mapping renders the literal, so quoting and the encoding of strings and bytes
        // follow the provider's rules.
        var literal = property.GetRelationalTypeMapping().GenerateSqlLiteral(defaultValue);
        return type + " NOT NULL DEFAULT " + literal;
    }

    private static void AddColumnIfMissing(AppDbContext context, string table, string column, string definition)
    {
        // Registers the table and column pair before any check. The pair is therefore recorded
        // even when the table is absent or the column already exists.
        DeclaredColumns.TryAdd((table, column), 0);
        // When the table does not exist yet, nothing is added here. The column is left to the
        // table's later creation.
        if (TableExists(context, table) && !ColumnExists(context, table, column))
            // Noms de table et de colonne fixés par le code, jamais issus d'une saisie externe.
            context.Database.ExecuteSqlRaw("ALTER TABLE " + table + " ADD COLUMN " + column + " " + definition);
    }
}
