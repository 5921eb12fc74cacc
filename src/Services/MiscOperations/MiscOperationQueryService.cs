/*
 * Builds the miscellaneous-operations screen by loading native operations and historical expenses
 * for a date window, mapping both to one row shape, then merging and sorting them in memory.
 * Filters, text search, tab counts and totals run over that merged list. GetDetailAsync uses a
 * row's IsLegacy flag to re-read the right table, then adds journal lines, reversals and audit
 * history. Other methods write attachment data to a temporary file, suggest payee names, and
 * generate, list, update or delete recurrences. Every method opens its own AppDbContext and
 * disposes it before returning, so calls share no tracked state.
 */
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.MiscOperations;

/// <summary>
/// Lecture de la liste des opérations diverses et assemblage du panneau de détail.
/// La liste réunit les <see cref="MiscOperation"/> et les <see cref="Expense"/>
/// historiques (en lecture seule), fusionnées en mémoire puis triées par date et
/// numéro : périodes, filtres et recherche textuelle s'appliquent aux deux.
/// </summary>
public static class MiscOperationQueryService
{
    /// <summary>
    /// The filter criteria run before counting, so the tab counts reflect the filters but not the
    /// selected tab. The tab only narrows Rows. For example, if 10 rows pass the filter and 3 are
    /// expenses, choosing the "Depense" tab returns 3 rows while TabCounts["Toutes"] stays at 10.
    /// </summary>
    public static async Task<MiscOperationListResult> GetListAsync(MiscOperationFilter filter)
    {
        await using var db = new AppDbContext();
        var rows = (await LoadRowsAsync(db, filter.Start, filter.End))
            .Where(r => Matches(r, filter)).ToList();

        var result = new MiscOperationListResult
        {
            TabCounts = new Dictionary<string, int>
            {
                ["Toutes"] = rows.Count,
                ["Depense"] = rows.Count(r => r.Type == "Depense"),
                ["Recette"] = rows.Count(r => r.Type == "Recette"),
                ["Virement"] = rows.Count(r => r.Type == "Virement"),
                ["Ecriture"] = rows.Count(r => r.Type == "Ecriture"),
                ["Brouillons"] = rows.Count(r => r.IsDraft),
            },
        };
        // Incoming and outgoing totals only include rows whose IsValidated is true. Transfers and
        // "Ecriture" rows count in neither total.
        var out_ = rows.Where(r => r.IsValidated && r.Type == "Depense").ToList();
        var in_ = rows.Where(r => r.IsValidated && r.Type == "Recette").ToList();
        result.Sorties = out_.Sum(r => r.Montant);
        result.SortiesCount = out_.Count;
        result.Entrees = in_.Sum(r => r.Montant);
        result.EntreesCount = in_.Count;
        result.Brouillons = rows.Count(r => r.IsDraft);
        // Rows missing a supporting document are counted only among validated rows, and transfers
        // are left out of this count.
        result.SansPiece = rows.Count(r => r.IsValidated && r.Type != "Virement" && !r.HasAttachment);
        // Any tab value other than "Toutes" or "Brouillons" is compared with the row type. An
        // unrecognised tab name therefore produces an empty Rows list while the counts above are
        // still filled.
        result.Rows = rows.Where(r => filter.Tab switch
        {
            "Toutes" => true,
            "Brouillons" => r.IsDraft,
            _ => r.Type == filter.Tab,
        }).ToList();
        return result;
    }

    /// <summary>
    /// Each criterion applies only when it is set; a null, empty or whitespace value in the filter
    /// imposes no constraint. A row is rejected at the first criterion it fails.
    /// </summary>
    private static bool Matches(MiscOperationRow r, MiscOperationFilter f)
    {
        if (!string.IsNullOrEmpty(f.Statut) && r.Statut != f.Statut)
            return false;
        if (f.TreasuryAccountId is { } t && r.TreasuryAccountId != t)
            return false;
        if (f.NatureId is { } n && r.NatureId != n)
            return false;
        if (f.WithAttachment is { } wa && r.HasAttachment != wa)
            return false;
        if (!string.IsNullOrWhiteSpace(f.Search))
        {
            var needle = MiscOperationNatureService.Normalize(f.Search);
            // The digits are pulled out of the search text so that an amount typed with separators
            // still matches. The amount is rounded to a whole number and formatted with the
            // invariant culture, so it has no group separators. For example, searching "12 500"
            // gives digits "12500", which matches an amount of 12500.4. A short number such as
            // "25" also matches 1250.
            var digits = new string(f.Search.Where(char.IsDigit).ToArray());
            var amountHit = digits.Length > 0
                && Math.Round(r.Montant).ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(digits, StringComparison.Ordinal);
            var haystack = MiscOperationNatureService.Normalize(
                $"{r.Numero} {r.Libelle} {r.NatureLibelle} {r.TiersNom} {r.References}");
            // A row is kept when either the normalised text search or the amount digit search
            // matches. The whole search string must appear in the text, so "loyer 12" only matches
            // on text if that exact sequence appears, but it can still match any amount containing
            // 12.
            if (!haystack.Contains(needle, StringComparison.Ordinal) && !amountHit)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The date window is half-open, from start.Date up to midnight after end.Date. An end value at
    /// 14:00 on some day therefore still includes the whole of that day. The bounds are only added
    /// to the queries when given, so the MinValue and MaxValue defaults are never sent to the
    /// database.
    /// </summary>
    private static async Task<List<MiscOperationRow>> LoadRowsAsync(AppDbContext db, DateTime? start, DateTime? end)
    {
        var d1 = start?.Date ?? DateTime.MinValue;
        var d2 = end?.Date.AddDays(1) ?? DateTime.MaxValue;

        // Opérations natives.
        var opsQuery = db.MiscOperations.AsNoTracking()
            .Include(o => o.Nature)
            .Include(o => o.TreasuryAccount)
            .Include(o => o.DestinationAccount)
            .AsQueryable();
        if (start is not null) opsQuery = opsQuery.Where(o => o.Date >= d1);
        if (end is not null) opsQuery = opsQuery.Where(o => o.Date < d2);
        var ops = await opsQuery.ToListAsync();
        // Attachment presence comes from one query returning only distinct operation ids, held in
        // a set, rather than loading each operation's attachment data.
        var opIds = ops.Select(o => o.Id).ToList();
        var withAttachment = (await db.MiscOperationAttachments.AsNoTracking()
                .Where(a => opIds.Contains(a.OperationId)).Select(a => a.OperationId).Distinct()
                .ToListAsync()).ToHashSet();
        // Operations with a deferred payment method show "Dette fournisseur" instead of a treasury
        // account label, because no account has been paid yet.
        var rows = ops.Select(o => new MiscOperationRow
        {
            Id = o.Id,
            Numero = o.NumeroDisplay,
            Date = o.Date,
            Type = o.Type,
            Statut = o.Statut,
            Libelle = o.Libelle,
            NatureId = o.NatureId,
            NatureLibelle = o.Nature?.Libelle,
            TiersNom = o.TiersNom,
            ModePaiement = o.ModePaiement,
            TreasuryAccountId = o.TreasuryAccountId,
            TreasuryLibelle = MiscPaymentMethod.IsDeferred(o.ModePaiement) ? "Dette fournisseur"
                : o.TreasuryAccount?.Libelle,
            DestinationLibelle = o.DestinationAccount?.Libelle,
            References = o.ReferencePiece + " " + o.ReferencePaiement,
            Montant = o.MontantTTC,
            HasAttachment = withAttachment.Contains(o.Id),
            RecurrenceId = o.RecurrenceId,
            IsRecurringDraft = o.GenereeParRecurrence && o.Statut == "Brouillon",
        }).ToList();

        // Dépenses historiques (lecture seule).
        var expQuery = db.Expenses.AsNoTracking()
            .Include(e => e.Category).Include(e => e.Supplier).Include(e => e.TreasuryAccount)
            .AsQueryable();
        if (start is not null) expQuery = expQuery.Where(e => e.Date >= d1);
        if (end is not null) expQuery = expQuery.Where(e => e.Date < d2);
        var exps = await expQuery.ToListAsync();
        // Historical expenses are mapped onto the same row shape as native operations and flagged
        // IsLegacy. Ids can coincide between the two tables, so that flag is what tells them
        // apart.
        if (exps.Count > 0)
        {
            // Rapprochement par rubrique-nature (LegacyCategoryId).
            var natures = (await db.OperationNatures.AsNoTracking()
                    .Where(n => n.LegacyCategoryId != null).ToListAsync())
                .GroupBy(n => n.LegacyCategoryId!.Value)
                .ToDictionary(g => g.Key, g => g.First());
            // Cash-paid expenses are shown against the account whose Numero equals the configured
            // CompteCaisse. If no such account exists, their account id and label are null.
            var settings = await AccountingService.GetSettingsAsync(db);
            var cat = await db.Accounts.AsNoTracking()
                .FirstOrDefaultAsync(a => a.Numero == settings.CompteCaisse);
            foreach (var e in exps)
            {
                // When no nature maps to the expense category, nat stays null. The row then falls
                // back to the category label and has no NatureId, so a nature filter never matches
                // it.
                natures.TryGetValue(e.CategoryId, out var nat);
                var cash = e.ModeReglement == "Espèces";
                rows.Add(new MiscOperationRow
                {
                    Id = e.Id,
                    IsLegacy = true,
                    Numero = e.Numero,
                    Date = e.Date,
                    Type = "Depense",
                    Statut = e.Statut == "Annulee" ? "Annulee" : "Validee",
                    Libelle = e.Libelle,
                    NatureId = nat?.Id,
                    NatureLibelle = nat?.Libelle ?? e.Category?.Libelle,
                    TiersNom = e.Supplier?.Name ?? e.NomBeneficiaire,
                    ModePaiement = e.ModeReglement == "APayer" ? "À payer" : e.ModeReglement,
                    TreasuryAccountId = cash ? cat?.Id : e.TreasuryAccountId,
                    TreasuryLibelle = e.ModeReglement == "APayer" ? "Dette fournisseur"
                        : cash ? cat?.Libelle : e.TreasuryAccount?.Libelle,
                    References = e.NumeroPiece + " " + e.Reference,
                    Montant = e.MontantTTC,
                    HasAttachment = !string.IsNullOrWhiteSpace(e.PieceJustificative),
                });
            }
        }

        // Rows are ordered newest first, then by number descending using an ordinal comparison.
        // With equal dates, "OD-9" comes before "OD-10" because the character '9' sorts above '1'.
        return rows.OrderByDescending(r => r.Date).ThenByDescending(r => r.Numero,
            StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Loads one operation untracked with its lines, attachments and nature, or null when the id
    /// does not exist.
    /// </summary>
    public static async Task<MiscOperation?> GetOperationAsync(int id)
    {
        await using var db = new AppDbContext();
        return await db.MiscOperations.AsNoTracking()
            .Include(o => o.Lines).Include(o => o.Attachments).Include(o => o.Nature)
            .FirstOrDefaultAsync(o => o.Id == id);
    }

    /// <summary>
    /// Assemble le détail (pièces jointes, écritures, audit) d'une ligne du panneau.
    /// </summary>
    public static async Task<MiscOperationDetail> GetDetailAsync(MiscOperationRow row)
    {
        // Builds the detail panel from a fresh read of the record, so the row passed in only
        // supplies the id, the IsLegacy flag and the Row field of the result.
        await using var db = new AppDbContext();
        var d = new MiscOperationDetail { Row = row };
        // All user names are loaded once into a dictionary. Who returns "—" for a null id or an id
        // not found in it.
        var users = await db.Users.AsNoTracking()
            .Select(u => new { u.Id, u.Nom })
            .ToDictionaryAsync(u => u.Id, u => u.Nom);
        string Who(int? id) => id is { } v && users.TryGetValue(v, out var n) ? n : "—";
        List<int> entryIds;
        string entityType, key;

        // Historical and native rows live in different tables with independent ids. The branch
        // also sets the audit entity type and the journal entry ids that the shared code after it
        // relies on.
        if (row.IsLegacy)
        {
            var e = await db.Expenses.AsNoTracking()
                .Include(x => x.Category).ThenInclude(c => c!.Account)
                .Include(x => x.Supplier).Include(x => x.TreasuryAccount)
                .FirstOrDefaultAsync(x => x.Id == row.Id);
            // If the expense no longer exists, null is returned, so callers must check the result.
            if (e is null) return null!;
            d.Description = e.Notes;
            d.Fields.Add(new MiscDetailField { Label = "Origine", Value = "Saisie avec l'ancien formulaire « Nouvelle dépense »" });
            d.Fields.Add(new MiscDetailField { Label = "Catégorie", Value = e.Category?.DisplayText ?? "—" });
            d.Fields.Add(new MiscDetailField { Label = "Bénéficiaire", Value = e.BeneficiaireDisplay });
            d.Fields.Add(new MiscDetailField { Label = "Pièce", Value = string.IsNullOrWhiteSpace(e.NumeroPiece) ? "—" : e.NumeroPiece });
            d.Fields.Add(new MiscDetailField { Label = "Montants", Value = $"HT {e.FormattedHT} · TVA {e.FormattedTVA} · TTC {e.FormattedTTC}" });
            d.Fields.Add(new MiscDetailField
            {
                Label = "Règlement",
                Value = e.ModeDisplay + (e.TreasuryAccount != null ? " · " + e.TreasuryAccount.Libelle : string.Empty)
                    + (string.IsNullOrWhiteSpace(e.Reference) ? string.Empty : " · réf. " + e.Reference),
            });
            d.Fields.Add(new MiscDetailField { Label = "Statut d'origine", Value = e.StatutDisplay });
            d.Fields.Add(new MiscDetailField { Label = "Saisie par", Value = Who(e.UserId) });
            if (!string.IsNullOrWhiteSpace(e.PieceJustificative))
            {
                d.Attachments.Add(new MiscDetailAttachment
                {
                    FileName = Path.GetFileName(e.PieceJustificative),
                    Info = File.Exists(e.PieceJustificative) ? "Fichier du dossier des justificatifs" : "Fichier introuvable sur cet ordinateur",
                    LegacyPath = e.PieceJustificative,
                });
            }
            // Journal entries for a historical expense are found through their SourceType and
            // SourceId link, not through ids stored on the expense.
            entryIds = await db.JournalEntries.AsNoTracking()
                .Where(j => j.SourceType == "Expense" && j.SourceId == e.Id)
                .Select(j => j.Id).ToListAsync();
            entityType = "Expense";
            // The audit key is the id formatted with the invariant culture, matching the EntityId
            // string used when audit entries are written.
            key = row.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            var o = await db.MiscOperations.AsNoTracking()
                .Include(x => x.Lines).ThenInclude(l => l.Account)
                .Include(x => x.Nature).Include(x => x.Account)
                .Include(x => x.TreasuryAccount).Include(x => x.DestinationAccount)
                .Include(x => x.Attachments)
                .FirstOrDefaultAsync(x => x.Id == row.Id);
            if (o is null) return null!;
            d.Description = o.Description;
            d.Fields.Add(new MiscDetailField { Label = "Type", Value = o.TypeDisplay });
            // The fields depend on the type: expenses and receipts show amounts, payment and
            // payee; transfers show both accounts; any other type is shown as a general journal
            // entry with a total.
            if (o.Type is "Depense" or "Recette")
            {
                d.Fields.Add(new MiscDetailField { Label = "Nature", Value = o.Nature?.Libelle ?? "—" });
                d.Fields.Add(new MiscDetailField { Label = "Compte", Value = o.Account?.DisplayCodeAndName ?? "—" });
                d.Fields.Add(new MiscDetailField
                {
                    Label = "Montants",
                    Value = $"HT {AppConfig.FormatAmount(o.MontantHT)} · TVA {AppConfig.FormatAmount(o.MontantTVA)}"
                        + (o.Exonere ? " (exonéré)" : string.Empty) + $" · TTC {AppConfig.FormatAmount(o.MontantTTC)}",
                });
                if (MiscPaymentMethod.IsDeferred(o.ModePaiement))
                {
                    d.Fields.Add(new MiscDetailField { Label = "Paiement", Value = "À payer (dette fournisseur)" });
                    d.Fields.Add(new MiscDetailField { Label = "Échéance", Value = AppConfig.FormatDate(o.DateEcheance ?? o.Date) });
                    // The supplier debt is looked up only for validated operations, found through
                    // its SourceType and SourceId link.
                    if (o.IsValidated)
                    {
                        var debt = await db.SupplierDebts.AsNoTracking()
                            .FirstOrDefaultAsync(x => x.SourceType == "MiscOperation" && x.SourceId == o.Id);
                        if (debt is not null)
                            d.Fields.Add(new MiscDetailField
                            {
                                Label = "Suivi règlement",
                                Value = debt.Reste > 0
                                    ? debt.Statut + " · reste dû " + debt.FormattedReste
                                    : "Payée (soldée)",
                            });
                    }
                }
                else
                    d.Fields.Add(new MiscDetailField
                    {
                        Label = "Paiement",
                        Value = o.ModePaiement + " · " + (o.TreasuryAccount?.Libelle ?? "—")
                            + (string.IsNullOrWhiteSpace(o.ReferencePaiement) ? string.Empty : " · réf. " + o.ReferencePaiement),
                    });
                d.Fields.Add(new MiscDetailField { Label = "Tiers", Value = string.IsNullOrWhiteSpace(o.TiersNom) ? "—" : o.TiersNom + " (" + o.TiersType + ")" });
            }
            else if (o.Type == "Virement")
            {
                d.Fields.Add(new MiscDetailField { Label = "De", Value = o.TreasuryAccount?.DisplayCodeAndName ?? "—" });
                d.Fields.Add(new MiscDetailField { Label = "Vers", Value = o.DestinationAccount?.DisplayCodeAndName ?? "—" });
                d.Fields.Add(new MiscDetailField { Label = "Montant", Value = AppConfig.FormatAmount(o.MontantTTC) });
                if (!string.IsNullOrWhiteSpace(o.ReferencePaiement))
                    d.Fields.Add(new MiscDetailField { Label = "Référence", Value = o.ReferencePaiement });
            }
            else
            {
                d.Fields.Add(new MiscDetailField { Label = "Journal", Value = "OD — Opérations diverses" });
                d.Fields.Add(new MiscDetailField { Label = "Total", Value = AppConfig.FormatAmount(o.MontantTTC) });
            }
            d.Fields.Add(new MiscDetailField { Label = "Référence de la pièce", Value = string.IsNullOrWhiteSpace(o.ReferencePiece) ? "—" : o.ReferencePiece });
            d.Fields.Add(new MiscDetailField { Label = "Créée", Value = AppConfig.FormatDateTime(o.DateCreation) + " par " + Who(o.CreeParUserId) });
            if (o.DateValidation is { } v)
                d.Fields.Add(new MiscDetailField { Label = "Validée", Value = AppConfig.FormatDateTime(v) + " par " + Who(o.ValideParUserId) });
            if (o.RecurrenceId is not null)
                d.Fields.Add(new MiscDetailField
                {
                    Label = "Répétition",
                    Value = o.GenereeParRecurrence ? "Brouillon créé automatiquement à l'échéance" : "Opération d'origine d'une répétition",
                });
            // Attachments are listed by date added. Those flagged IsPendingDownload are labelled
            // as waiting for the next synchronisation, and ExtractAttachmentAsync returns null for
            // them.
            foreach (var a in o.Attachments.OrderBy(a => a.DateAjout))
                d.Attachments.Add(new MiscDetailAttachment
                {
                    Id = a.Id,
                    FileName = a.FileName,
                    Info = a.IsPendingDownload
                        ? a.TailleDisplay + " · reçue d'un autre poste, téléchargement à la prochaine synchronisation"
                        : a.TailleDisplay + " · ajoutée le " + a.DateDisplay,
                });
            if (o.IsCancelled)
                d.CancellationText = "Annulée le " + (o.DateAnnulation is { } c ? AppConfig.FormatDateTime(c) : "—")
                    + " par " + Who(o.AnnuleParUserId) + " : " + o.MotifAnnulation;
            // Up to four linked entry ids are collected: the entries and their reversals. Unset
            // ones are dropped, so the list can be empty.
            entryIds = new[] { o.JournalEntryId, o.SecondJournalEntryId, o.ReversalEntryId, o.SecondReversalEntryId }
                .Where(i => i.HasValue).Select(i => i!.Value).ToList();
            entityType = "MiscOperation";
            key = row.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (entryIds.Count > 0)
        {
            // The query also pulls entries whose ContrePasseDeId points at a collected id.
            // Reversals that are linked only from their own side still appear, and everything is
            // shown in id order.
            var entries = await db.JournalEntries.AsNoTracking()
                .Include(j => j.Lines).ThenInclude(l => l.Account)
                .Where(j => entryIds.Contains(j.Id) || (j.ContrePasseDeId != null && entryIds.Contains(j.ContrePasseDeId.Value)))
                .OrderBy(j => j.Id).ToListAsync();
            foreach (var entry in entries)
            {
                // Debit lines come first within each entry, and ties keep id order, so the display
                // has a stable order.
                foreach (var line in entry.Lines.OrderByDescending(l => l.Debit).ThenBy(l => l.Id))
                    d.EntryLines.Add(new MiscDetailEntryLine
                    {
                        Entry = entry.Numero + " du " + AppConfig.FormatDate(entry.Date),
                        Journal = entry.JournalCode,
                        Compte = line.AccountDisplay,
                        Libelle = line.Libelle,
                        Debit = line.Debit,
                        Credit = line.Credit,
                    });
            }
            // Any loaded entry that reverses another one is listed in the reversal text by number
            // and date.
            var reversals = entries.Where(j => j.ContrePasseDeId != null).ToList();
            if (reversals.Count > 0)
                d.ReversalText = "Extourne : " + string.Join(", ", reversals.Select(r => r.Numero + " du " + AppConfig.FormatDate(r.Date)));
        }

        // History is matched on entity type and the invariant-culture id string, in insertion
        // order by id.
        var audit = await db.AuditLogs.AsNoTracking()
            .Where(a => a.EntityType == entityType && a.EntityId == key)
            .OrderBy(a => a.Id).ToListAsync();
        foreach (var a in audit)
            d.History.Add(new MiscDetailAudit { Date = a.FormattedDate, User = a.UserNom, Resume = a.Resume });
        return d;
    }

    /// <summary>
    /// Renvoie le chemin du fichier d'une pièce jointe, ou null s'il n'est pas disponible.
    /// Les pièces natives sont extraites dans un répertoire temporaire ; les pièces
    /// des dépenses historiques pointent déjà vers le dossier des justificatifs.
    /// </summary>
    public static async Task<string?> ExtractAttachmentAsync(MiscDetailAttachment attachment)
    {
        // A historical attachment is opened in place from its stored path, and only if the file
        // still exists.
        if (attachment.LegacyPath is not null)
            return File.Exists(attachment.LegacyPath) ? attachment.LegacyPath : null;
        await using var db = new AppDbContext();
        var a = await db.MiscOperationAttachments.AsNoTracking().FirstOrDefaultAsync(x => x.Id == attachment.Id);
        // A missing record or an attachment still marked as pending download yields null, because
        // there is no local data to write.
        if (a is null || a.IsPendingDownload) return null;
        var dir = Path.Combine(Path.GetTempPath(), "MonGestionnairePro_PiecesJointes");
        Directory.CreateDirectory(dir);
        // Characters the platform rejects in file names become '_', and the attachment id is used
        // as a prefix. This lets same-named files from different attachments sit side by side; for
        // example, id 7 with "a/b.pdf" becomes "7_a_b.pdf".
        var safe = string.Concat(a.FileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var path = Path.Combine(dir, $"{a.Id}_{safe}");
        // Any file already at that path, such as one from an earlier opening of the same
        // attachment, is overwritten.
        await File.WriteAllBytesAsync(path, a.Data);
        return path;
    }

    /// <summary>Suggestions d'auto-complétion du champ bénéficiaire.</summary>
    public async static Task<List<TiersSuggestion>> SearchTiersAsync(string type, string text)
    {
        // The candidate list depends on the payee type. An unrecognised type starts empty but
        // still receives the free-text names already used with that TiersType.
        await using var db = new AppDbContext();
        List<TiersSuggestion> names = type switch
        {
            "Client" => (await db.Customers.AsNoTracking().Where(c => c.Actif)
                .Select(c => new { c.Nom, c.Id }).ToListAsync()).Select(c => new TiersSuggestion(c.Nom, c.Id)).ToList(),
            "Fournisseur" => (await db.Suppliers.AsNoTracking().Where(s => !s.IsArchived)
                .Select(s => new { s.Name, s.Id }).ToListAsync()).Select(s => new TiersSuggestion(s.Name, s.Id)).ToList(),
            "Employé" => (await db.Users.AsNoTracking().Where(u => u.Actif).Select(u => u.Nom).ToListAsync())
                .Select(n => new TiersSuggestion(n, null)).ToList(),
            "Banque" => (await db.Accounts.AsNoTracking()
                .Where(a => a.Actif && a.Type == "Banque").Select(a => a.Libelle).ToListAsync())
                .Select(n => new TiersSuggestion(n, null)).ToList(),
            _ => new List<TiersSuggestion>(),
        };
        // Noms libres déjà utilisés (champ libre des opérations).
        var utilises = await db.MiscOperations.AsNoTracking()
            .Where(o => o.TiersType == type && o.TiersNom != null)
            .Select(o => o.TiersNom!).Distinct().ToListAsync();
        // Free-text names are added only when no candidate has the same name, ignoring case, so a
        // customer and an identical typed name give a single suggestion.
        foreach (var n in utilises)
            if (!names.Any(s => string.Equals(s.Nom, n, StringComparison.OrdinalIgnoreCase)))
                names.Add(new TiersSuggestion(n, null));
        // An empty normalised query matches every candidate. Results are sorted by name in the
        // current culture, ignoring case, and capped at 12.
        var q = MiscOperationNatureService.Normalize(text);
        return names.Where(s => q.Length == 0 || MiscOperationNatureService.Normalize(s.Nom).Contains(q, StringComparison.Ordinal))
            .OrderBy(s => s.Nom, StringComparer.CurrentCultureIgnoreCase).Take(12).ToList();
    }

    /// <summary>
    /// Id is null for suggestions not tied to a customer or supplier record, such as employees,
    /// bank accounts and free-text names.
    /// </summary>
    public sealed record TiersSuggestion(string Nom, int? Id);

    /// <summary>
    /// Génère les brouillons des répétitions arrivées à échéance : le retard est
    /// comblé dans la limite de 12 échéances par répétition. Brouillons uniquement :
    /// la validation reste humaine.
    /// </summary>
    public static async Task<int> ProcessDueRecurrencesAsync()
    {
        // Counts the drafts created in this call, including those saved before an error stopped
        // the run.
        var created = 0;
        try
        {
            await using var db = new AppDbContext();
            var today = DateTime.Today;
            var due = await db.RecurringOperations
                .Where(r => r.Actif && r.ProchaineEcheance <= today).ToListAsync();
            foreach (var rec in due)
            {
                // The guard limits each recurrence to 12 drafts per call. For example, a monthly
                // recurrence 15 periods behind gets 12 drafts now; its next due date is still in
                // the past, so a later call creates the remaining 3.
                var guard = 0;
                while (rec.Actif && rec.ProchaineEcheance <= today && guard++ < 12)
                {
                    // The end date is checked before each draft is created. A due date after
                    // DateFin deactivates the recurrence and creates nothing.
                    if (rec.DateFin is not null && rec.ProchaineEcheance.Date > rec.DateFin.Value.Date)
                    {
                        rec.Actif = false;
                        break;
                    }
                    var op = new MiscOperation
                    {
                        Type = rec.Type,
                        Statut = "Brouillon",
                        Date = rec.ProchaineEcheance.Date,
                        Libelle = rec.Libelle,
                        Description = rec.Description,
                        NatureId = rec.NatureId,
                        AccountId = rec.AccountId,
                        MontantTTC = rec.MontantTTC,
                        TauxTVA = rec.TauxTVA,
                        Exonere = rec.Exonere,
                        TvaApplicable = rec.TvaApplicable,
                        ModePaiement = rec.ModePaiement,
                        TreasuryAccountId = rec.TreasuryAccountId,
                        DestinationAccountId = rec.DestinationAccountId,
                        DateEcheance = rec.Type == "Depense" && MiscPaymentMethod.IsDeferred(rec.ModePaiement)
                            ? rec.ProchaineEcheance.Date : null,
                        TiersType = rec.TiersType,
                        TiersId = rec.TiersId,
                        TiersNom = rec.TiersNom,
                        RecurrenceId = rec.Id,
                        GenereeParRecurrence = true,
                        CreeParUserId = rec.CreeParUserId,
                        DateCreation = DateTime.Now,
                    };
                    // VAT is split out only for expenses and receipts. Transfers and other types
                    // keep the pre-tax amount equal to the total, with zero VAT.
                    var (ht, tva) = MiscOperationService.ComputeAmounts(op.MontantTTC, op.TauxTVA, op.TvaApplicable, op.Exonere);
                    op.MontantHT = op.Type is "Depense" or "Recette" ? ht : op.MontantTTC;
                    op.MontantTVA = op.Type is "Depense" or "Recette" ? tva : 0m;
                    db.MiscOperations.Add(op);
                    // Saving each draft before logging gives op.Id its database value for the
                    // audit entry. The same save also writes the recurrence changes made in the
                    // previous iteration.
                    await db.SaveChangesAsync();
                    AuditService.Log("Comptabilite", "OperationCreee",
                        $"Brouillon « {op.Libelle} » ({AppConfig.FormatAmount(op.MontantTTC)}) créé par la répétition {rec.Frequence.ToLowerInvariant()} (échéance du {AppConfig.FormatDate(op.Date)}).",
                        "MiscOperation", op.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        null, null, db);
                    created++;
                    rec.DerniereGeneration = DateTime.Now;
                    // The next due date advances after every draft. The recurrence is switched off
                    // as soon as that date passes DateFin, which ends the loop.
                    rec.ProchaineEcheance = MiscOperationService.NextDueDate(rec.ProchaineEcheance, rec.Frequence, rec.JourDuMois);
                    if (rec.DateFin is not null && rec.ProchaineEcheance.Date > rec.DateFin.Value.Date)
                        rec.Actif = false;
                }
                // This save writes the final date advance or deactivation made in the last
                // iteration, which the per-draft save did not include.
                await db.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the caller still receives the number of drafts
            // created before the failure.
            LoggerService.LogException(ex, "MiscOperationQueryService.ProcessDueRecurrencesAsync");
        }
        // Change listeners are notified only when at least one draft was created.
        if (created > 0)
            MiscOperationService.NotifyChanged();
        return created;
    }

    /// <summary>Brouillons générés par une répétition, en attente de confirmation humaine.</summary>
    public static async Task<int> CountRecurringDraftsAsync()
    {
        // Any error is logged and reported as zero drafts.
        try
        {
            await using var db = new AppDbContext();
            return await db.MiscOperations.AsNoTracking()
                .CountAsync(o => o.Statut == "Brouillon" && o.GenereeParRecurrence);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "MiscOperationQueryService.CountRecurringDraftsAsync");
            return 0;
        }
    }

    public static async Task<List<RecurringOperation>> GetRecurrencesAsync()
    {
        await using var db = new AppDbContext();
        var all = await db.RecurringOperations.AsNoTracking()
            .Include(r => r.Nature).Include(r => r.TreasuryAccount).ToListAsync();
        // Active recurrences come first, because true sorts above false when descending, and
        // within each group the earliest due date comes first.
        return all.OrderByDescending(r => r.Actif).ThenBy(r => r.ProchaineEcheance).ToList();
    }

    public static async Task UpdateRecurrenceAsync(int id, bool actif, decimal montant, DateTime? dateFin, User? user)
    {
        // Permission and amount checks run before the database is opened, so a refused or invalid
        // request touches nothing.
        if (!MiscOperationService.CanUse(user))
            throw new UnauthorizedAccessException("Seuls l'administrateur et le comptable gèrent les répétitions.");
        if (montant <= 0)
            throw new InvalidOperationException("Le montant doit être supérieur à zéro.");
        await using var db = new AppDbContext();
        var rec = await db.RecurringOperations.FirstOrDefaultAsync(r => r.Id == id)
            ?? throw new InvalidOperationException("Répétition introuvable.");
        // An end date earlier than the recurrence start is rejected. Only the date part is
        // compared, so an end on the start day is accepted.
        if (dateFin is not null && dateFin.Value.Date < rec.DateDebut.Date)
            throw new InvalidOperationException("La date de fin précède le début de la répétition.");
        // The previous values are captured before they are changed, so the audit entry can record
        // both the old and the new state.
        var before = new { rec.Actif, rec.MontantTTC, rec.DateFin };
        rec.Actif = actif;
        // The amount is rounded to a whole number with the default banker's rounding, so 12.5
        // becomes 12 and 13.5 becomes 14.
        rec.MontantTTC = Math.Round(montant);
        rec.DateFin = dateFin?.Date;
        // When an active recurrence has a due date in the past, the date is recomputed from a
        // point one frequency period before today. Without this, ProcessDueRecurrencesAsync would
        // generate drafts for the missed dates of the stale schedule.
        if (actif && rec.ProchaineEcheance < DateTime.Today)
            rec.ProchaineEcheance = MiscOperationService.NextDueDate(
                DateTime.Today.AddMonths(-RecurrenceFrequency.Months(rec.Frequence)), rec.Frequence, rec.JourDuMois);
        await db.SaveChangesAsync();
        // Synchronisation and the audit entry follow the save, so neither runs if saving fails.
        CloudSync.RequestCatalogSync(false);
        AuditService.Log("Comptabilite", "RecurrenceModifiee",
            $"Répétition « {rec.Libelle} » : {(actif ? "active" : "arrêtée")}, {AppConfig.FormatAmount(rec.MontantTTC)}, fin {rec.DateFinDisplay}.",
            "RecurringOperation", id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            new { before, after = new { actif, rec.MontantTTC, rec.DateFin } }, user, db);
    }

    public static async Task DeleteRecurrenceAsync(int id, User? user)
    {
        if (!MiscOperationService.CanUse(user))
            throw new UnauthorizedAccessException("Seuls l'administrateur et le comptable gèrent les répétitions.");
        await using var db = new AppDbContext();
        var rec = await db.RecurringOperations.FirstOrDefaultAsync(r => r.Id == id)
            ?? throw new InvalidOperationException("Répétition introuvable.");
        // Generated operations are unlinked rather than deleted. Unlinking them and removing the
        // recurrence happen in the same save, so the operations survive the deletion.
        var generees = await db.MiscOperations.Where(o => o.RecurrenceId == id).ToListAsync();
        foreach (var g in generees) g.RecurrenceId = null;
        db.RecurringOperations.Remove(rec);
        await db.SaveChangesAsync();
        CloudSync.RequestCatalogSync(false);
        AuditService.Log("Comptabilite", "RecurrenceSupprimee",
            "Répétition « " + rec.Libelle + " » supprimée (les opérations déjà créées sont conservées).",
            "RecurringOperation", id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            null, user, db);
        MiscOperationService.NotifyChanged();
    }
}
