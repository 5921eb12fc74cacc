using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Mon_Gestionnaire_Pro.Services.Import;

namespace Mon_Gestionnaire_Pro.Services.Validation;

/// <summary>Comptabilité d'une entreprise réelle : le comptable et l'administrateur doivent pouvoir vérifier
/// la méthode comptable, produire les états, exporter les écritures pour l'expert-comptable et tester un
/// exercice sur des opérations de démonstration, sans toucher aux comptes de l'entreprise.</summary>
public static class ValidationDossierService
{
    /// <summary>
    /// Message of the UnauthorizedAccessException raised by EnsureCanUse; the scenario adds a
    /// second, stricter check with its own administrator-only message.
    /// </summary>
    public const string AccessMessage = "Accès refusé : le dossier de validation comptable est réservé à l'administrateur et au comptable.";

    /// <summary>Dossier de sortie, sous le dossier des rapports.</summary>
    public const string FolderName = "Dossier de validation";

    /// <summary>
    /// Used for the file-name stamp, CSV amounts and dates, and audit identifiers, so the files do
    /// not depend on the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// A null user, an inactive user or any other role gives false; the role names are compared
    /// exactly, so different casing or spacing is refused.
    /// </summary>
    public static bool CanUse(User? user) =>
        user is { Actif: true } && (user.Role == "Administrateur" || user.Role == "Comptable");

    /// <summary>
    /// Called first by every public Generate and Export method of this class, before any database
    /// read or file write, so a refused user leaves nothing behind.
    /// </summary>
    public static void EnsureCanUse(User? user)
    {
        if (!CanUse(user)) throw new UnauthorizedAccessException(AccessMessage);
    }

    /// <summary>
    /// Recomputed on each read, so it follows AppConfig.ReportsDirectory if that value changes at
    /// run time.
    /// </summary>
    public static string DefaultFolder => Path.Combine(AppConfig.ReportsDirectory, FolderName);

    /// <summary>
    /// Local time to the minute, as year, month, day, a dash, then hours and minutes; it keeps
    /// successive dossiers apart in the same folder.
    /// </summary>
    private static string Stamp => DateTime.Now.ToString("yyyyMMdd-HHmm", Invariant);

    /// <summary>
    /// Shared by the PDF generators and the scenario to resolve the output path and make sure its
    /// folder exists.
    /// </summary>
    private static string Target(string? folder, string fileName)
    {
        // A null folder means the default folder under the reports directory; an explicit folder
        // is used exactly as given.
        string directory = folder ?? DefaultFolder;
        // Creates any missing parent folders and does nothing when the folder already exists, so
        // calling it on every generation is harmless.
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, fileName);
    }

    /// <summary>Nom d'un compte pour les libellés. Un compte manquant est signalé plutôt que masqué : le
    /// dossier doit permettre de repérer un paramétrage incomplet.</summary>
    private static string Label(Dictionary<string, string> accounts, string numero) =>
        accounts.TryGetValue(numero, out string? label) ? label : "compte à créer dans le plan comptable";

    /// <summary>Éléments figés du dossier, repris tels quels dans la notice de méthode.</summary>
    public static async Task<MethodNoticeData> BuildMethodNoticeAsync(AppDbContext db)
    {
        // Only active accounts, in number order, are listed in the notice's chart; the labels for
        // the mappings and rules come from the reference cache on the next line instead.
        List<Account> accounts = await db.Accounts.AsNoTracking().Where(a => a.Actif).OrderBy(a => a.Numero).ToListAsync();
        // Labels are read from ReferenceCache rather than from the list above, so a mapped account
        // is flagged as one to create only when its number is absent from that cache.
        Dictionary<string, string> byNumber = ReferenceCache.AccountLabels(db).ToDictionary(a => a.Key, a => a.Value);
        // The configured account numbers drive both the mapping table and the account references
        // written into the posting rules.
        AccountingSetting settings = await AccountingService.GetSettingsAsync(db);
        var journalRows = await db.Journals.AsNoTracking().OrderBy(j => j.Code)
            .Select(j => new { j.Code, j.Libelle }).ToListAsync();
        List<(string Code, string Libelle)> journals = journalRows.Select(j => (j.Code, j.Libelle)).ToList();
        // The go-live date is shown only when the go-live is validated and has a switch-over date;
        // in every other case the notice gets null.
        GoLive? goLive = await GoLiveService.FindAsync(db);

        // Each reference is the account number followed by its label, built once and reused across
        // several rule texts.
        string client = Ref(settings.CompteClient);
        string fournisseur = Ref(settings.CompteFournisseur);
        string ventes = Ref(settings.CompteVentes);
        string achats = Ref(settings.CompteAchats);
        string tvaCollectee = Ref(settings.CompteTvaCollectee);
        string tvaDeductible = Ref(settings.CompteTvaDeductible);

        // The rule texts quote the configured accounts through Ref, so the notice reflects the
        // current settings; accounts 658, 758, 4441, 4449, 311, 6031, 131 and 139 are written as
        // fixed numbers, and 121 and 129 appear as bare numbers without labels.
        return new MethodNoticeData
        {
            Company = AppConfig.CompanyName,
            Currency = AppConfig.Currency,
            Accounts = accounts.Select(a => new NoticeAccount(a.Numero, a.Libelle, a.Classe)).ToList(),
            Journals = journals,
            GoLiveDate = goLive is { IsValidated: true, DateBascule: not null } ? AppConfig.FormatDate(goLive.DateBascule.Value) : null,
            Mappings = new List<NoticeMapping>
            {
                new("Clients", settings.CompteClient, Label(byNumber, settings.CompteClient)),
                new("Fournisseurs", settings.CompteFournisseur, Label(byNumber, settings.CompteFournisseur)),
                new("Ventes de marchandises", settings.CompteVentes, Label(byNumber, settings.CompteVentes)),
                new("Achats de marchandises", settings.CompteAchats, Label(byNumber, settings.CompteAchats)),
                new("TVA collectée", settings.CompteTvaCollectee, Label(byNumber, settings.CompteTvaCollectee)),
                new("TVA récupérable", settings.CompteTvaDeductible, Label(byNumber, settings.CompteTvaDeductible)),
                new("Caisse", settings.CompteCaisse, Label(byNumber, settings.CompteCaisse)),
                new("Banque", settings.CompteBanque, Label(byNumber, settings.CompteBanque)),
                new("Mobile Money", settings.CompteMobileMoney, Label(byNumber, settings.CompteMobileMoney)),
                new("Retraits de l'exploitant", settings.CompteRetraitProprietaire, Label(byNumber, settings.CompteRetraitProprietaire)),
                new("Apports de l'exploitant", settings.CompteApportExploitant, Label(byNumber, settings.CompteApportExploitant)),
                new("Compte d'attente débiteur", settings.CompteAttenteDebiteur, Label(byNumber, settings.CompteAttenteDebiteur)),
                new("Compte d'attente créditeur", settings.CompteAttenteCrediteur, Label(byNumber, settings.CompteAttenteCrediteur)),
            },
            Rules = new List<PostingRule>
            {
                new("Vente", "VT", $"{client} : total TTC", $"{ventes} : montant HT ; {tvaCollectee} : TVA", "Une écriture par facture, à la date de la vente. La remise diminue le montant HT."),
                new("Paiement d'un client", "Journal du mode de règlement", "Compte de trésorerie du mode de règlement (caisse, banque ou Mobile Money) : montant encaissé", $"{client} : montant encaissé", "À la vente pour la part payée, puis à chaque règlement d'une vente à crédit. Le client est porté en tiers."),
                new("Réception de marchandises", "AC", $"{achats} : montant HT ; {tvaDeductible} : TVA", $"{fournisseur} : total TTC", "Une écriture par réception. Le stock n'est pas mouvementé en comptabilité (inventaire intermittent)."),
                new("Dépense", "Achats ou journal de trésorerie", "Compte de charge de la catégorie de dépense : HT ; " + tvaDeductible + " : TVA", "Compte de trésorerie du mode de règlement (caisse, banque ou Mobile Money), ou " + fournisseur + " si la dépense est « à payer »", "Le compte de charge vient de la catégorie de la dépense."),
                new("Règlement d'un fournisseur", "Journal du mode de règlement", fournisseur + " : montant réglé", "Compte de trésorerie du mode de règlement (caisse, banque ou Mobile Money) : montant réglé", "Le règlement est affecté aux pièces choisies (réceptions, dépenses à payer, dettes d'ouverture)."),
                new("Avoir client", "VT", ventes + " : HT retourné ; " + tvaCollectee + " : TVA", client + " : TTC de l'avoir", "Écriture inverse de la vente pour la partie retournée. Un remboursement débite le client et crédite la trésorerie."),
                new("Avoir fournisseur", "AC", fournisseur + " : TTC de l'avoir", achats + " : HT ; " + tvaDeductible + " : TVA", "Écriture inverse de la réception pour la partie retournée. Un remboursement reçu débite la trésorerie."),
                new("Mouvements de caisse", "CAI", "Caisse (entrée) ou compte de contrepartie (sortie)", "Compte de contrepartie (entrée) ou caisse (sortie)", $"Apports, retraits, dépôts en banque. L'écart de clôture est comptabilisé : un manquant au débit de {Ref("658")}, un excédent au crédit de {Ref("758")}, contre la caisse."),
                new("Liquidation de TVA", "OD", tvaCollectee + " : TVA collectée du mois", tvaDeductible + " : TVA récupérable ; " + Ref("4441") + " : TVA à payer", $"Si la TVA récupérable dépasse la collectée, la différence est portée au débit de {Ref("4449")} (crédit de TVA reporté)."),
                new("Paiement de la TVA", "Journal du mode de règlement", Ref("4441") + " : montant payé", "Compte de trésorerie du mode de règlement (caisse, banque ou Mobile Money) : montant payé", "Saisi après la liquidation du mois."),
                new("Clôture de l'exercice", "OD", Ref("311") + " : stock final ; charges soldées", Ref("6031") + " : variation de stock ; produits soldés", $"Le résultat est porté en {Ref("131")} (bénéfice) ou {Ref("139")} (perte). Les soldes de bilan sont repris dans le journal des à-nouveaux."),
                new("Mise en service", "AN", "Stock, trésorerie, créances clients, autres actifs", "Dettes fournisseurs, capital, autres passifs", $"Écriture d'ouverture, pièce « OUVERTURE ». La différence est le report à nouveau : 121 (bénéfices) ou 129 (pertes)."),
            },
        };

        // A local function, callable from the initializer above because C# allows a local function
        // to be used before its declaration; for a number missing from the cache it returns the
        // number followed by "compte à créer dans le plan comptable".
        string Ref(string numero) => numero + " " + Label(byNumber, numero);
    }

    /// <summary>Produit la notice de méthode comptable en PDF.</summary>
    public static async Task<string> GenerateMethodNoticeAsync(AppDbContext db, User user, string? folder = null)
    {
        // The permission check comes before the database is read, so a refused user triggers no
        // query.
        EnsureCanUse(user);
        MethodNoticeData data = await BuildMethodNoticeAsync(db);
        // The timestamp keeps notices generated in different minutes from overwriting each other.
        string path = Target(folder, $"Notice de méthode comptable - {Stamp}.pdf");
        PdfExportService.GenerateMethodNoticePdf(data, path);
        // The audit record is written only after the PDF exists; if the PDF step throws, nothing
        // is audited.
        AuditService.Log("Comptabilite", "VALIDATION_NOTICE", "Génération de la notice de méthode comptable", user: user, context: db);
        return path;
    }

    /// <summary>Produit le questionnaire de validation comptable en PDF.</summary>
    public static string GenerateQuestionnaire(User user, string? folder = null)
    {
        // Needs no database access: the PDF receives only the company name and the output path.
        EnsureCanUse(user);
        string path = Target(folder, $"Questionnaire de validation comptable - {Stamp}.pdf");
        // Unlike the notice, the export and the scenario, no audit record is written for the
        // questionnaire.
        PdfExportService.GenerateValidationQuestionnairePdf(AppConfig.CompanyName, path);
        return path;
    }

    /// <summary>Lignes d'écriture d'une période, par date puis par écriture. <paramref name="afterEntryId"/>
    /// limite le chargement aux écritures d'identifiant supérieur. Le libellé de l'écriture remplace un
    /// libellé de ligne vide.</summary>
    public static async Task<List<EntryLineRow>> LoadEntryLinesAsync(AppDbContext db, DateTime start, DateTime end, int? afterEntryId = null)
    {
        // The end bound becomes midnight after the end day and is used exclusively, so entries
        // timed during the last day are kept; an end of 15:30 on a given day becomes 00:00 the
        // next day.
        DateTime endExclusive = end.Date.AddDays(1);
        // Filtering uses the entry's date, not the line's, so every line of one entry falls in or
        // out of the period together.
        var query = db.JournalLines.AsNoTracking().Where(l => l.Entry.Date >= start.Date && l.Entry.Date < endExclusive);
        // When given, only entries with a greater identifier are loaded; entries at or below that
        // value are left out even inside the period.
        if (afterEntryId.HasValue) query = query.Where(l => l.EntryId > afterEntryId.Value);
        // Lines are sorted by entry date, then entry, then line identifier, so each entry's lines
        // stay together in posting order.
        var rows = await query
            .OrderBy(l => l.Entry.Date).ThenBy(l => l.EntryId).ThenBy(l => l.Id)
            .Select(l => new
            {
                l.EntryId,
                l.Entry.JournalCode,
                l.Entry.Date,
                l.Entry.Numero,
                l.Entry.Piece,
                EntryLibelle = l.Entry.Libelle,
                Compte = l.Account.Numero,
                LibelleCompte = l.Account.Libelle,
                l.Libelle,
                l.Debit,
                l.Credit,
                l.TiersNom,
                l.TiersType,
            })
            .ToListAsync();
        // The projection to EntryLineRow runs in memory after the query, where a null piece or
        // tiers becomes an empty string and a blank line label falls back to the entry's label.
        return rows.Select(r => new EntryLineRow
        {
            EntryId = r.EntryId,
            Journal = r.JournalCode,
            Date = r.Date,
            NumeroEcriture = r.Numero,
            Piece = r.Piece ?? string.Empty,
            Compte = r.Compte,
            LibelleCompte = r.LibelleCompte,
            Libelle = string.IsNullOrWhiteSpace(r.Libelle) ? r.EntryLibelle : r.Libelle,
            Debit = r.Debit,
            Credit = r.Credit,
            Tiers = r.TiersNom ?? string.Empty,
            TiersType = r.TiersType,
        }).ToList();
    }

    /// <summary>Balance des comptes mouvementés, triée par numéro de compte.</summary>
    public static List<BalanceRow> BuildBalance(IEnumerable<EntryLineRow> lines) =>
        lines.GroupBy(l => (l.Compte, l.LibelleCompte))
            .Select(g => new BalanceRow(g.Key.Compte, g.Key.LibelleCompte, g.Sum(l => l.Debit), g.Sum(l => l.Credit)))
            .OrderBy(r => r.Compte, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Matches accounts by number prefix, so a client account configured as 411 also collects lines
    /// on 4111 or 4112. Lines without a tiers name are grouped under "(sans tiers)". Sorting by
    /// tiers first is what lets the export reset the running balance at each change of tiers.
    /// </summary>
    private static List<AuxiliaryRow> BuildAuxiliary(IEnumerable<EntryLineRow> lines, string accountPrefix) =>
        lines.Where(l => l.Compte.StartsWith(accountPrefix, StringComparison.Ordinal))
            .Select(l => new AuxiliaryRow(
                string.IsNullOrWhiteSpace(l.Tiers) ? "(sans tiers)" : l.Tiers,
                l.Date, l.NumeroEcriture, l.Piece, l.Libelle, l.Debit, l.Credit))
            .OrderBy(r => r.Tiers, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.Date)
            .ThenBy(r => r.NumeroEcriture, StringComparer.Ordinal)
            .ToList();

    /// <summary>Valeur d'une cellule CSV : protégée contre l'injection de formules, entourée de guillemets
    /// dès qu'elle contient un séparateur, un guillemet ou un saut de ligne.</summary>
    private static string Csv(string? value)
    {
        // The value is first passed through ImportText.Neutralize, the same helper used for
        // imported text.
        string text = ImportText.Neutralize(value);
        // Quoting follows the usual CSV rule of doubling inner quotes: the value a"b;c is written
        // as "a""b;c". A value with none of the four characters is written bare.
        return text.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Invariant format with no thousands separator and at most two decimals: 1500.50 becomes
    /// 1500.5 and 2000 becomes 2000.
    /// </summary>
    private static string Amount(decimal value) => value.ToString("0.##", Invariant);

    /// <summary>
    /// The header and each line are ended with CRLF, and UTF8Encoding(true) writes a byte-order
    /// mark so that accented labels are read as UTF-8 by spreadsheet software.
    /// </summary>
    private static void WriteCsv(string path, string header, IEnumerable<string> lines)
    {
        var builder = new StringBuilder();
        builder.Append(header).Append("\r\n");
        foreach (string line in lines) builder.Append(line).Append("\r\n");
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(true));
    }

    /// <summary>Dossier d'export de l'exercice : un classeur Excel (écritures, balance, auxiliaires) et les
    /// mêmes données en CSV, avec le séparateur « ; ».</summary>
    public static async Task<AccountantExportResult> ExportForAccountantAsync(AppDbContext db, User user,
        int fiscalYearId, string? folder = null)
    {
        // The check comes before the fiscal year lookup, so an unauthorised user cannot learn
        // whether an exercise exists.
        EnsureCanUse(user);
        // A wrong identifier raises a ValidationException instead of producing an empty export.
        FiscalYear year = await db.FiscalYears.AsNoTracking().FirstOrDefaultAsync(f => f.Id == fiscalYearId)
            ?? throw new ValidationException("Exercice comptable introuvable.");
        var settings = await AccountingService.GetSettingsAsync(db);
        // The existence test is by fiscal-year identifier, but the lines are then loaded by the
        // year's start and end dates; a year with no line skips the load and yields files with
        // headers only.
        List<EntryLineRow> lines = await db.JournalLines.AsNoTracking().Where(l => l.Entry.FiscalYearId == fiscalYearId).AnyAsync()
            ? await LoadEntryLinesAsync(db, year.DateDebut, year.DateFin) : new List<EntryLineRow>();

        // The balance and both auxiliaries are computed once here and reused for the workbook and
        // the CSV files, so both formats carry identical figures.
        List<BalanceRow> balance = BuildBalance(lines);
        // The client and supplier ledgers depend on the configured account numbers, used as
        // prefixes by BuildAuxiliary.
        List<AuxiliaryRow> clients = BuildAuxiliary(lines, settings.CompteClient);
        List<AuxiliaryRow> suppliers = BuildAuxiliary(lines, settings.CompteFournisseur);

        // Each export gets its own subfolder named after the year of the start date and the minute
        // stamp; an exercise starting in one calendar year and ending in the next is named by its
        // first year.
        string folderPath = Path.Combine(folder ?? DefaultFolder, $"Export expert-comptable - {year.DateDebut:yyyy} - {Stamp}");
        Directory.CreateDirectory(folderPath);

        // The workbook is disposed at the end of the using block, after SaveAs has written it.
        string excelPath = Path.Combine(folderPath, $"Ecritures {year.DateDebut:yyyy}.xlsx");
        using (var workbook = new XLWorkbook())
        {
            // Sheet writes the header row in row 1, which is why every data loop starts at row 2.
            IXLWorksheet sheet = Sheet(workbook, "Écritures",
                "Journal", "Date", "N° écriture", "N° pièce", "Compte", "Libellé du compte", "Libellé", "Débit", "Crédit", "Tiers");
            int row = 2;
            foreach (EntryLineRow line in lines)
            {
                sheet.Cell(row, 1).Value = line.Journal;
                // Only the date part is written, so an entry's time of day never appears; column 2
                // then gets a day/month/year format.
                sheet.Cell(row, 2).Value = line.Date.Date;
                sheet.Cell(row, 3).Value = line.NumeroEcriture;
                sheet.Cell(row, 4).Value = line.Piece;
                // The account number goes in through SetValue, as in every other sheet of this
                // file.
                sheet.Cell(row, 5).SetValue(line.Compte);
                sheet.Cell(row, 6).Value = line.LibelleCompte;
                sheet.Cell(row, 7).Value = line.Libelle;
                sheet.Cell(row, 8).Value = line.Debit;
                sheet.Cell(row, 9).Value = line.Credit;
                sheet.Cell(row, 10).Value = line.Tiers;
                row++;
            }
            sheet.Column(2).Style.DateFormat.Format = "dd/mm/yyyy";
            // Ten columns, with debit and credit in columns 8 and 9 formatted as whole amounts.
            Finish(sheet, lines.Count, 10, 8, 9);

            // One row per account and label pair, in the ordinal account-number order given by
            // BuildBalance.
            IXLWorksheet balanceSheet = Sheet(workbook, "Balance",
                "Compte", "Libellé", "Total débit", "Total crédit", "Solde débiteur", "Solde créditeur");
            row = 2;
            foreach (BalanceRow r in balance)
            {
                balanceSheet.Cell(row, 1).SetValue(r.Compte);
                balanceSheet.Cell(row, 2).Value = r.Libelle;
                balanceSheet.Cell(row, 3).Value = r.Debit;
                balanceSheet.Cell(row, 4).Value = r.Credit;
                balanceSheet.Cell(row, 5).Value = r.SoldeDebiteur;
                balanceSheet.Cell(row, 6).Value = r.SoldeCrediteur;
                row++;
            }
            // The totals row goes directly under the last account: with three accounts, data fills
            // rows 2 to 4 and totals land in row 5.
            balanceSheet.Cell(row, 2).Value = "Totaux";
            balanceSheet.Cell(row, 3).Value = balance.Sum(b => b.Debit);
            balanceSheet.Cell(row, 4).Value = balance.Sum(b => b.Credit);
            balanceSheet.Cell(row, 5).Value = balance.Sum(b => b.SoldeDebiteur);
            balanceSheet.Cell(row, 6).Value = balance.Sum(b => b.SoldeCrediteur);
            balanceSheet.Row(row).Style.Font.Bold = true;
            // The row count passed excludes the totals row, so the autofilter covers only the
            // header and the account rows.
            Finish(balanceSheet, balance.Count, 6, 3, 4, 5, 6);

            // The client and supplier ledgers share one loop, with identical columns and a
            // per-tiers running balance.
            foreach ((string Name, List<AuxiliaryRow> Rows) detail in new[]
                     { ("Auxiliaire clients", clients), ("Auxiliaire fournisseurs", suppliers) })
            {
                IXLWorksheet sheet2 = Sheet(workbook, detail.Name,
                    "Tiers", "Date", "N° écriture", "N° pièce", "Libellé", "Débit", "Crédit", "Solde cumulé du tiers");
                row = 2;
                // The running balance restarts at each change of tiers, which relies on the rows
                // being sorted by tiers first.
                string? current = null;
                decimal solde = 0m;
                foreach (AuxiliaryRow r in detail.Rows)
                {
                    // On a new tiers both the current name and the balance are reset before the
                    // first line of that tiers is added.
                    if (r.Tiers != current) { current = r.Tiers; solde = 0m; }
                    // Debit adds and credit subtracts: an invoice debited 100000 followed by a
                    // payment credited 40000 leaves 60000 on the second line.
                    solde += r.Debit - r.Credit;
                    sheet2.Cell(row, 1).Value = r.Tiers;
                    sheet2.Cell(row, 2).Value = r.Date.Date;
                    sheet2.Cell(row, 3).Value = r.NumeroEcriture;
                    sheet2.Cell(row, 4).Value = r.Piece;
                    sheet2.Cell(row, 5).Value = r.Libelle;
                    sheet2.Cell(row, 6).Value = r.Debit;
                    sheet2.Cell(row, 7).Value = r.Credit;
                    sheet2.Cell(row, 8).Value = solde;
                    row++;
                }
                sheet2.Column(2).Style.DateFormat.Format = "dd/mm/yyyy";
                // Debit, credit and the running balance, columns 6 to 8, get the amount format.
                Finish(sheet2, detail.Rows.Count, 8, 6, 7, 8);
            }

            // Both helpers run after every sheet is filled and before saving, so they see the
            // whole workbook.
            FormationMark.Apply(workbook);
            SpreadsheetSafety.NeutralizeFormulas(workbook);
            workbook.SaveAs(excelPath);
        }

        // The CSV files repeat the workbook's data; dates are formatted explicitly as
        // day/month/year and amounts through Amount, so they read the same on any machine.
        string csvEcritures = Path.Combine(folderPath, "ecritures.csv");
        // Text fields go through Csv; dates and amounts are written bare because they never
        // contain a separator, quote or line break.
        WriteCsv(csvEcritures, "Journal;Date;NumeroEcriture;NumeroPiece;Compte;LibelleCompte;Libelle;Debit;Credit;Tiers",
            lines.Select(l => string.Join(";", Csv(l.Journal), l.Date.ToString("dd/MM/yyyy", Invariant), Csv(l.NumeroEcriture),
                Csv(l.Piece), Csv(l.Compte), Csv(l.LibelleCompte), Csv(l.Libelle), Amount(l.Debit), Amount(l.Credit), Csv(l.Tiers))));
        // The balance CSV has no totals row, unlike the Balance sheet.
        string csvBalance = Path.Combine(folderPath, "balance.csv");
        WriteCsv(csvBalance, "Compte;Libelle;TotalDebit;TotalCredit;SoldeDebiteur;SoldeCrediteur",
            balance.Select(b => string.Join(";", Csv(b.Compte), Csv(b.Libelle), Amount(b.Debit), Amount(b.Credit),
                Amount(b.SoldeDebiteur), Amount(b.SoldeCrediteur))));
        string csvClients = Path.Combine(folderPath, "auxiliaire-clients.csv");
        string csvFournisseurs = Path.Combine(folderPath, "auxiliaire-fournisseurs.csv");
        // The auxiliary CSV files have no running balance column; the sheets compute it, the CSV
        // leaves it to the reader.
        foreach ((string Path, List<AuxiliaryRow> Rows) detail in new[]
                 { (csvClients, clients), (csvFournisseurs, suppliers) })
        {
            WriteCsv(detail.Path, "Tiers;Date;NumeroEcriture;NumeroPiece;Libelle;Debit;Credit",
                detail.Rows.Select(r => string.Join(";", Csv(r.Tiers), r.Date.ToString("dd/MM/yyyy", Invariant), Csv(r.NumeroEcriture),
                    Csv(r.Piece), Csv(r.Libelle), Amount(r.Debit), Amount(r.Credit))));
        }

        // Audited after every file is written, with the line count in both the message and the
        // details object.
        AuditService.Log("Comptabilite", "ACCOUNTANT_EXPORT",
            $"Export pour l'expert-comptable de l'exercice {year.Libelle} ({lines.Count} ligne(s) d'écriture)",
            entityType: nameof(FiscalYear), entityId: year.Id.ToString(Invariant), details: new { lignes = lines.Count }, user: user, context: db);
        // A second technical log line records only identifiers, not names.
        LoggerService.Log("COMPTABILITE", $"Export pour l'expert-comptable de l'exercice #{year.Id} par l'utilisateur #{user.Id}.");

        // The totals are summed over all exported lines; for a balanced set of entries TotalDebit
        // equals TotalCredit.
        return new AccountantExportResult
        {
            Folder = folderPath,
            ExcelPath = excelPath,
            CsvPaths = new List<string> { csvEcritures, csvBalance, csvClients, csvFournisseurs },
            LineCount = lines.Count,
            TotalDebit = lines.Sum(l => l.Debit),
            TotalCredit = lines.Sum(l => l.Credit),
            Balance = balance,
        };
    }

    /// <summary>
    /// Adds a sheet, writes the headers in row 1 with a bold, shaded style, and freezes that row so
    /// it stays visible while scrolling; each caller then fills data from row 2.
    /// </summary>
    private static IXLWorksheet Sheet(XLWorkbook workbook, string name, params string[] headers)
    {
        IXLWorksheet sheet = workbook.Worksheets.Add(name);
        for (int i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i];
        IXLRange header = sheet.Range(1, 1, 1, headers.Length);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#E2E8F0");
        sheet.SheetView.FreezeRows(1);
        return sheet;
    }

    /// <summary>
    /// rows counts data rows only, so the autofilter covers rows + 1 rows including the header;
    /// with zero rows no filter is set.
    /// </summary>
    private static void Finish(IXLWorksheet sheet, int rows, int columns, params int[] amountColumns)
    {
        if (rows > 0) sheet.Range(1, 1, rows + 1, columns).SetAutoFilter();
        // The listed columns get a thousands-separated whole-number format, which hides decimals
        // on screen without changing the stored values.
        foreach (int column in amountColumns) sheet.Column(column).Style.NumberFormat.Format = "#,##0";
        // Column widths are measured on at most the first 200 rows: with 500 data rows, only rows
        // 1 to 200 are used; with zero rows, only the header.
        sheet.Columns(1, columns).AdjustToContents(1, Math.Min(rows + 1, 200));
    }

    #region Questionnaire (données supplémentaires pour le PDF)

    /// <summary>Questions du questionnaire, par thème.</summary>
    public static readonly (string Theme, string[] Questions)[] Questionnaire =
    {
        ("Plan comptable", new[]
        {
            "Le plan comptable utilisé est-il adapté à l'activité et au référentiel applicable (SYSCOHADA révisé) ?",
            "Les correspondances des comptes (clients, fournisseurs, ventes, achats, trésorerie) sont-elles correctes ?",
            "Les comptes de charges rattachés aux catégories de dépenses sont-ils adaptés ?",
        }),
        ("TVA", new[]
        {
            "Les comptes de TVA collectée et de TVA récupérable sont-ils les bons ?",
            "Les taux de TVA appliqués aux ventes et aux achats sont-ils conformes ?",
            "La méthode de liquidation mensuelle et le report du crédit de TVA sont-ils conformes ?",
        }),
        ("Ventes, retours et avoirs", new[]
        {
            "L'écriture d'une vente (client, ventes, TVA collectée) est-elle correcte ?",
            "Le traitement des remises est-il correct ?",
            "Le traitement des retours et des avoirs clients (annulation du chiffre d'affaires et de la TVA) est-il correct ?",
            "Le traitement des avoirs fournisseurs et des retours fournisseurs est-il correct ?",
        }),
        ("Stock et inventaire", new[]
        {
            "La méthode de l'inventaire intermittent convient-elle à l'entreprise ?",
            "La valorisation du stock au prix unitaire moyen pondéré (PUMP) est-elle acceptée ?",
            "Le traitement des produits défectueux et mis au rebut est-il correct ?",
        }),
        ("Trésorerie", new[]
        {
            "Les écritures de caisse, de banque et de Mobile Money sont-elles correctes ?",
            "Le traitement des écarts de caisse à la clôture est-il correct ?",
        }),
        ("Clôture", new[]
        {
            "Les écritures de clôture (variation de stock, détermination du résultat) sont-elles correctes ?",
            "La reprise des à-nouveaux sur l'exercice suivant est-elle correcte ?",
            "Les états produits (journal, grand livre, balance, compte de résultat, bilan) sont-ils exploitables ?",
        }),
        ("Mise en service", new[]
        {
            "L'écriture d'ouverture reprend-elle correctement la situation de l'entreprise à la date de bascule ?",
            "Le calcul du report à nouveau est-il accepté ?",
            "Le bilan d'ouverture a-t-il été vérifié et signé ?",
        }),
        ("Limites connues", new[]
        {
            "Les opérations non gérées (amortissements, charges financières, impôt sur les bénéfices, paie) seront-elles saisies par écritures manuelles ?",
            "L'export des écritures permet-il la reprise dans votre logiciel de comptabilité ?",
        }),
    };

    #endregion

    #region Scénario de démonstration comptable

    /// <summary>Exécute les opérations du scénario et relève, pour chacune, les lignes d'écriture qu'elle a produites.</summary>
    private sealed class ScenarioRunner
    {
        /// <summary>
        /// Shared with the services the scenario calls, so whatever they post is visible to the
        /// query that follows each action.
        /// </summary>
        private readonly AppDbContext _db;
        /// <summary>
        /// Watermark: the highest journal entry identifier already attributed; any entry above it
        /// belongs to the operation that runs next.
        /// </summary>
        private int _lastEntryId;
        /// <summary>
        /// Filled in execution order; each operation's number is its position in this list,
        /// starting at 1.
        /// </summary>
        public List<ScenarioOperation> Operations { get; } = new();

        public ScenarioRunner(AppDbContext db) => _db = db;

        /// <summary>
        /// Must be called before the first RunAsync. MaxAsync on a nullable projection returns null
        /// for an empty table, so an empty journal starts the watermark at 0.
        /// </summary>
        public async Task StartAsync() =>
            _lastEntryId = await _db.JournalEntries.AsNoTracking().MaxAsync(e => (int?)e.Id) ?? 0;

        /// <summary>
        /// Entries created by the action are collected afterwards by identifier, so the action
        /// itself does not report what it posted.
        /// </summary>
        public async Task RunAsync(string title, string description, Func<Task> action)
        {
            // An exception from the action propagates and no operation is recorded for it.
            await action();
            // Detaches everything the service left tracked, so later operations load current rows
            // instead of reusing stale instances.
            _db.ChangeTracker.Clear();
            // Every line of an entry above the watermark is taken, in entry then line order; a
            // null line label falls back to the entry's label.
            List<EntryLineRow> lines = await _db.JournalLines.AsNoTracking().Where(l => l.EntryId > _lastEntryId)
                .OrderBy(l => l.EntryId).ThenBy(l => l.Id)
                .Select(l => new EntryLineRow
                {
                    EntryId = l.EntryId, Journal = l.Entry.JournalCode, Date = l.Entry.Date,
                    NumeroEcriture = l.Entry.Numero, Piece = l.Entry.Piece ?? string.Empty,
                    Compte = l.Account.Numero, LibelleCompte = l.Account.Libelle,
                    Libelle = l.Libelle ?? l.Entry.Libelle, Debit = l.Debit, Credit = l.Credit,
                    Tiers = l.TiersNom ?? string.Empty, TiersType = l.TiersType,
                }).ToListAsync();
            // The watermark moves only when lines were found; an operation that posted nothing
            // gets an empty list and leaves it unchanged.
            if (lines.Count > 0) _lastEntryId = lines.Max(l => l.EntryId);
            // Numbering counts every operation, including those without lines.
            Operations.Add(new ScenarioOperation
            {
                Number = Operations.Count + 1, Title = title, Description = description, Lines = lines,
            });
        }
    }

    /// <summary>Un produit de démonstration, sans numéros de série, à la TVA du produit.</summary>
    private static SaleLineInput Line(Product product, int quantity) => new()
    {
        ProductId = product.Id, ProductName = product.Name, Reference = product.Reference,
        Quantite = quantity, PrixUnitaireTTC = product.Price, CoutAchatUnitaire = product.PrixAchat,
        TauxTva = product.TauxTva, TracksSerialNumbers = false,
    };

    /// <summary>Vente en une opération : lignes, totaux, part payée en espèces.</summary>
    private static async Task<Sale> SellAsync(AppDbContext db, User user, Customer? customer, int? sessionId,
        decimal paidShare, decimal remisePourcent, params (Product Product, int Qty)[] items)
    {
        // Each product is read again without tracking, so the sale uses the price, cost and VAT
        // rate stored in the database.
        var lines = new List<SaleLineInput>();
        foreach ((Product product, int quantity) in items)
            lines.Add(Line(await db.Products.AsNoTracking().FirstAsync(p => p.Id == product.Id), quantity));
        // A positive discount is applied as a percentage; otherwise a zero amount discount is
        // passed.
        SaleCalculationResult totals = remisePourcent > 0m
            ? SaleService.CalculateTotals(lines, remisePourcent, "%")
            : SaleService.CalculateTotals(lines, 0m, "FCFA");
        // The paid amount is rounded to a whole unit with Math.Round's default to-even rule:
        // 755200 × 0.5 gives 377600, while 12345 × 0.5 gives 6172.5, rounded to 6172.
        decimal paid = Math.Round(totals.TotalTTC * paidShare);
        // A zero or negative paid amount produces no payment line, leaving the whole sale on
        // credit.
        var payments = paid <= 0m ? new List<SalePaymentInput>() : new List<SalePaymentInput>
        {
            new() { Mode = "Espèces", Montant = paid },
        };
        // The sale is dated now and receives the computed totals together with the paid amount.
        return await SaleService.ExecuteSaleTransactionAsync(lines, payments, customer, DateTime.Now,
            totals.TotalTTC, totals.SousTotalHT, totals.TotalTVA, totals.TotalRemise, paid, paid, 0m,
            user.Id, sessionId, true, db);
    }

    /// <summary>Génère le scénario de démonstration. <b>Uniquement dans la base de formation</b> : il
    /// crée des opérations (ventes, réceptions, caisse, écritures) qui dénaturent une base d'exploitation.</summary>
    public static async Task<ScenarioDossier> GenerateScenarioAsync(AppDbContext db, User user, string? folder = null, bool? formationMode = null)
    {
        // The general check admits accountants too; the next one narrows the scenario to
        // administrators.
        EnsureCanUse(user);
        if (user.Role != "Administrateur")
            throw new UnauthorizedAccessException("Accès refusé : seul un administrateur peut générer le scénario de démonstration (il crée des opérations dans la base de formation).");
        // An explicit formationMode argument replaces the environment check; with null,
        // AppEnvironment.IsFormation decides.
        if (!(formationMode ?? AppEnvironment.IsFormation))
            throw new ValidationException("Le scénario de démonstration ne se génère que dans la base de formation, jamais dans la base réelle.");
        // Any product, sale or journal entry blocks the scenario, so its entries and figures are
        // the only ones in the statements.
        if (await db.Products.AnyAsync() || await db.Sales.AnyAsync() || await db.JournalEntries.AnyAsync())
            throw new ValidationException("La base de formation contient déjà des données. Réinitialisez-la (Paramètres > Données) avant de générer le scénario.");

        DateTime today = DateTime.Today;
        // Every later statement is read over this year's start and end dates.
        FiscalYear year = await AccountingService.EnsureOpenFiscalYearAsync(DateTime.Now, db);
        // Indexed by account number; the three lookups below throw KeyNotFoundException when a
        // configured treasury account does not exist.
        Dictionary<string, Account> accounts = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Numero);
        AccountingSetting settings = await AccountingService.GetSettingsAsync(db);
        Account caisse = accounts[settings.CompteCaisse];
        Account banque = accounts[settings.CompteBanque];
        Account mobile = accounts[settings.CompteMobileMoney];

        // Fournisseur et client de démonstration, deux produits de démonstration (pas d'écritures à ce stade).
        var supplier = new Supplier { Name = "Fournisseur Démonstration SARL" };
        // The customer is saved together with the supplier before any product exists.
        var customer = new Customer { Nom = "Client Démonstration", Type = "Entreprise", PlafondCredit = 5000000m };
        db.Suppliers.Add(supplier);
        db.Customers.Add(customer);
        // Saving gives the supplier its generated identifier, which the products store as
        // SupplierId.
        await db.SaveChangesAsync();
        // Prices are TTC at 18 %: 11800 corresponds to 10000 HT, against a purchase cost of 6000.
        Product productA = new()
        {
            Name = "Clavier de démonstration", Reference = "DEMO-A", Categorie = "Démonstration",
            Price = 11800m, PrixAchat = 6000m, TauxTva = 18m, SupplierId = supplier.Id, SupplierName = supplier.Name,
        };
        // 94400 TTC at 18 % corresponds to 80000 HT, against a purchase cost of 50000.
        Product productB = new()
        {
            Name = "Écran de démonstration", Reference = "DEMO-B", Categorie = "Démonstration",
            Price = 94400m, PrixAchat = 50000m, TauxTva = 18m, SupplierId = supplier.Id, SupplierName = supplier.Name,
        };
        db.Products.AddRange(productA, productB);
        await db.SaveChangesAsync();

        // The runner is created after the setup saves, so supplier, customer and products are
        // outside every operation.
        var runner = new ScenarioRunner(db);
        // The watermark is taken before the cash session opens; the opening is not run through
        // RunAsync, so any entry it wrote would be listed under the next operation.
        await runner.StartAsync();

        // 1) Session de caisse ouverte avec un fonds de caisse.
        CashSession session = await CashRegisterService.OpenSessionAsync(user.Id, 50000m, "Scénario de démonstration comptable", db);

        // 2) Apport du dirigeant en banque, par écriture manuelle.
        await runner.RunAsync("Apport en banque (écriture manuelle)",
            "Le dirigeant apporte 2 000 000 en banque : écriture saisie à la main, débit de la banque, crédit du capital.",
            async () =>
            {
                // Account 101 is preferred; otherwise the first class-1 account found in the
                // dictionary is used, and First throws if there is none.
                Account contrepartie = accounts.TryGetValue("101", out Account? c) ? c : accounts.Values.First(a => a.Classe == 1);
                // A balanced entry of 2 000 000 on each side: the bank debited, the equity account
                // credited.
                await AccountingService.CreateManualEntryAsync(DateTime.Now, "OD", "APPORT-01", "Apport en capital du dirigeant",
                    new List<(int, string?, int?, string?, string?, decimal, decimal)>
                    {
                        (banque.Id, null, null, null, "Apport en capital", 2000000m, 0m),
                        (contrepartie.Id, null, null, null, "Apport en capital", 0m, 2000000m),
                    }, user.Id, db);
            });

        // 3) Réception de marchandises avec TVA : 20 claviers à 6 000 HT et 10 écrans à 50 000 HT, TVA 18 %.
        PurchaseReception? reception = null;
        await runner.RunAsync("Réception de marchandises avec TVA",
            "Réception de 20 claviers à 6 000 HT et de 10 écrans à 50 000 HT, TVA 18 %, facture FA-DEMO-001.",
            async () =>
            {
                // The order must be saved before the reception so that its lines have identifiers
                // to reference.
                var order = new PurchaseOrder { Numero = AppDbContext.GetNextPurchaseOrderNumber(db), SupplierId = supplier.Id, SupplierName = supplier.Name };
                order.Lines.Add(new PurchaseLine { ProductId = productA.Id, QuantiteCommandee = 20, CoutUnitaireHT = 6000m, TauxTVA = 18m });
                order.Lines.Add(new PurchaseLine { ProductId = productB.Id, QuantiteCommandee = 10, CoutUnitaireHT = 50000m, TauxTVA = 18m });
                db.PurchaseOrders.Add(order);
                await db.SaveChangesAsync();
                var request = new ReceptionRequest
                {
                    PurchaseOrderId = order.Id, NumeroFactureFournisseur = "FA-DEMO-001",
                    DateEcheance = today.AddDays(30),
                };
                // Each line is received in full: 20 keyboards and 10 screens, 620000 HT, 111600
                // VAT, 731600 TTC.
                foreach (PurchaseLine line in order.Lines)
                    request.Lines.Add(new ReceptionLineInput { PurchaseLineId = line.Id, Quantite = line.QuantiteCommandee });
                // The reception is kept for the supplier return in step 11.
                reception = await PurchaseReceptionService.ReceiveAsync(request, user, db);
            });

        // 4) Vente au comptant, payée intégralement en espèces : 2 claviers.
        Sale? cashSale = null;
        // No customer, a paid share of 1 and no discount: the whole sale is paid in cash into the
        // open session.
        await runner.RunAsync("Vente au comptant en espèces",
            "Vente de 2 claviers au client comptant, payée en espèces.",
            async () => cashSale = await SellAsync(db, user, null, session.Id, 1m, 0m, (productA, 2)));

        // 5) Vente à crédit à demi payée : 8 écrans.
        Sale? creditSale = null;
        // A share of 0.5 pays half in cash; the rest stays owed by the demonstration customer
        // until step 6.
        await runner.RunAsync("Vente à crédit avec paiement partiel",
            "Vente de 8 écrans au client Démonstration : la moitié payée en espèces, le reste à crédit.",
            async () => creditSale = await SellAsync(db, user, customer, session.Id, 0.5m, 0m, (productB, 8)));

        // 6) Règlement du solde de cette vente par Mobile Money.
        await runner.RunAsync("Règlement du solde du client",
            "Le client règle le reste de sa facture par Mobile Money.",
            async () =>
            {
                // The sale is loaded with its credit notes and their refunds, so those collections
                // are populated when ResteAPayerNet is read.
                Sale sale = await db.Sales.Include(s => s.CreditNotes).ThenInclude(c => c.Refunds).FirstAsync(s => s.Id == creditSale!.Id);
                // The remaining amount is paid in full, so the credit sale ends fully settled.
                await SaleService.RegisterCustomerPaymentAsync(db, sale.Id, sale.ResteAPayerNet,
                    "Orange Money", "OM-DEMO-01", DateTime.Now, user.Id, null);
            });

        // 7) Vente avec remise de 10 % : 4 claviers.
        await runner.RunAsync("Vente avec remise",
            "Vente de 4 claviers avec une remise de 10 %, payée en espèces.",
            async () => await SellAsync(db, user, null, session.Id, 1m, 10m, (productA, 4)));

        // 8) Avoir partiel avec remboursement : retour d'un clavier de la première vente.
        await runner.RunAsync("Avoir partiel avec remboursement",
            "Retour d'un clavier de la première vente, revendable, remboursé en espèces.",
            async () =>
            {
                // Finds the keyboard line of the cash sale from step 4; FirstAsync throws if it
                // does not exist.
                SaleLine line = await db.SaleLines.FirstAsync(l => l.SaleId == cashSale!.Id && l.ProductId == productA.Id);
                // One unit is returned as resaleable and refunded in cash.
                await CreditNoteService.CreateCreditNoteAsync(new CreditNoteCreateRequest
                {
                    SaleId = cashSale!.Id, Motif = "Client insatisfait",
                    Lines = { new CreditNoteLineRequest { SaleLineId = line.Id, Quantite = 1, EtatRetour = "Revendable" } },
                    ModeRemboursement = "Espèces",
                }, user, null, db);
            });

        // 9) Dépense payée en espèces avec TVA récupérable : fournitures de bureau 20 000 HT.
        List<ExpenseCategory> categories = await db.ExpenseCategories.AsNoTracking().ToListAsync();
        // The substring leaves out the first letter so that both capitalised and lowercase
        // spellings match; with no match the first category is taken, and First throws when none
        // exists.
        ExpenseCategory category = categories.FirstOrDefault(c => c.Libelle.Contains("ourniture", StringComparison.Ordinal))
            ?? categories.First();
        // Paid from the cash account: 20000 HT, 3600 VAT, 23600 TTC.
        await runner.RunAsync("Dépense avec TVA payée en espèces",
            "Achat de fournitures de bureau : 20 000 HT, TVA 18 %, payé en espèces.",
            async () => await ExpenseService.CreateExpenseAsync(new ExpenseRequest
            {
                Date = DateTime.Now, CategoryId = category.Id, Libelle = "Fournitures de bureau",
                MontantHT = 20000m, TauxTVA = 18m, ModeReglement = "Espèces",
                TreasuryAccountId = caisse.Id, NomBeneficiaire = "Papeterie de démonstration",
            }, user, db));

        // 10) Dépense « à payer » d'entretien à 40 000 HT, réglée ensuite au fournisseur.
        Expense? payable = null;
        // Recorded as payable to the supplier, due in 15 days, and kept for the allocation in the
        // next operation.
        await runner.RunAsync("Dépense à payer",
            "Facture d'entretien de 40 000 HT, TVA 18 %, à payer au fournisseur sous 15 jours.",
            async () => payable = await ExpenseService.CreateExpenseAsync(new ExpenseRequest
            {
                Date = DateTime.Now, CategoryId = category.Id, Libelle = "Entretien du magasin",
                MontantHT = 40000m, TauxTVA = 18m, ModeReglement = "APayer",
                SupplierId = supplier.Id, DateEcheance = today.AddDays(15),
            }, user, db));

        // The allocation is 47200, that is 40000 HT plus 7200 VAT at 18 %, so the payable expense
        // is settled in full.
        await runner.RunAsync("Règlement de la dépense par Mobile Money",
            "La facture d'entretien est réglée au fournisseur par Mobile Money.",
            async () => await SupplierDebtService.RegisterPaymentAsync(new SupplierPaymentRequest
            {
                SupplierId = supplier.Id, Date = DateTime.Now, Mode = "Mobile Money",
                Operateur = "Orange Money", TreasuryAccountId = mobile.Id, Reference = "OM-DEMO-02",
                Allocations = { new SupplierDebtAllocationInput { SourceType = "Expense", SourceId = payable!.Id, Montant = 47200m } },
            }, user, db));

        // 11) Retour fournisseur suivi de son avoir : 2 claviers repris du stock.
        await runner.RunAsync("Retour fournisseur avec avoir",
            "Retour de 2 claviers au fournisseur ; il envoie son avoir AV-DEMO-001 de 12 000 HT.",
            async () =>
            {
                // Two keyboards taken from stock, linked to the reception of step 3.
                SupplierReturn supplierReturn = await SupplierReturnService.CreateReturnAsync(new SupplierReturnRequest
                {
                    SupplierId = supplier.Id, Motif = "Produit non conforme", ReceptionId = reception!.Id,
                    Lines = { new SupplierReturnLineInput { ProductId = productA.Id, Source = "EnStock", Quantite = 2 } },
                }, user, db);
                // The return has a single line, so its first line identifier is the keyboard line.
                int lineId = await db.SupplierReturnLines.Where(l => l.ReturnId == supplierReturn.Id).Select(l => l.Id).FirstAsync();
                // The supplier credit note is 12000 HT, two keyboards at the 6000 unit cost of the
                // reception.
                await SupplierReturnService.RegisterCreditNoteAsync(new SupplierCreditNoteRequest
                {
                    ReturnId = supplierReturn.Id, Date = DateTime.Now, NumeroFournisseur = "AV-DEMO-001",
                    Lines = { new SupplierCreditNoteLineInput { ReturnLineId = lineId, MontantHT = 12000m } },
                }, user, db);
            });

        // 12) Clôture de caisse avec écart : il manque 500 dans la caisse.
        decimal expectedCash = CashRegisterService.ComputeExpectedCash(session.Id, db);
        // The expected cash is computed before the operation; counting 500 less closes the session
        // with a 500 shortage.
        await runner.RunAsync("Clôture de caisse avec écart",
            "À la clôture, il manque 500 dans la caisse par rapport aux espèces attendues. L'écart est noté sur la session de caisse et comptabilisé : charge diverse au débit, caisse au crédit.",
            async () => await CashRegisterService.CloseSessionAsync(session.Id, user.Id, expectedCash - 500m, null, "Écart de démonstration", db, null, 0m));

        // 13) États relevés avant la liquidation de TVA, qui solde les comptes de TVA du mois.
        db.ChangeTracker.Clear();
        // Read before liquidation and closing, which change the balances this statement relies on.
        IncomeStatementResult income = await AccountingService.GetIncomeStatementAsync(year.DateDebut, year.DateFin, false, db);
        // The month runs from its first day up to the first day of the next month; the summary
        // receives the day before that, the month's last day.
        DateTime vatFrom = new(today.Year, today.Month, 1), vatTo = new DateTime(today.Year, today.Month, 1).AddMonths(1);
        // Captured before liquidation because liquidation clears the VAT accounts for the month.
        VatPeriodSummary vatBefore = await AccountingService.GetVatSummaryAsync(vatFrom, vatTo.AddDays(-1), db, true);

        // 14) Liquidation du mois, avec paiement de la TVA due.
        await runner.RunAsync("Liquidation de la TVA du mois",
            "La TVA collectée et la TVA récupérable du mois sont soldées ; la différence est la TVA à payer.",
            async () => await AccountingService.LiquidateVatAsync(today.Year, today.Month, user.Id, db));
        // With 150000 collected, 120000 recoverable and 10000 carried forward, 20000 is due; a
        // negative result is a credit to carry over.
        decimal due = vatBefore.TvaCollectee - vatBefore.TvaRecuperable - vatBefore.CreditTvaReporte;
        // A payment is posted only for a positive amount, from the bank account.
        if (due > 0m)
            await runner.RunAsync("Paiement de la TVA", "La TVA à payer est réglée par virement bancaire.",
                async () => await AccountingService.RecordVatPaymentAsync(DateTime.Now, due, banque.Id, "VIR-TVA-DEMO", user.Id, db));

        // 15) Bilan avant clôture et stock final théorique.
        db.ChangeTracker.Clear();
        // Balance sheet at today, read before the closing entries.
        BalanceSheetResult balanceBefore = await AccountingService.GetBalanceSheetAsync(today, year.DateDebut, true, db);
        // Its theoretical total becomes the final stock passed to the closing.
        ClosingInventoryResult inventory = await AccountingService.GetClosingInventoryAsync(db);

        // 16) Clôture simulée : en situation réelle, l'exercice ne se clôture qu'après sa date de fin.
        await runner.RunAsync("Clôture de l'exercice",
            "Constatation du stock final, calcul du résultat et reprise des à-nouveaux. Clôture simulée : en situation réelle, un exercice ne se clôture qu'après sa date de fin.",
            async () => await AccountingService.CloseFiscalYearAsync(year.Id, inventory.TotalTheorique, null, user.Id, db, true));

        // 17) Lignes de toutes les écritures du scénario, pour les tableaux du dossier.
        db.ChangeTracker.Clear();
        // The window runs one year past the fiscal year's end, so entries dated in the following
        // year are listed too.
        List<EntryLineRow> all = await LoadEntryLinesAsync(db, year.DateDebut, year.DateFin.AddYears(1));
        // Operations, journal and balance come from posted entries; the statements come from the
        // readings taken before liquidation and closing.
        var dossier = new ScenarioDossier
        {
            Company = AppConfig.CompanyName, FiscalYear = year.Libelle, Operations = runner.Operations,
            Journal = all, Balance = BuildBalance(all),
            IncomeStatement = income.Items.Select(i => new StatementLine(i.Libelle, i.Montant, i.IsSubtotal || i.IsMainResult)).ToList(),
            Assets = balanceBefore.ActifLines.Where(l => !l.IsCategoryHeader).Select(l => new StatementLine(l.Rubrique, l.MontantNet, l.IsTotal)).ToList(),
            Liabilities = balanceBefore.PassifLines.Where(l => !l.IsCategoryHeader).Select(l => new StatementLine(l.Rubrique, l.MontantNet, l.IsTotal)).ToList(),
            Vat = new List<StatementLine>
            {
                new("TVA collectée du mois", vatBefore.TvaCollectee, false),
                new("TVA récupérable du mois", vatBefore.TvaRecuperable, false),
                new("Crédit de TVA reporté", vatBefore.CreditTvaReporte, false),
                new(due >= 0m ? "TVA à payer" : "Crédit de TVA à reporter", Math.Abs(due), true),
            },
        };
        // The PDF and Excel files share one base name, differing only by extension.
        dossier.PdfPath = Target(folder, $"Scénario de démonstration comptable - {Stamp}.pdf");
        dossier.ExcelPath = Path.ChangeExtension(dossier.PdfPath, ".xlsx");
        PdfExportService.GenerateScenarioDossierPdf(dossier, dossier.PdfPath);
        // The workbook is written after the PDF, from the same dossier object.
        WriteScenarioExcel(dossier);

        // Audited only after both files are written.
        AuditService.Log("Comptabilite", "VALIDATION_SCENARIO",
            $"Scénario de démonstration comptable généré ({dossier.Operations.Count} opérations)", user: user, context: db);
        LoggerService.Log("FORMATION", $"Scénario de démonstration comptable généré par l'utilisateur #{user.Id}.");
        return dossier;
    }

    private static void WriteScenarioExcel(ScenarioDossier dossier)
    {
        // Disposed at the end of the method, after SaveAs.
        using var workbook = new XLWorkbook();
        IXLWorksheet operations = Sheet(workbook, "Opérations", "N°", "Opération", "Journal", "N° écriture",
            "Compte", "Libellé du compte", "Libellé", "Débit", "Crédit", "Tiers");
        // Data rows start at 2 below the header written by Sheet.
        int row = 2;
        foreach (ScenarioOperation operation in dossier.Operations)
            foreach (EntryLineRow line in operation.Lines)
            {
                operations.Cell(row, 1).Value = operation.Number;
                operations.Cell(row, 2).Value = operation.Title;
                operations.Cell(row, 3).Value = line.Journal;
                operations.Cell(row, 4).Value = line.NumeroEcriture;
                operations.Cell(row, 5).SetValue(line.Compte);
                operations.Cell(row, 6).Value = line.LibelleCompte;
                operations.Cell(row, 7).Value = line.Libelle;
                operations.Cell(row, 8).Value = line.Debit;
                operations.Cell(row, 9).Value = line.Credit;
                operations.Cell(row, 10).Value = line.Tiers;
                row++;
            }
        // The row counter ends one past the last row, so row - 2 is the number of lines written
        // across all operations.
        Finish(operations, row - 2, 10, 8, 9);

        IXLWorksheet journal = Sheet(workbook, "Journal", "Journal", "Date", "N° écriture", "N° pièce",
            "Compte", "Libellé du compte", "Libellé", "Débit", "Crédit", "Tiers");
        row = 2;
        foreach (EntryLineRow line in dossier.Journal)
        {
            journal.Cell(row, 1).Value = line.Journal;
            journal.Cell(row, 2).Value = line.Date.Date;
            journal.Cell(row, 3).Value = line.NumeroEcriture;
            journal.Cell(row, 4).Value = line.Piece;
            journal.Cell(row, 5).SetValue(line.Compte);
            journal.Cell(row, 6).Value = line.LibelleCompte;
            journal.Cell(row, 7).Value = line.Libelle;
            journal.Cell(row, 8).Value = line.Debit;
            journal.Cell(row, 9).Value = line.Credit;
            journal.Cell(row, 10).Value = line.Tiers;
            row++;
        }
        // Only the journal and ledger sheets have date columns; the operations sheet has none.
        journal.Column(2).Style.DateFormat.Format = "dd/mm/yyyy";
        Finish(journal, dossier.Journal.Count, 10, 8, 9);

        IXLWorksheet grandLivre = Sheet(workbook, "Grand livre", "Compte", "Libellé du compte", "Date",
            "N° écriture", "Libellé", "Débit", "Crédit", "Solde cumulé");
        row = 2;
        // One block per account and label pair, in ordinal account-number order, like the balance.
        foreach (IGrouping<(string Compte, string Libelle), EntryLineRow> group in
                 dossier.Journal.GroupBy(l => (l.Compte, l.LibelleCompte)).OrderBy(g => g.Key.Compte, StringComparer.Ordinal))
        {
            // The running balance restarts for each account.
            decimal running = 0m;
            // Within an account, lines follow date then entry identifier.
            foreach (EntryLineRow line in group.OrderBy(l => l.Date).ThenBy(l => l.EntryId))
            {
                // Debit adds and credit subtracts: 2000000 debited then 500000 credited leaves
                // 1500000.
                running += line.Debit - line.Credit;
                grandLivre.Cell(row, 1).SetValue(group.Key.Compte);
                grandLivre.Cell(row, 2).Value = group.Key.Libelle;
                grandLivre.Cell(row, 3).Value = line.Date.Date;
                grandLivre.Cell(row, 4).Value = line.NumeroEcriture;
                grandLivre.Cell(row, 5).Value = line.Libelle;
                grandLivre.Cell(row, 6).Value = line.Debit;
                grandLivre.Cell(row, 7).Value = line.Credit;
                grandLivre.Cell(row, 8).Value = running;
                row++;
            }
        }
        grandLivre.Column(3).Style.DateFormat.Format = "dd/mm/yyyy";
        // Debit, credit and the running balance are columns 6 to 8.
        Finish(grandLivre, row - 2, 8, 6, 7, 8);

        IXLWorksheet balance = Sheet(workbook, "Balance", "Compte", "Libellé", "Total débit", "Total crédit",
            "Solde débiteur", "Solde créditeur");
        row = 2;
        foreach (BalanceRow b in dossier.Balance)
        {
            balance.Cell(row, 1).SetValue(b.Compte);
            balance.Cell(row, 2).Value = b.Libelle;
            balance.Cell(row, 3).Value = b.Debit;
            balance.Cell(row, 4).Value = b.Credit;
            balance.Cell(row, 5).Value = b.SoldeDebiteur;
            balance.Cell(row, 6).Value = b.SoldeCrediteur;
            row++;
        }
        Finish(balance, dossier.Balance.Count, 6, 3, 4, 5, 6);

        // The four statements share a two-column layout.
        foreach ((string Sheet, List<StatementLine> Lines) statement in new[]
                 { ("Compte de résultat", dossier.IncomeStatement), ("Bilan - actif", dossier.Assets),
                   ("Bilan - passif", dossier.Liabilities), ("TVA", dossier.Vat) })
        {
            IXLWorksheet sheet = Sheet(workbook, statement.Sheet, "Rubrique", "Montant");
            row = 2;
            foreach (StatementLine line in statement.Lines)
            {
                sheet.Cell(row, 1).Value = line.Libelle;
                sheet.Cell(row, 2).Value = line.Montant;
                // Subtotal and total lines are bolded.
                if (line.Total) sheet.Row(row).Style.Font.Bold = true;
                row++;
            }
            // Zero rows are passed, so no autofilter is set and column widths fit the header row
            // only.
            Finish(sheet, 0, 2, 2);
        }

        // Applied after every sheet is filled and before saving, as in the accountant export.
        FormationMark.Apply(workbook);
        SpreadsheetSafety.NeutralizeFormulas(workbook);
        workbook.SaveAs(dossier.ExcelPath);
    }

    #endregion
}
