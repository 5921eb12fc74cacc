/*
 * Builds the supplier-debt SQL, creates the view over it, seeds expense categories, hands out
 * document numbers and migrates older data. SupplierDebtsSource returns a five-branch UNION ALL,
 * one branch per kind of debt. EnsureFinanceObjects wraps that SQL, with no date filter, in a view
 * that adds the remaining balance and a status. Document numbers come from GetNext* → NextNumber →
 * MaxSequenceInDatabase → SqlScalar, which combine the highest number in the database with numbers
 * held by tracked entities that are not yet saved. MigrateStep17AData recomputes old receptions
 * and turns legacy cash outflows into Expense rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Data
{
    public partial class AppDbContext : DbContext
    {
        // Source SQL des dettes fournisseurs : réceptions, dépenses "À payer", opérations diverses,
        // frais d'approche et soldes d'ouverture. Chaque ligne expose le montant TTC, ce qui a déjà
        // été réglé (PaymentId) et ce qui a déjà été couvert par un avoir fournisseur imputé (CreditNoteId).
        // asOf = null : aucun filtre temporel.
        // asOf = "'AAAA-MM-JJ'" : uniquement les pièces, règlements et avoirs datés au plus tard ce jour,
        // filtre posé sur SupplierPayments.Date et SupplierCreditNotes.Date.
        public static string SupplierDebtsSource(string? asOf = null)
        {
            // asOf is pasted into the SQL text as it is, so it must already be a quoted SQLite
            // date literal. With it, a payment allocation counts only if its SupplierPayments row
            // is dated on or before asOf.
            string allocFilter = asOf == null ? string.Empty : " AND EXISTS (SELECT 1 FROM SupplierPayments sp WHERE sp.Id = a.PaymentId AND sp.Date <= " + asOf + ")";
            // The same rule applies to credit allocations, using the date of the credit note they
            // belong to.
            string creditFilter = asOf == null ? string.Empty : " AND EXISTS (SELECT 1 FROM SupplierCreditNotes scn WHERE scn.Id = ca.CreditNoteId AND scn.Date <= " + asOf + ")";
            // The reception filter is used twice: by the Reception branch and by the ReceptionFee
            // branch, because fee lines take their Date from the reception.
            string reception = asOf == null ? string.Empty : " AND r.DateReception <= " + asOf;
            string expense = asOf == null ? string.Empty : " AND e.Date <= " + asOf;
            string misc = asOf == null ? string.Empty : " AND o.Date <= " + asOf;
            string opening = asOf == null ? string.Empty : " AND ob.DatePiece <= " + asOf;
            // Every branch gives the same ten columns, so UNION ALL can line them up. The
            // SourceType literals must match the SourceType values stored in both allocation
            // tables, or nothing gets summed. Amounts are cast to REAL, rounded, then cast to
            // INTEGER. Allocation sums are rounded once, after summing: 100.4 + 200.4 = 300.8
            // gives 301. COALESCE turns a debt with no allocations into 0 rather than NULL. In the
            // fee branch, IS NOT compares while treating NULLs as values, so a fee still counts
            // when the order has no supplier.
            return $@"
                SELECT 'Reception' AS SourceType,
                       r.Id AS SourceId,
                       o.SupplierId AS SupplierId,
                       COALESCE(s.Name, o.SupplierName, '') AS SupplierName,
                       CASE WHEN r.NumeroFactureFournisseur IS NOT NULL AND r.NumeroFactureFournisseur <> ''
                            THEN r.NumeroFactureFournisseur ELSE o.Numero END AS Piece,
                       r.DateReception AS Date,
                       r.DateEcheance AS DateEcheance,
                       CAST(ROUND(CAST(r.TotalTTC AS REAL)) AS INTEGER) AS MontantTTC,
                       COALESCE((SELECT CAST(ROUND(SUM(CAST(a.Montant AS REAL))) AS INTEGER)
                                 FROM SupplierPaymentAllocations a
                                 WHERE a.SourceType = 'Reception' AND a.SourceId = r.Id{allocFilter}), 0) AS DejaRegle,
                       COALESCE((SELECT CAST(ROUND(SUM(CAST(ca.Montant AS REAL))) AS INTEGER)
                                 FROM SupplierCreditAllocations ca
                                 WHERE ca.SourceType = 'Reception' AND ca.SourceId = r.Id{creditFilter}), 0) AS AvoirsImputes
                FROM PurchaseReceptions r
                JOIN PurchaseOrders o ON o.Id = r.PurchaseOrderId
                LEFT JOIN Suppliers s ON s.Id = o.SupplierId
                WHERE CAST(r.TotalTTC AS REAL) > 0{reception}

                UNION ALL

                SELECT 'Expense' AS SourceType,
                       e.Id AS SourceId,
                       e.SupplierId AS SupplierId,
                       COALESCE(s.Name, e.NomBeneficiaire, '') AS SupplierName,
                       e.Numero AS Piece,
                       e.Date AS Date,
                       COALESCE(e.DateEcheance, e.Date) AS DateEcheance,
                       CAST(ROUND(CAST(e.MontantTTC AS REAL)) AS INTEGER) AS MontantTTC,
                       COALESCE((SELECT CAST(ROUND(SUM(CAST(a.Montant AS REAL))) AS INTEGER)
                                 FROM SupplierPaymentAllocations a
                                 WHERE a.SourceType = 'Expense' AND a.SourceId = e.Id{allocFilter}), 0) AS DejaRegle,
                       COALESCE((SELECT CAST(ROUND(SUM(CAST(ca.Montant AS REAL))) AS INTEGER)
                                 FROM SupplierCreditAllocations ca
                                 WHERE ca.SourceType = 'Expense' AND ca.SourceId = e.Id{creditFilter}), 0) AS AvoirsImputes
                FROM Expenses e
                LEFT JOIN Suppliers s ON s.Id = e.SupplierId
                WHERE e.ModeReglement = 'APayer' AND e.Statut <> 'Annulee'{expense}

                UNION ALL

                SELECT 'MiscOperation' AS SourceType,
                       o.Id AS SourceId,
                       o.TiersId AS SupplierId,
                       COALESCE(s.Name, o.TiersNom, '') AS SupplierName,
                       COALESCE(o.Numero, '') AS Piece,
                       o.Date AS Date,
                       COALESCE(o.DateEcheance, o.Date) AS DateEcheance,
                       CAST(ROUND(CAST(o.MontantTTC AS REAL)) AS INTEGER) AS MontantTTC,
                       COALESCE((SELECT CAST(ROUND(SUM(CAST(a.Montant AS REAL))) AS INTEGER)
                                 FROM SupplierPaymentAllocations a
                                 WHERE a.SourceType = 'MiscOperation' AND a.SourceId = o.Id{allocFilter}), 0) AS DejaRegle,
                       COALESCE((SELECT CAST(ROUND(SUM(CAST(ca.Montant AS REAL))) AS INTEGER)
                                 FROM SupplierCreditAllocations ca
                                 WHERE ca.SourceType = 'MiscOperation' AND ca.SourceId = o.Id{creditFilter}), 0) AS AvoirsImputes
                FROM MiscOperations o
                LEFT JOIN Suppliers s ON s.Id = o.TiersId
                WHERE o.Type = 'Depense' AND o.ModePaiement = 'À payer' AND o.Statut = 'Validee'{misc}

                UNION ALL

                -- Étape 34 : frais d'approche dus à un autre tiers que le fournisseur de la commande (transitaire, transporteur)
                SELECT 'ReceptionFee' AS SourceType,
                       f.Id AS SourceId,
                       f.SupplierId AS SupplierId,
                       COALESCE(s.Name, '') AS SupplierName,
                       CASE WHEN f.NumeroPiece IS NOT NULL AND f.NumeroPiece <> '' THEN f.NumeroPiece ELSE 'Frais ' || o.Numero END AS Piece,
                       r.DateReception AS Date,
                       COALESCE(f.DateEcheance, r.DateReception) AS DateEcheance,
                       CAST(ROUND(CAST(f.MontantTTC AS REAL)) AS INTEGER) AS MontantTTC,
                       COALESCE((SELECT CAST(ROUND(SUM(CAST(a.Montant AS REAL))) AS INTEGER)
                                 FROM SupplierPaymentAllocations a
                                 WHERE a.SourceType = 'ReceptionFee' AND a.SourceId = f.Id{allocFilter}), 0) AS DejaRegle,
                       COALESCE((SELECT CAST(ROUND(SUM(CAST(ca.Montant AS REAL))) AS INTEGER)
                                 FROM SupplierCreditAllocations ca
                                 WHERE ca.SourceType = 'ReceptionFee' AND ca.SourceId = f.Id{creditFilter}), 0) AS AvoirsImputes
                FROM PurchaseReceptionFees f
                JOIN PurchaseReceptions r ON r.Id = f.ReceptionId
                JOIN PurchaseOrders o ON o.Id = r.PurchaseOrderId
                LEFT JOIN Suppliers s ON s.Id = f.SupplierId
                WHERE f.SupplierId IS NOT NULL AND f.SupplierId IS NOT o.SupplierId AND CAST(f.MontantTTC AS REAL) > 0{reception}

                UNION ALL

                -- Étape 20B : dettes d'ouverture validées à la mise en service (pièces de l'ancien outil restant dues)
                SELECT 'OpeningBalance' AS SourceType,
                       ob.Id AS SourceId,
                       ob.TiersId AS SupplierId,
                       COALESCE(s.Name, '') AS SupplierName,
                       CASE WHEN ob.Reference <> '' THEN ob.Reference ELSE 'Solde d''ouverture' END AS Piece,
                       ob.DatePiece AS Date,
                       COALESCE(ob.DateEcheance, ob.DatePiece) AS DateEcheance,
                       CAST(ROUND(CAST(ob.MontantTTC AS REAL)) AS INTEGER) AS MontantTTC,
                       COALESCE((SELECT CAST(ROUND(SUM(CAST(a.Montant AS REAL))) AS INTEGER)
                                 FROM SupplierPaymentAllocations a
                                 WHERE a.SourceType = 'OpeningBalance' AND a.SourceId = ob.Id{allocFilter}), 0) AS DejaRegle,
                       COALESCE((SELECT CAST(ROUND(SUM(CAST(ca.Montant AS REAL))) AS INTEGER)
                                 FROM SupplierCreditAllocations ca
                                 WHERE ca.SourceType = 'OpeningBalance' AND ca.SourceId = ob.Id{creditFilter}), 0) AS AvoirsImputes
                FROM OpeningBalanceItems ob
                LEFT JOIN Suppliers s ON s.Id = ob.TiersId
                WHERE ob.Type = 'Fournisseur' AND ob.Statut = 'Valide'{opening}";
        }

        /// <summary>
        /// The view computes Reste = MontantTTC − DejaRegle − AvoirsImputes. The CASE picks the
        /// first status that matches, in order. Example: TTC 1000, paid 400, due yesterday gives
        /// Reste 600 and 'Échue', not 'Partiellement payée', because the overdue test comes first.
        /// A debt with Reste ≤ 0 is 'Payée' even if it is past due. The overdue test compares
        /// against the local date at query time, so a row's status can change from one day to the
        /// next without any data changing.
        /// </summary>
        public static void EnsureFinanceObjects(AppDbContext context)
        {
            context.Database.ExecuteSqlRaw("DROP VIEW IF EXISTS V_SupplierDebts;");
            context.Database.ExecuteSqlRaw($@"
            CREATE VIEW {SupplierDebtsViewName} AS
            SELECT d.SourceType, d.SourceId, d.SupplierId, d.SupplierName, d.Piece, d.Date, d.DateEcheance,
                   d.MontantTTC, d.DejaRegle, d.AvoirsImputes,
                   (d.MontantTTC - d.DejaRegle - d.AvoirsImputes) AS Reste,
                   CASE
                       WHEN d.MontantTTC - d.DejaRegle - d.AvoirsImputes <= 0 THEN 'Payée'
                       WHEN date(d.DateEcheance) < date('now', 'localtime') THEN 'Échue'
                       WHEN d.DejaRegle + d.AvoirsImputes > 0 THEN 'Partiellement payée'
                       ELSE 'À échoir'
                   END AS Statut
            FROM ({SupplierDebtsSource()}
            ) d;");
            // Seeding and the fiscal triggers run after the view is rebuilt, each time this method
            // is called.
            SeedExpenseCategories(context);
            EnsureFiscalTriggers(context);
        }

        // Catégories de dépenses SYSCOHADA par défaut : seedées une seule fois, uniquement si
        // aucune catégorie n'existe encore, rattachées aux comptes de classe 6 présents en base.
        private static void SeedExpenseCategories(AppDbContext context)
        {
            // Seeding happens only while the table is empty. Once any category exists, removed
            // defaults are not added back.
            if (context.ExpenseCategories.Any()) return;
            // Class-6 accounts are loaded once, then matched in memory for each default.
            var accounts = context.Accounts.Where(a => a.Classe == 6).ToList();
            foreach (var (libelle, compte) in ExpenseCategory.Defaults)
            {
                var account = accounts.FirstOrDefault(a => a.Numero == compte);
                // A default whose account number is not in the database is skipped without error.
                if (account != null)
                    context.ExpenseCategories.Add(new ExpenseCategory { Libelle = libelle, AccountId = account.Id, Actif = true });
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Plus grande séquence utilisée en base pour un préfixe donné (0 si aucun numéro trouvé),
        /// lue par une commande SQL directe pour voir aussi les lignes que le contexte ne connaît pas.
        /// <para>Ne parcourt d'abord que les 2000 derniers Id ; la table entière n'est relue que si
        /// rien n'y est trouvé ou si le numéro suivant existe déjà en base.</para></summary>
        public static int MaxSequenceInDatabase(AppDbContext context, string table, string prefix,
            int digits = 4, string? extraCondition = null)
        {
            // Bornes lexicographiques : numéros commençant par le préfixe (préfixe suivant exclu).
            string upper = prefix[..^1] + (char)(prefix[^1] + 1);
            // extraCondition is appended as raw SQL after AND.
            string extra = string.IsNullOrEmpty(extraCondition) ? string.Empty : " AND " + extraCondition;
            // The first pass only looks at the last 2000 Ids. The unary plus on Numero is standard
            // SQLite syntax for keeping an index on that column out of the query plan. substr is
            // 1-based, so prefix.Length + 1 is the first character after the prefix. For example,
            // "AB0042" with prefix "AB" gives "0042", which casts to 42.
            long max = SqlScalar(
                $"SELECT COALESCE(MAX(CAST(substr(Numero, @start) AS INTEGER)), 0) FROM \"{table}\" " +
                $"WHERE Id > (SELECT COALESCE(MAX(Id), 0) FROM \"{table}\") - 2000 " +
                $"AND +Numero >= @p AND +Numero < @q{extra}",
                (@"@start", prefix.Length + 1), (@"@p", prefix), (@"@q", upper));
            // A result of 0 only means the recent window held no matching number, so the whole
            // table is checked instead.
            if (max == 0)
            {
                return (int)FullScan();
            }
            // For example, max 41 with 4 digits gives candidate "AB0042".
            string candidate = prefix + (max + 1).ToString("D" + digits,
                System.Globalization.CultureInfo.InvariantCulture);
            // If the candidate already exists, an older row outside the window holds a higher
            // number, so the windowed maximum can't be used. In that case the full scan decides.
            return SqlScalar($"SELECT EXISTS(SELECT 1 FROM \"{table}\" WHERE Numero = @candidate)",
                (@"@candidate", candidate)) == 0 ? (int)max
                : (int)FullScan();

            // FullScan is the same query as the first pass, without the Id window.
            long FullScan()
            {
                return SqlScalar(
                    $"SELECT COALESCE(MAX(CAST(substr(Numero, @start) AS INTEGER)), 0) FROM \"{table}\" " +
                    $"WHERE +Numero >= @p AND +Numero < @q{extra}",
                    (@"@start", prefix.Length + 1), (@"@p", prefix), (@"@q", upper));
            }

            // SqlScalar opens the connection only if it is closed, and closes only a connection it
            // opened itself. This leaves a connection opened by EF or by a transaction untouched.
            long SqlScalar(string sql, params (string name, object? value)[] parameters)
            {
                var connection = context.Database.GetDbConnection();
                var opened = connection.State != System.Data.ConnectionState.Open;
                if (opened) connection.Open();
                try
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = sql;
                    // Attaching the current EF transaction lets the query run inside it and see
                    // rows already written in it.
                    command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                    foreach (var (name, value) in parameters)
                    {
                        var p = command.CreateParameter();
                        p.ParameterName = name;
                        p.Value = value!;
                        command.Parameters.Add(p);
                    }
                    // Both MAX queries wrap their result in COALESCE and EXISTS returns 0 or 1, so
                    // the scalar is never NULL here.
                    return Convert.ToInt64(command.ExecuteScalar(),
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                finally
                {
                    if (opened) connection.Close();
                }
            }
        }

        /// <summary>
        /// Entities that are added but not yet saved are not in the database. Their numbers come in
        /// through localNumbers, so two calls made before SaveChanges don't return the same number.
        /// </summary>
        private static string NextNumber(AppDbContext context, string table, string prefix,
            IEnumerable<string> localNumbers, int digits = 4, string? extraCondition = null)
        {
            int max = MaxSequenceInDatabase(context, table, prefix, digits, extraCondition);
            foreach (var number in localNumbers)
            {
                // The prefix check uses ordinal comparison, so numbers with any other prefix are
                // ignored.
                if (number == null || !number.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // The part after the prefix must parse as a whole integer, or the number is
                // skipped.
                if (int.TryParse(number.AsSpan(prefix.Length), out int n) && n > max) max = n;
            }
            // For example, database max 12 and a local "…0015" give 16, formatted with 4 digits as
            // "…0016". If the value has more digits than requested, the string is simply longer.
            return prefix + (max + 1).ToString("D" + digits, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NextSequenceNumber works from the supplied list only and never queries the database. An
        /// empty list gives sequence 1.
        /// </summary>
        private static string NextSequenceNumber(string prefix, IEnumerable<string> numbers, int digits = 4)
        {
            int max = 0;
            foreach (var number in numbers)
            {
                // StartsWith without a StringComparison argument compares by the current culture,
                // unlike NextNumber.
                if (number == null || !number.StartsWith(prefix)) continue;
                if (int.TryParse(number.Substring(prefix.Length), out int n) && n > max) max = n;
            }
            return prefix + (max + 1).ToString("D" + digits);
        }

        public static string GetNextSupplierPaymentNumber(AppDbContext context, int year)
        {
            // Numbering is counted separately for each prefix that BuildPrefix returns for the
            // given year.
            string prefix = DocumentNumberingService.BuildPrefix("REG", year);
            return NextNumber(context, "SupplierPayments", prefix,
                context.SupplierPayments.Local.Select(p => p.Numero));
        }

        public static string GetNextExpenseNumber(AppDbContext context, int year)
        {
            // Calls made in a loop before saving still get distinct numbers, because
            // Expenses.Local feeds NextNumber.
            string prefix = DocumentNumberingService.BuildPrefix("DEP", year);
            return NextNumber(context, "Expenses", prefix,
                context.Expenses.Local.Select(x => x.Numero));
        }

        // Reprise des réceptions antérieures à l'étape 17A (échéance restée au marqueur) :
        // totaux et échéance recalculés.
        private static void MigrateStep17AData(AppDbContext context)
        {
            // Receptions whose due date is earlier than this marker, such as DateTime's default
            // value, are the ones to recompute.
            var marker = new DateTime(1900, 1, 1);
            // The includes load purchase lines, for unit cost and VAT rate, and the supplier, for
            // payment terms.
            var receptions = context.PurchaseReceptions
                .Include(r => r.PurchaseOrder).ThenInclude(o => o.Supplier)
                .Include(r => r.Lines).ThenInclude(l => l.PurchaseLine)
                .Where(r => r.DateEcheance < marker)
                .ToList();
            foreach (var reception in receptions)
            {
                // Reception lines without a linked purchase line add nothing to the totals.
                var totals = SupplierDebtService.ComputeReceptionTotals(
                    reception.Lines.Where(l => l.PurchaseLine != null)
                        .Select(l => (l.Quantite, l.PurchaseLine!.CoutUnitaireHT, l.PurchaseLine.TauxTVA)));
                // Item1, Item2 and Item3 are taken as HT, TVA and TTC, in that order.
                reception.TotalHT = totals.Item1; reception.TotalTVA = totals.Item2; reception.TotalTTC = totals.Item3;
                // Échéance recalculée d'après la date de réception et les conditions de paiement du fournisseur.
                reception.DateEcheance = SupplierDebtService.ComputeDueDate(reception.DateReception,
                    reception.PurchaseOrder?.Supplier?.ConditionsPaiement);
            }
            if (receptions.Count > 0) context.SaveChanges();

            // Reprise des sorties de caisse "Dépense" antérieures au module Dépenses : chacune reçoit
            // une Expense payée (numérotation, catégorie d'après son compte SYSCOHADA, à défaut "658"
            // ou la première catégorie) et la sortie de caisse est rattachée à cette dépense.
            var previousLegacy = context.CashMovements
                .Where(m => m.Type == "Sortie" && m.Motif == "Dépense" && m.SourceType == null)
                .OrderBy(m => m.Date).ToList();
            // If there are no legacy movements, the category query below never runs.
            if (previousLegacy.Count == 0) return;
            var categories = context.ExpenseCategories.Include(c => c.Account).ToList();
            var defaultCategory = categories.FirstOrDefault(c => c.Account?.Numero == "658") ?? categories.FirstOrDefault();
            // With no categories at all, nothing is migrated and the movements keep a null
            // SourceType, so a later run picks them up again.
            if (defaultCategory == null) return;
            var created = new List<(CashMovement movement, Expense expense)>();
            foreach (var movement in previousLegacy)
            {
                // An unknown category falls back to defaultCategory through the ?? below.
                string accountNumero = SyscohadaExpenseCategories.GetAccountNumero(movement.CategorieDepense);
                var category = categories.FirstOrDefault(c => c.Account?.Numero == accountNumero) ?? defaultCategory;
                // HT is derived as total minus VAT: Montant 11800 with TVA 1800 gives HT 10000.
                // The rate is set to 18 whenever any VAT is present, whatever the real ratio
                // between the amounts.
                var expense = new Expense
                {
                    // GetNextExpenseNumber tient compte des Expense déjà créées par cette boucle
                    // via context.Expenses.Local : pas de numéros en double.
                    Numero = GetNextExpenseNumber(context, movement.Date.Year),
                    Date = movement.Date,
                    CategoryId = category.Id,
                    Libelle = movement.Libelle,
                    MontantHT = movement.Montant - movement.MontantTVA,
                    TauxTVA = movement.MontantTVA > 0m ? 18m : 0m,
                    MontantTVA = movement.MontantTVA,
                    MontantTTC = movement.Montant,
                    ModeReglement = "Espèces",
                    Statut = "Payee",
                    CashSessionId = movement.SessionId,
                    UserId = movement.UserId,
                    Notes = "Reprise d'une sortie de caisse antérieure au module Dépenses",
                };
                context.Expenses.Add(expense);
                created.Add((movement, expense));
            }
            // This save gives each Expense its generated Id, which the linking loop below needs.
            context.SaveChanges();
            foreach (var (movement, expense) in created)
            {
                // Once the movement has a SourceType, it no longer matches the legacy query, so it
                // is not migrated twice.
                movement.SourceType = "Expense";
                movement.SourceId = expense.Id;
                // Les écritures de journal du mouvement de caisse sont rattachées à la dépense.
                foreach (var entry in context.JournalEntries.Where(e => e.SourceType == "CashMovement" && e.SourceId == movement.Id).ToList())
                {
                    entry.SourceType = "Expense"; entry.SourceId = expense.Id;
                }
            }
            // Saves the movement links and the journal entries moved over to their expenses.
            context.SaveChanges();
        }
    }
}
