/*
 * Books miscellaneous operations (expense, receipt, internal transfer between treasury accounts,
 * manual entry) and manages their life as drafts, validated operations and cancelled ones.
 * CheckAsync sorts problems into blocking errors and warnings. UpsertAsync stores the request as a
 * draft. On validation, PlanEntriesAsync turns the request into balanced journal entries, and
 * PostAsync writes them together with cash-register movements. PlanEntriesAsync is the one place
 * where accounting lines are built, so the preview, the checks and posting share its rules.
 * Cancellation keeps the original entries and adds reversing entries and reversed cash movements.
 * The static Changed event tells screens to refresh.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.Services.MiscOperations;

/// <summary>Comptabilisation des opérations diverses (dépense, recette, virement, écriture manuelle).</summary>
public static class MiscOperationService
{
    /// <summary>Type d'opération de provenance (JournalEntry.SourceType) : ces écritures ont leur propre journal « OD ».</summary>
    public const string SourceType = "MiscOperation";

    /// <summary>Origine métier des écritures passées par ce module (JournalEntry.Source).</summary>
    public const string EntrySource = "OperationDiverse";

    /// <summary>Taille maximale d'une pièce jointe (image ou PDF) : 5 Mo.</summary>
    public const long MaxAttachmentBytes = 5L * 1024 * 1024;

    /// <summary>Taux de TVA autorisés (identiques aux dépenses).</summary>
    public static readonly decimal[] TauxTvaAutorises = ExpenseService.TauxTvaAutorises;

    /// <summary>Extensions autorisées pour les pièces jointes.</summary>
    public static readonly string[] AllowedExtensions = { ".pdf", ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" };

    /// <summary>Déclenché après une création/validation/annulation pour que les vues qui affichent les opérations diverses se rafraîchissent.</summary>
    public static event Action? Changed;

    /// <summary>Signale aux écrans abonnés qu'une opération diverse a changé.</summary>
    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>Garde-fou statique du module : l'administrateur est agent comptable, mais une caisse ou un caissier ne peut jamais gérer les opérations diverses.</summary>
    public static bool CanUse(User? user) => user != null && (user.IsAdmin || user.Role == "Comptable");

    /// <summary>
    /// The public write methods below call this before they open a context or run a check, so a
    /// user with any other role gets UnauthorizedAccessException before anything is read or
    /// written. A null user is refused as well.
    /// </summary>
    private static void EnsureCanUse(User? user)
    {
        if (!CanUse(user))
            throw new UnauthorizedAccessException("Seuls l'administrateur et le comptable gèrent les opérations diverses.");
    }

    /// <summary>Type MIME d'après l'extension du fichier.</summary>
    public static string ContentTypeFor(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".gif" => "image/gif",
        _ => "application/octet-stream"
    };

    /// <summary>Lit un fichier choisi par l'utilisateur en pièce jointe (image ou PDF, 5 Mo max).</summary>
    public static MiscAttachmentInput ReadAttachment(string path)
    {
        // The extension is lower-cased so ".PDF" and ".pdf" are treated alike. The whitelist test
        // runs before the disk is touched, so a refused type is never read.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (!AllowedExtensions.Contains(ext))
            throw new InvalidOperationException("Seules les images (JPG, PNG, WEBP, BMP, GIF) et les PDF sont acceptés.");
        // One FileInfo serves the existence test, both size tests and the name shown in messages
        // and stored on the attachment.
        var info = new FileInfo(path);
        if (!info.Exists) throw new InvalidOperationException("Le fichier sélectionné est introuvable.");
        // Size is read from file metadata before ReadAllBytes, so an oversize file is refused
        // without being loaded. The limit is 5 × 1024 × 1024 = 5,242,880 bytes, and the test is
        // strictly greater, so a file of exactly that size is accepted.
        if (info.Length > MaxAttachmentBytes)
            throw new InvalidOperationException($"Le fichier « {info.Name} » dépasse la taille maximale de {MaxAttachmentBytes / 1024 / 1024} Mo.");
        // An empty file would fail the signature test anyway, because no prefix fits in zero
        // bytes, but this check gives a clearer message.
        if (info.Length == 0) throw new InvalidOperationException($"Le fichier « {info.Name} » est vide.");
        // L'extension ne suffit pas : on vérifie l'en-tête (« octets magiques »). Un exécutable renommé en .pdf
        // ou un fichier corrompu serait sinon conservé comme pièce justificative, puisqu'elle est re-sauvegardée
        // telle quelle.
        var data = File.ReadAllBytes(path);
        // Uses the same lower-cased extension as the whitelist, so the content test and the
        // content type set below agree on the format.
        if (!ContentMatchesExtension(ext, data))
            throw new InvalidOperationException($"Le fichier « {info.Name} » n'est pas un véritable {ext.TrimStart('.').ToUpperInvariant()} : il est refusé.");
        // The content type comes from the file name through ContentTypeFor, which maps the same
        // extensions. The bytes returned are exactly the ones checked, and ApplyAttachments later
        // stores and hashes them.
        return new MiscAttachmentInput { FileName = info.Name, ContentType = ContentTypeFor(info.Name), Data = data };
    }

    /// <summary>Vérifie que les premiers octets du fichier correspondent à l'extension déclarée (ex. JPEG pour .jpg).</summary>
    public static bool ContentMatchesExtension(string extension, byte[] data)
    {
        // Local helper that compares the leading bytes one by one. It returns false, instead of
        // indexing past the end, when the data is shorter than the prefix, so a truncated file
        // simply fails to match.
        bool StartsWith(params byte[] prefix) => data.Length >= prefix.Length && prefix.Select((b, i) => data[i] == b).All(x => x);
        // Each supported extension is tested against its format's leading signature. Any other
        // extension yields false, including one outside AllowedExtensions. WEBP needs at least 12
        // bytes because its second marker is read at offsets 8 to 11, after the first four-byte
        // tag and four further bytes.
        return extension.ToLowerInvariant() switch
        {
            ".pdf" => StartsWith((byte)'%', (byte)'P', (byte)'D', (byte)'F'),
            ".jpg" or ".jpeg" => StartsWith(0xFF, 0xD8, 0xFF),
            ".png" => StartsWith(0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A),
            ".gif" => StartsWith((byte)'G', (byte)'I', (byte)'F', (byte)'8'),
            ".bmp" => StartsWith((byte)'B', (byte)'M'),
            ".webp" => data.Length >= 12 && StartsWith((byte)'R', (byte)'I', (byte)'F', (byte)'F')
                       && data[8] == 'W' && data[9] == 'E' && data[10] == 'B' && data[11] == 'P',
            _ => false
        };
    }

    /// <summary>Décompose un montant TTC en HT + TVA : le HT est arrondi d'abord, la TVA en prend le complément.</summary>
    public static (decimal ht, decimal tva) ComputeAmounts(decimal ttc, decimal taux, bool tvaApplicable, bool exonere)
    {
        // TTC is first rounded to whole units, half away from zero (1000.5 becomes 1001). Both
        // results are therefore integral, and HT + TVA equals this rounded TTC on every path.
        ttc = Math.Round(ttc, 0, MidpointRounding.AwayFromZero);
        // No VAT when VAT does not apply, when the line is exempt, or when the rate is zero or
        // negative. In those cases the whole rounded amount is returned as HT and TVA is 0.
        if (!tvaApplicable || exonere || taux <= 0m) return (ttc, 0m);
        // HT is rounded and TVA takes the remainder, so rounding never unbalances an entry. At 18
        // %, 11800 gives 11800 / 1.18 = 10000, so HT 10000 and TVA 1800. 1000 gives 847.46…, so HT
        // 847 and TVA 153.
        var ht = Math.Round(ttc / (1m + taux / 100m), 0, MidpointRounding.AwayFromZero);
        return (ht, ttc - ht);
    }

    /// <summary>
    /// Dit pourquoi un compte appartient à priori à un module spécialisé (vente, achat, stock, trésorerie, client, fournisseur),
    /// ou null s'il reste dans le périmètre des opérations diverses.
    /// </summary>
    public static string? ForbiddenAccountReason(Account account, AccountingSetting settings)
    {
        // A configured root matches by ordinal prefix, so a root "411" refuses 411, 4111 and
        // 41100. A blank or missing setting matches nothing.
        bool IsPrefix(string? root) => !string.IsNullOrWhiteSpace(root) && account.Numero.StartsWith(root!, StringComparison.Ordinal);
        // The rules are tried in order and the first match supplies the message. An account under
        // the customer root is therefore reported as a customer account even if a later rule would
        // also match it.
        if (IsPrefix(settings.CompteClient))
            return $"Le compte {account.Numero} (clients) est géré par le module Clients : utilisez « Encaissement client ».";
        if (IsPrefix(settings.CompteFournisseur))
            return $"Le compte {account.Numero} (fournisseurs) est géré par le module Achats : utilisez « Règlement fournisseur ».";
        // Every class 3 (stock) account is refused, whatever the settings say.
        if (account.Classe == 3)
            return $"Le compte {account.Numero} (stocks) est géré par le module Stock.";
        // Sales and purchase accounts are compared for exact equality, not by prefix, so
        // sub-accounts of these numbers stay usable in this module.
        if (account.Numero == settings.CompteVentes || account.Numero == settings.CompteVentesServices
            || account.Numero == settings.CompteVentesNonStockes)
            return $"Le compte {account.Numero} (ventes) est géré par le module Ventes.";
        if (account.Numero == settings.CompteAchats || account.Numero == settings.CompteAchatsServices
            || account.Numero == settings.CompteAchatsNonStockes)
            return $"Le compte {account.Numero} (achats) est géré par le module Achats.";
        // Catches stock-variation accounts by label when their number is not configured. Both
        // words must appear in the normalized label.
        var libelle = MiscOperationNatureService.Normalize(account.Libelle);
        if (libelle.Contains("variation", StringComparison.Ordinal) && libelle.Contains("stock", StringComparison.Ordinal))
            return $"Le compte {account.Numero} (variation des stocks) est géré par le module Stock.";
        // Cash accounts are refused by type or by the configured cash number. PlanEntriesAsync
        // runs this on nature accounts and manual-entry lines, not on the chosen treasury account,
        // so cash can still be the payment side of an expense, receipt or transfer.
        if (account.Type == "Caisse" || account.Numero == settings.CompteCaisse)
            return $"Le compte {account.Numero} (caisse) passe par la caisse : utilisez une dépense, une recette ou un virement interne.";
        // null means the account may be used by a miscellaneous operation.
        return null;
    }

    /// <summary>
    /// Comptes de trésorerie actifs utilisables par une opération (caisse, banque, mobile money) : feuilles uniquement.
    /// Un compte qui a des sous-comptes n'est pas proposé. Tri : caisses, banques, mobile money, puis par numéro.
    /// </summary>
    public static async Task<List<Account>> GetTreasuryAccountsAsync(AppDbContext db)
    {
        // Only active accounts of the three treasury types are loaded. The leaf filter below runs
        // in memory on that list.
        var rawAccounts = await db.Accounts.AsNoTracking()
            .Where(a => a.Actif && (a.Type == "Caisse" || a.Type == "Banque"
                                    || a.Type == "MobileMoney"))
            .ToListAsync();
        // An account is dropped when another loaded account has a longer number that starts with
        // its own. With 521 and 5211 both loaded, only 5211 is kept. Only accounts in this loaded
        // set count, so a parent whose sub-accounts are inactive or of another type is still
        // offered.
        var accounts = rawAccounts.Where(a => !rawAccounts.Any(c => c.Id != a.Id && c.Numero.Length > a.Numero.Length
            && c.Numero.StartsWith(a.Numero, StringComparison.Ordinal))).ToList();
        // Cash accounts come first, then banks, then mobile money (no other type reaches this
        // point). Each group is sorted by number with ordinal comparison.
        return accounts.OrderBy(a => a.Type == "Caisse" ? 0 : a.Type == "Banque" ? 1 : 2)
            .ThenBy(a => a.Numero, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Solde (débit - crédit) de chaque compte de trésorerie, d'après les écritures validées.</summary>
    public static async Task<Dictionary<int, decimal>> GetTreasuryBalancesAsync(AppDbContext db)
    {
        // Reuses the leaf list, so balances exist for exactly the accounts a user can choose.
        var ids = (await GetTreasuryAccountsAsync(db)).Select(a => a.Id).ToList();
        // Only the three columns needed are fetched. Grouping and summing happen in memory.
        var lines = await db.JournalLines.AsNoTracking().Where(l => ids.Contains(l.AccountId))
            .Select(l => new { l.AccountId, l.Debit, l.Credit }).ToListAsync();
        // Every listed id gets an entry. An account with no lines gets 0, because the sum of an
        // empty sequence is 0. For example, lines of 5000 debit and 1200 credit give a balance of
        // 3800.
        return ids.ToDictionary(id => id, id => lines.Where(l => l.AccountId == id).Sum(l => l.Debit - l.Credit));
    }

    /// <summary>Compte « Virements internes » : n'entre pas dans le calcul du résultat tant qu'il est classé en classe 5.</summary>
    public static async Task<Account?> FindInternalTransferAccountAsync(AppDbContext db)
    {
        // Only active class 5 accounts are candidates. The account is found by its normalized
        // label, not by a configured number.
        var accounts = await db.Accounts.AsNoTracking().Where(a => a.Actif && a.Classe == 5).ToListAsync();
        // The first match in the order the database returns is used. When nothing matches,
        // PlanEntriesAsync books a transfer as a single direct entry instead of two.
        return accounts.FirstOrDefault(a =>
        {
            var libelle = MiscOperationNatureService.Normalize(a.Libelle);
            return libelle.Contains("virements internes", StringComparison.Ordinal)
                   || libelle.Contains("virement interne", StringComparison.Ordinal)
                   || libelle.Contains("virements de fonds", StringComparison.Ordinal)
                   || libelle.Contains("virement de fonds", StringComparison.Ordinal);
        });
    }

    /// <summary>
    /// Journal code from the treasury type: cash gives CAI, mobile money gives MM, and anything
    /// else, banks included, gives BQ.
    /// </summary>
    private static string JournalFor(Account treasury) => treasury.Type switch
    {
        "Caisse" => "CAI",
        "MobileMoney" => "MM",
        _ => "BQ"
    };

    private static async Task<(OperationNature? nature, Account? account)> ResolveNatureAccountAsync(AppDbContext db, MiscOperationRequest r)
    {
        // No nature id yields null, which PlanEntriesAsync rejects for expenses and receipts. The
        // nature's account is included so it can serve as a fallback.
        var nature = r.NatureId == null ? null
            : await db.OperationNatures.AsNoTracking().Include(n => n.Account)
                .FirstOrDefaultAsync(n => n.Id == r.NatureId.Value);
        // An explicit AccountId wins. The nature's account is used only when no AccountId was
        // given or when the given id matches no row.
        var account = r.AccountId == null ? null : await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == r.AccountId.Value);
        account ??= nature?.Account;
        return (nature, account);
    }

    /// <summary>Résout le fournisseur d'une dépense « À payer » (par identifiant ou, à défaut, par nom normalisé), ou null s'il n'est pas connu.</summary>
    private static async Task<Supplier?> TryResolveDeferredSupplierAsync(AppDbContext db, MiscOperationRequest r)
    {
        // Only a third party of type "Fournisseur" can be resolved. Any other type returns null.
        if (r.TiersType != "Fournisseur") return null;
        Supplier? supplier = null;
        // The id is tried first. The name is searched only when there is no id or the id matches
        // no supplier.
        if (r.TiersId != null) supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == r.TiersId.Value);
        if (supplier == null && !string.IsNullOrWhiteSpace(r.TiersNom))
        {
            // The typed name is reduced to the same key stored in NameKey. A name that normalizes
            // to empty is not searched at all.
            var key = SupplierNameNormalization.Normalize(r.TiersNom);
            if (!string.IsNullOrEmpty(key)) supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.NameKey == key);
        }
        return supplier;
    }

    /// <summary>
    /// Same lookup, but an unknown supplier becomes an error, because a deferred expense credits
    /// that supplier's ledger line.
    /// </summary>
    private static async Task<Supplier?> ResolveDeferredSupplierAsync(AppDbContext db, MiscOperationRequest r)
        => await TryResolveDeferredSupplierAsync(db, r)
           ?? throw new InvalidOperationException("Une dépense « À payer » exige un fournisseur enregistré.");

    /// <summary>
    /// Calcule, sans rien modifier, les écritures comptables que l'opération produirait.
    /// <paramref name="numero"/> peut être null pour un aperçu antérieur à la validation (le numéro définitif est alors affiché à la place).
    /// </summary>
    internal static async Task<List<PlannedEntry>> PlanEntriesAsync(AppDbContext db, MiscOperationRequest r, string? numero)
    {
        // Planning only reads and never adds anything to the context, so PreviewAsync and
        // CheckAsync can call it freely. PostAsync calls it again with the real number before
        // writing.
        var settings = await AccountingService.GetSettingsAsync(db);
        // Without a number, the placeholder text goes into the entry and payment labels. Only a
        // preview or a check ever sees those labels.
        var piece = string.IsNullOrWhiteSpace(numero) ? "(numéro attribué à la validation)" : numero!;
        var libelle = (r.Libelle ?? string.Empty).Trim();
        // The label is required for every operation type and is checked before the type branch.
        if (libelle.Length == 0) throw new InvalidOperationException("Le libellé est obligatoire.");
        // The third-party name is appended in brackets to the treasury entry label of an expense
        // or receipt only.
        var tiersSuffix = string.IsNullOrWhiteSpace(r.TiersNom) ? string.Empty : " [" + r.TiersNom!.Trim() + "]";
        var entries = new List<PlannedEntry>();

        // Every branch either adds one or two planned entries or throws. An unknown type falls
        // through to the default and throws.
        switch (r.Type)
        {
            case "Depense":
            case "Recette":
            {
                var isDepense = r.Type == "Depense";
                // The nature must exist and resolve to an account, from the request or from the
                // nature itself.
                var (nature, account) = await ResolveNatureAccountAsync(db, r);
                if (nature == null) throw new InvalidOperationException("Choisissez la nature de l'opération.");
                if (account == null)
                    throw new InvalidOperationException("La nature choisie n'a pas de compte : faites-le choisir par le comptable (« Gérer les natures »).");
                // An expense needs a class 6 account and a receipt a class 7 account. This runs
                // before ForbiddenAccountReason, so a wrong class is reported first.
                if (account.Classe != (isDepense ? 6 : 7))
                    throw new InvalidOperationException(isDepense
                        ? "Le compte d'une dépense doit être un compte de charges (classe 6)."
                        : "Le compte d'une recette doit être un compte de produits (classe 7).");
                if (ForbiddenAccountReason(account, settings) is { } forbidden) throw new InvalidOperationException(forbidden);
                // A zero or negative amount is refused before any rounding. Amounts under 0.5
                // still pass here and are rounded to 0 just below.
                if (r.MontantTTC <= 0m) throw new InvalidOperationException("Le montant doit être supérieur à zéro.");
                if (string.IsNullOrWhiteSpace(r.ModePaiement)) throw new InvalidOperationException("Choisissez le moyen de paiement.");
                // « À payer » : aucune sortie de trésorerie, le règlement se fait plus tard depuis Achats > À payer.
                var deferred = MiscPaymentMethod.IsDeferred(r.ModePaiement);
                // Deferred payment exists only for expenses. A receipt with that mode is refused.
                if (deferred && !isDepense) throw new InvalidOperationException("Le mode « À payer » est réservé aux dépenses.");
                // The rate whitelist is applied only when VAT will really be computed. An unlisted
                // rate with VAT off or the exemption set passes, because ComputeAmounts then
                // ignores it.
                if (r.TvaApplicable && !r.Exonere && r.TauxTVA > 0m && !TauxTvaAutorises.Contains(r.TauxTVA))
                    throw new InvalidOperationException("Taux de TVA non autorisé.");
                // TTC is rounded here as well, so the treasury or supplier line carries the same
                // whole amount that HT and TVA add up to.
                var ttc = Math.Round(r.MontantTTC, 0, MidpointRounding.AwayFromZero);
                var (ht, tva) = ComputeAmounts(ttc, r.TauxTVA, r.TvaApplicable, r.Exonere);

                // A deferred expense goes to the purchases journal and credits the supplier
                // ledger. The break at its end skips all the treasury checks below.
                if (deferred)
                {
                    // Écriture sur le journal achats : charges/TVA au débit, compte fournisseur crédité (dette « À payer »).
                    var supplier = await ResolveDeferredSupplierAsync(db, r);
                    // The supplier ledger account is the one whose number equals the configured
                    // supplier root exactly.
                    var supplierAccount = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == settings.CompteFournisseur)
                        ?? throw new InvalidOperationException("Compte fournisseur introuvable dans le plan comptable (réglages comptables).");
                    // The label uses the registered supplier name from the database, not the name
                    // typed in the request.
                    var entry = new PlannedEntry { Journal = "AC", Libelle = $"Dépense {piece} : {libelle} [{supplier.Name}]" };
                    entry.Lines.Add((account, libelle, ht, 0m, null, null, null));
                    // A VAT line is added only when TVA is positive. A zero-VAT expense therefore
                    // has two lines: the charge debited and the supplier credited with the same
                    // TTC.
                    if (tva > 0m)
                    {
                        var vat = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == settings.CompteTvaDeductible)
                            ?? throw new InvalidOperationException("Compte de TVA récupérable introuvable dans le plan comptable (réglages comptables).");
                        entry.Lines.Add((vat, $"TVA récupérable {r.TauxTVA:G29} % sur {libelle}", tva, 0m, null, null, null));
                    }
                    // Only this line carries the third-party type, id and name, which ties the
                    // debt to the supplier. Example at 18 %: 11800 gives charge 10000 Dr, VAT 1800
                    // Dr, supplier 11800 Cr.
                    entry.Lines.Add((supplierAccount, "Facture " + piece + " — " + supplier.Name, 0m, ttc, "Fournisseur", supplier.Id, supplier.Name));
                    entries.Add(entry);
                    break;
                }

                // Non-deferred expenses and receipts need an active account flagged as treasury.
                if (r.TreasuryAccountId == null) throw new InvalidOperationException("Choisissez le compte de trésorerie.");
                var treasury = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == r.TreasuryAccountId.Value)
                    ?? throw new InvalidOperationException("Compte de trésorerie introuvable.");
                if (!treasury.IsTreasury || !treasury.Actif)
                    throw new InvalidOperationException("Le compte choisi n'est pas un compte de trésorerie actif.");
                // The payment mode must map to the same treasury type as the chosen account. The
                // message depends on the mode, and any mode other than cash or mobile money is
                // described as a bank payment.
                if (MiscPaymentMethod.TreasuryType(r.ModePaiement) != treasury.Type)
                    throw new InvalidOperationException(r.ModePaiement switch
                    {
                        "Espèces" => "Un paiement en espèces passe par un compte de caisse.",
                        "Mobile Money" => "Un paiement Mobile Money passe par un compte Mobile Money.",
                        _ => "Un paiement par " + r.ModePaiement.ToLowerInvariant() + " passe par un compte bancaire."
                    });

                // The journal follows the treasury account's type, so a cash payment goes to CAI
                // and a bank payment to BQ.
                var cashEntry = new PlannedEntry { Journal = JournalFor(treasury), Libelle = $"{(isDepense ? "Dépense" : "Recette")} {piece} : {libelle}{tiersSuffix}" };
                var reglement = $"{(isDepense ? "Paiement" : "Encaissement")} {piece} ({r.ModePaiement})";
                // Expense: the charge (HT) and recoverable VAT are debited and the treasury is
                // credited with TTC. Example 1000 at 18 %: charge 847 Dr, VAT 153 Dr, treasury
                // 1000 Cr.
                if (isDepense)
                {
                    cashEntry.Lines.Add((account, libelle, ht, 0m, null, null, null));
                    if (tva > 0m)
                    {
                        var vat = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == settings.CompteTvaDeductible)
                            ?? throw new InvalidOperationException("Compte de TVA récupérable introuvable dans le plan comptable (réglages comptables).");
                        cashEntry.Lines.Add((vat, $"TVA récupérable {r.TauxTVA:G29} % sur {libelle}", tva, 0m, null, null, null));
                    }
                    cashEntry.Lines.Add((treasury, reglement, 0m, ttc, null, null, null));
                }
                else
                {
                    // Receipt, the mirror image: the treasury is debited with TTC, income is
                    // credited with HT and collected VAT with TVA. Example 1000 at 18 %: treasury
                    // 1000 Dr, income 847 Cr, VAT 153 Cr.
                    cashEntry.Lines.Add((treasury, reglement, ttc, 0m, null, null, null));
                    cashEntry.Lines.Add((account, libelle, 0m, ht, null, null, null));
                    if (tva > 0m)
                    {
                        var vat = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == settings.CompteTvaCollectee)
                            ?? throw new InvalidOperationException("Compte de TVA collectée introuvable dans le plan comptable (réglages comptables).");
                        cashEntry.Lines.Add((vat, $"TVA collectée {r.TauxTVA:G29} % sur {libelle}", 0m, tva, null, null, null));
                    }
                }
                entries.Add(cashEntry);
                break;
            }
            case "Virement":
            {
                // Transfers use MontantTTC as a plain amount. No VAT, nature or payment mode is
                // involved.
                if (r.MontantTTC <= 0m) throw new InvalidOperationException("Le montant doit être supérieur à zéro.");
                if (r.TreasuryAccountId == null || r.DestinationAccountId == null)
                    throw new InvalidOperationException("Choisissez le compte de départ et le compte d'arrivée.");
                // The ids are compared before loading, so choosing the same account on both sides
                // is refused without a query.
                if (r.TreasuryAccountId == r.DestinationAccountId) throw new InvalidOperationException("Le compte de départ et le compte d'arrivée doivent être différents.");
                var treasury = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == r.TreasuryAccountId.Value)
                    ?? throw new InvalidOperationException("Compte de départ introuvable.");
                var destination = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == r.DestinationAccountId.Value)
                    ?? throw new InvalidOperationException("Compte d'arrivée introuvable.");
                // Both sides must be active accounts flagged as treasury. Unlike expenses, no
                // payment-mode test applies.
                if (!treasury.IsTreasury || !destination.IsTreasury || !treasury.Actif || !destination.Actif)
                    throw new InvalidOperationException("Un virement interne relie deux comptes de trésorerie actifs.");
                var montant = Math.Round(r.MontantTTC, 0, MidpointRounding.AwayFromZero);
                // When a transfer account exists, the move is split into two entries, one in each
                // account's own journal, both passing through the transfer account.
                var transfer = await FindInternalTransferAccountAsync(db);
                var base_ = "Virement " + piece + " : " + libelle;
                if (transfer != null)
                {
                    // Departure entry: the transfer account is debited and the source credited, in
                    // the source's journal.
                    var depart = new PlannedEntry { Journal = JournalFor(treasury), Libelle = base_ + " (départ)" };
                    depart.Lines.Add((transfer, "Virement vers " + destination.Libelle, montant, 0m, null, null, null));
                    depart.Lines.Add((treasury, "Virement vers " + destination.Libelle, 0m, montant, null, null, null));
                    // Arrival entry: the destination is debited and the transfer account credited.
                    // Once both entries are posted, the transfer account nets to zero.
                    var arrivee = new PlannedEntry { Journal = JournalFor(destination), Libelle = base_ + " (arrivée)" };
                    arrivee.Lines.Add((destination, "Virement depuis " + treasury.Libelle, montant, 0m, null, null, null));
                    arrivee.Lines.Add((transfer, "Virement depuis " + treasury.Libelle, 0m, montant, null, null, null));
                    entries.Add(depart);
                    entries.Add(arrivee);
                }
                else
                {
                    // Without a transfer account there is one entry. It goes to the cash journal
                    // when either side is a cash account, otherwise to the source's journal.
                    var journal = treasury.Type == "Caisse" || destination.Type == "Caisse"
                        ? "CAI" : JournalFor(treasury);
                    var virement = new PlannedEntry { Journal = journal, Libelle = base_ };
                    virement.Lines.Add((destination, "Virement depuis " + treasury.Libelle, montant, 0m, null, null, null));
                    virement.Lines.Add((treasury, "Virement vers " + destination.Libelle, 0m, montant, null, null, null));
                    entries.Add(virement);
                }
                break;
            }
            case "Ecriture":
            {
                // Fully blank rows (no account and both amounts zero) are dropped. Apply uses the
                // same filter when it stores lines, so stored and planned lines match.
                var lines = r.Lines.Where(l => l.AccountId > 0 || l.Debit != 0m || l.Credit != 0m).ToList();
                if (lines.Count < 2) throw new InvalidOperationException("Une écriture manuelle comporte au moins deux lignes.");
                var entry = new PlannedEntry { Journal = "OD", Libelle = "Écriture " + piece + " : " + libelle };
                var index = 0;
                foreach (var line in lines)
                {
                    index++;
                    // Line numbers in messages count only the kept rows, starting at 1.
                    if (line.AccountId <= 0) throw new InvalidOperationException($"Ligne {index} : choisissez un compte.");
                    var account = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == line.AccountId)
                        ?? throw new InvalidOperationException($"Ligne {index} : compte introuvable.");
                    if (!account.Actif) throw new InvalidOperationException($"Ligne {index} : le compte {account.Numero} est désactivé.");
                    // Every line must pass ForbiddenAccountReason, so a manual entry cannot touch
                    // customer, supplier, stock, sales, purchase or cash accounts.
                    if (ForbiddenAccountReason(account, settings) is { } forbidden) throw new InvalidOperationException($"Ligne {index} : {forbidden}");
                    // Amounts are rounded before the sign and one-side tests, so a debit of 0.4
                    // becomes 0 and counts as empty.
                    var d = Math.Round(line.Debit, 0, MidpointRounding.AwayFromZero);
                    var c = Math.Round(line.Credit, 0, MidpointRounding.AwayFromZero);
                    if (d < 0m || c < 0m) throw new InvalidOperationException($"Ligne {index} : les montants ne peuvent pas être négatifs.");
                    // Exactly one side must be positive. Both zero or both positive fail.
                    if ((d > 0m) == (c > 0m)) throw new InvalidOperationException($"Ligne {index} : indiquez un débit OU un crédit.");
                    // A line with a third-party name is tagged with type "Autre" and no id.
                    var tiers = string.IsNullOrWhiteSpace(line.TiersNom) ? null : line.TiersNom.Trim();
                    entry.Lines.Add((account, string.IsNullOrWhiteSpace(line.Libelle) ? libelle : line.Libelle.Trim(), d, c,
                        tiers == null ? null : "Autre", null, tiers));
                }
                // Balance is tested on the rounded amounts. Debits of 1000 and 500 against a
                // credit of 1600 fail with a gap of 100.
                var totalDebit = entry.Lines.Sum(l => l.debit);
                var totalCredit = entry.Lines.Sum(l => l.credit);
                if (totalDebit != totalCredit)
                    throw new InvalidOperationException($"L'écriture n'est pas équilibrée : débits {AppConfig.FormatAmount(totalDebit)}, crédits {AppConfig.FormatAmount(totalCredit)} (écart {AppConfig.FormatAmount(Math.Abs(totalDebit - totalCredit))}).");
                entries.Add(entry);
                break;
            }
            default:
                throw new InvalidOperationException("Type d'opération inconnu.");
        }
        return entries;
    }

    /// <summary>Aperçu comptable lisible (lignes de compte) + phrase claire pour l'utilisateur. Ne modifie jamais de données.</summary>
    public static async Task<MiscPreview> PreviewAsync(AppDbContext db, MiscOperationRequest r, string? numero = null)
    {
        // A preview is always returned. Failures are reported in its Error field rather than
        // thrown.
        var preview = new MiscPreview();
        try
        {
            // Flattens every planned entry into display lines, keeping each line's journal code.
            foreach (var entry in await PlanEntriesAsync(db, r, numero))
                foreach (var line in entry.Lines)
                    preview.Lines.Add(new MiscPreviewLine { Journal = entry.Journal, Compte = line.account.DisplayCodeAndName,
                        Libelle = line.libelle, Debit = line.debit, Credit = line.credit });
            // The sentence is built only when planning succeeded.
            preview.Sentence = await SentenceAsync(db, r);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Validation errors become Error so the screen can show them. Exceptions of other
            // types still propagate.
            preview.Error = ex.Message;
        }
        return preview;
    }

    private static async Task<string> SentenceAsync(AppDbContext db, MiscOperationRequest r)
    {
        // Display only, so this rounding does not affect any posted amount.
        var montant = AppConfig.FormatAmount(Math.Round(r.MontantTTC));
        switch (r.Type)
        {
            case "Depense":
            case "Recette":
            {
                var (nature, _) = await ResolveNatureAccountAsync(db, r);
                // VAT is recomputed with ComputeAmounts, which rounds TTC itself, so the figure
                // matches the planned VAT line.
                var (_, tva) = ComputeAmounts(r.MontantTTC, r.TauxTVA, r.TvaApplicable, r.Exonere);
                var tvaInfo = tva <= 0m ? string.Empty
                    : r.Type == "Depense" ? ", dont " + AppConfig.FormatAmount(tva) + " de TVA récupérable"
                    : ", dont " + AppConfig.FormatAmount(tva) + " de TVA collectée";
                // A deferred expense names the supplier as typed in the request, or a dash when no
                // name was given.
                if (r.Type == "Depense" && MiscPaymentMethod.IsDeferred(r.ModePaiement))
                    return $"{montant} enregistrés en dette fournisseur (« {r.TiersNom ?? "—"} ») pour « {nature?.Libelle ?? "—"} »{tvaInfo}, à régler depuis Achats > À payer.";
                return r.Type == "Depense"
                    ? $"{montant} sortent de « {await NameOfAsync(db, r.TreasuryAccountId)} » pour « {nature?.Libelle ?? "—"} »{tvaInfo}."
                    : $"{montant} entrent sur « {await NameOfAsync(db, r.TreasuryAccountId)} » au titre de « {nature?.Libelle ?? "—"} »{tvaInfo}.";
            }
            case "Virement":
                // A transfer moves money between two treasury accounts, which is why the sentence
                // says the treasury total does not change.
                return $"{montant} passent de « {await NameOfAsync(db, r.TreasuryAccountId)} » à « {await NameOfAsync(db, r.DestinationAccountId)} ». Le total de votre trésorerie ne change pas.";
            default:
                // PreviewAsync calls this only after planning succeeded, so from there only manual
                // entries reach this fixed sentence.
                return "Écriture comptable passée au journal des opérations diverses (OD).";
        }
    }

    /// <summary>
    /// Contrôle non bloquant (sauf erreurs) avant enregistrement / validation : période close, écriture manuelle,
    /// seuils d'approbation et de pièce jointe, doublon, caisse ouverte, compte resté en négatif.
    /// </summary>
    public static async Task<MiscCheckResult> CheckAsync(AppDbContext db, MiscOperationRequest r, User? user, bool forValidation)
    {
        // Callers throw when Errors is not empty. Warnings are only shown to the user.
        var result = new MiscCheckResult();
        if (string.IsNullOrWhiteSpace(r.Libelle)) result.Errors.Add("Le libellé est obligatoire.");

        // The lock date is inclusive: an operation dated on the lock date itself is refused.
        var lock_ = await AccountingService.GetLockDateAsync(db);
        if (lock_ != null && r.Date.Date <= lock_.Value)
            result.Errors.Add("La période est clôturée jusqu'au " + AppConfig.FormatDate(lock_.Value) + " : choisissez une date postérieure.");
        if (r.Date.Date > DateTime.Today)
            result.Warnings.Add("La date (" + AppConfig.FormatDate(r.Date) + ") est dans le futur.");
        // Role test for manual entries. A null user skips it here, but every write method rejects
        // a null user through EnsureCanUse.
        if (r.Type == "Ecriture" && user != null && !user.IsAdmin && user.Role != "Comptable")
            result.Errors.Add("Seuls le comptable et l'administrateur saisissent des écritures manuelles.");
        // A draft save stops here. Only the label, the closed period, the future date and the role
        // are checked, so a draft may still be incomplete.
        if (!forValidation) return result;

        // Any planning error ends the check at once with that single message. The later tests rely
        // on a request that can be planned.
        try { _ = await PlanEntriesAsync(db, r, null); }
        catch (InvalidOperationException ex) { result.Errors.Add(ex.Message); return result; }

        var settings = MiscOperationSettings.Load(db);
        // Thresholds compare the TTC, or for a manual entry the sum of rounded debits. Planning
        // has just proved that the entry balances, so that sum is its total.
        var montant = r.Type == "Ecriture"
            ? r.Lines.Sum(l => Math.Round(l.Debit)) : Math.Round(r.MontantTTC);
        // The admin threshold is exclusive: an amount equal to it can be validated by a non-admin.
        if (settings.ValidationAdminActive && montant > settings.SeuilValidationAdmin && user?.IsAdmin != true)
            result.Errors.Add("Au-delà de " + AppConfig.FormatAmount(settings.SeuilValidationAdmin)
                              + ", seul un administrateur peut valider l'opération. Enregistrez-la en brouillon.");

        // The attachment threshold is inclusive (>=), and transfers never need an attachment.
        // Whether the threshold makes it an error or a warning depends on the settings.
        if ((r.Type is "Depense" or "Recette" or "Ecriture")
            && montant >= settings.SeuilPieceJointe && r.AttachmentCount == 0)
        {
            if (settings.PieceJointeObligatoire)
                result.Errors.Add("À partir de " + AppConfig.FormatAmount(settings.SeuilPieceJointe) + ", une pièce jointe est obligatoire (onglet « Pièces jointes »).");
            else
                result.Warnings.Add("Aucune pièce jointe : elle est recommandée à partir de " + AppConfig.FormatAmount(settings.SeuilPieceJointe) + ".");
        }
        // Extra warning whenever an expense carries computed VAT and has no attachment, whatever
        // its amount.
        if (r.Type == "Depense" && ComputeAmounts(r.MontantTTC, r.TauxTVA, r.TvaApplicable, r.Exonere).tva > 0m
            && r.AttachmentCount == 0)
            result.Warnings.Add("TVA récupérable sans pièce jointe : sans facture, l'administration fiscale peut la refuser.");

        var deferred = r.Type == "Depense" && MiscPaymentMethod.IsDeferred(r.ModePaiement);
        // The due date may equal the operation date but may not come before it.
        if (deferred && r.DateEcheance.HasValue && r.DateEcheance.Value.Date < r.Date.Date)
            result.Errors.Add("La date d'échéance ne peut pas précéder la date de la dépense.");
        // The balance test applies only to money leaving a treasury account now: a non-deferred
        // expense, or the source side of a transfer.
        if (!deferred && (r.Type == "Depense" || r.Type == "Virement")
            && r.TreasuryAccountId is { } checkedTreasuryId)
        {
            var balances = await GetTreasuryBalancesAsync(db);
            var treasury = await db.Accounts.AsNoTracking().FirstAsync(a => a.Id == checkedTreasuryId);
            // Balance after the operation. An account missing from the balances (not a leaf
            // treasury account) counts as 0. With a balance of 3800, an expense of 5000 gives
            // −1200.
            var soldeApresImpact = (balances.TryGetValue(treasury.Id, out var b) ? b : 0m) - Math.Round(r.MontantTTC);
            // A negative result is an error for a cash account but only a warning for a bank or
            // mobile money account.
            if (treasury.Type == "Caisse")
            {
                if (soldeApresImpact < 0m)
                    result.Errors.Add($"La caisse « {treasury.Libelle} » deviendrait négative ({AppConfig.FormatAmount(soldeApresImpact)}).");
                // When a session is open, the amount may not exceed the cash that session expects
                // either.
                var session = await CashRegisterService.ResolveActiveSessionAsync(db, null);
                if (session != null)
                {
                    var expected = CashRegisterService.ComputeExpectedCash(session.Id, db);
                    if (Math.Round(r.MontantTTC) > expected)
                        result.Errors.Add($"Le montant dépasse les espèces attendues dans la caisse ouverte ({AppConfig.FormatAmount(expected)}).");
                }
            }
            else if (soldeApresImpact < 0m)
                result.Warnings.Add($"Le compte « {treasury.Libelle} » passera en négatif ({AppConfig.FormatAmount(soldeApresImpact)}).");
        }

        // Collects the treasury side of non-deferred expenses, receipts and transfers, plus the
        // destination of a transfer.
        var involvedIds = new List<int?>();
        if (!deferred && (r.Type == "Depense" || r.Type == "Recette" || r.Type == "Virement"))
            involvedIds.Add(r.TreasuryAccountId);
        if (r.Type == "Virement") involvedIds.Add(r.DestinationAccountId);
        var ids = involvedIds.Where(i => i.HasValue).Select(i => i!.Value).ToList();
        // The open-session test runs only when one of these is a cash account and no session at
        // all is open. The setting decides whether that is an error or a warning.
        if (await db.Accounts.AsNoTracking().AnyAsync(a => ids.Contains(a.Id) && a.Type == "Caisse")
            && !await db.CashSessions.AsNoTracking().AnyAsync(s => s.Statut == "Ouverte"))
        {
            if (AppConfig.RequireOpenSessionToSell)
                result.Errors.Add("Aucune caisse n'est ouverte : ouvrez une session de caisse (réglage « Exiger une caisse ouverte »).");
            else
                result.Warnings.Add("Aucune caisse n'est ouverte : l'opération sera comptabilisée sans mouvement dans une session de caisse.");
        }

        // Duplicate hint for all types except manual entries: same type, same day, not cancelled,
        // not the operation being edited, same rounded amount and same normalized third-party
        // name. It is only a warning, and only the first match is named.
        if (r.Type != "Ecriture")
        {
            var day = r.Date.Date;
            var recent = await db.MiscOperations.AsNoTracking()
                .Where(o => o.Type == r.Type && o.Statut != "Annulee" && o.Date >= day && o.Date < day.AddDays(1)
                            && (r.Id == null || o.Id != r.Id.Value))
                .Select(o => new { o.MontantTTC, o.TiersNom, o.Numero, o.Libelle }).ToListAsync();
            var tiers = MiscOperationNatureService.Normalize(r.TiersNom);
            if (recent.FirstOrDefault(c => Math.Round(c.MontantTTC) == Math.Round(r.MontantTTC)
                                           && MiscOperationNatureService.Normalize(c.TiersNom) == tiers) is { } dup)
                result.Warnings.Add($"Doublon possible : « {dup.Libelle} » ({dup.Numero ?? "brouillon"}) a le même montant, le même tiers et la même date.");
        }

        // The open-invoice hint is skipped for deferred expenses, which create a supplier debt
        // rather than pay one.
        if (!deferred && await OpenInvoicesModuleAsync(db, r.TiersType, r.TiersId) is { } openModule)
        {
            // The module name is returned as well as the warning, so the screen can send the user
            // to that module.
            result.OpenInvoicesModule = openModule;
            result.Warnings.Add(openModule == "Fournisseur"
                ? "Ce tiers a des factures ouvertes : utilisez « Règlement fournisseur » pour les régler (une opération diverse ne règle jamais une facture)."
                : "Ce tiers a des factures ouvertes : utilisez « Encaissement client » pour les encaisser (une opération diverse ne règle jamais une facture).");
        }
        return result;
    }

    /// <summary>Nom (Num - Libellé) d'un compte, même s'il est désactivé depuis.</summary>
    private static async Task<string> NameOfAsync(AppDbContext db, int? id)
    {
        // No id gives a dash, and so does an id with no row. No Actif filter applies, so inactive
        // accounts still show their name.
        if (id == null) return "—";
        return await db.Accounts.AsNoTracking().Where(a => a.Id == id.Value).Select(a => a.DisplayCodeAndName).FirstOrDefaultAsync() ?? "—";
    }

    /// <summary>Si le tiers a des factures ouvertes, dit quel module de règlement les traite (elles doivent y être soldées).</summary>
    public static async Task<string?> OpenInvoicesModuleAsync(AppDbContext db, string? tiersType, int? tiersId)
    {
        // Without a third-party id nothing can be checked.
        if (tiersId == null) return null;
        try
        {
            if (tiersType == "Fournisseur")
            {
                // Supplier debts come from the V_SupplierDebts view. A remainder above 0.5 counts
                // as still open.
                var due = await ReportEngine.NumberAsync(db,
                    "SELECT COUNT(*) FROM V_SupplierDebts WHERE SupplierId = @id AND Reste > 0.5",
                    ReportEngine.Params(("@id", tiersId.Value)));
                return due > 0 ? "Fournisseur" : null;
            }
            if (tiersType == "Client")
            {
                // A customer counts as having open invoices when any of their sales has the
                // partially paid status.
                var open = await db.Sales.AsNoTracking().AnyAsync(s => s.CustomerId == tiersId.Value && s.Statut == "Partiellement payée");
                return open ? "Client" : null;
            }
        }
        catch (Exception ex) { LoggerService.LogException(ex, "MiscOperationService.OpenInvoicesModuleAsync"); }
        // Also reached for other third-party types and after a logged failure, so a failing query
        // only drops the hint.
        return null;
    }

    // ------------------------------------------------------------------ enregistrement

    private static void Apply(MiscOperation op, MiscOperationRequest r, Account? natureAccount)
    {
        // Copies the request onto the entity and clears the fields that do not belong to its type,
        // so changing a draft from expense to transfer leaves no stale nature, VAT or third party
        // behind.
        op.Type = r.Type;
        // Only the date part is stored. The lock, duplicate and recurrence logic all compare dates
        // without time.
        op.Date = r.Date.Date;
        op.Libelle = (r.Libelle ?? string.Empty).Trim();
        op.Description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description.Trim();
        op.ReferencePiece = string.IsNullOrWhiteSpace(r.ReferencePiece) ? null : r.ReferencePiece.Trim();
        // Nature, account, VAT fields and third party are kept only for expenses and receipts.
        var isLine = r.Type == "Depense" || r.Type == "Recette";
        op.NatureId = isLine ? r.NatureId : null;
        // The stored account follows the same rule as ResolveNatureAccountAsync: the explicit id
        // first, otherwise the nature's account.
        op.AccountId = isLine ? (r.AccountId ?? natureAccount?.Id) : null;
        // A manual entry's total is the sum of its debits, rounded after summing. Other types
        // round TTC half away from zero.
        op.MontantTTC = r.Type == "Ecriture"
            ? Math.Round(r.Lines.Sum(l => l.Debit))
            : Math.Round(r.MontantTTC, 0, MidpointRounding.AwayFromZero);
        op.TauxTVA = isLine ? r.TauxTVA : 0m;
        op.Exonere = isLine && r.Exonere;
        op.TvaApplicable = isLine && r.TvaApplicable;
        // HT and TVA are computed from the already rounded TTC. For transfers and manual entries,
        // HT equals TTC and TVA is 0.
        var (ht, tva) = isLine ? ComputeAmounts(op.MontantTTC, op.TauxTVA, op.TvaApplicable, op.Exonere) : (op.MontantTTC, 0m);
        op.MontantHT = ht;
        op.MontantTVA = tva;
        // « À payer » : seulement pour une dépense, sans compte de trésorerie ni référence de paiement.
        var deferred = r.Type == "Depense" && MiscPaymentMethod.IsDeferred(r.ModePaiement);
        // A deferred expense stores the fixed mode "À payer". Transfers and manual entries store
        // no mode.
        op.ModePaiement = isLine ? (deferred ? "À payer" : r.ModePaiement) : null;
        op.TreasuryAccountId = r.Type == "Ecriture" || deferred ? null : r.TreasuryAccountId;
        op.DestinationAccountId = r.Type == "Virement" ? r.DestinationAccountId : null;
        op.ReferencePaiement = deferred || string.IsNullOrWhiteSpace(r.ReferencePaiement) ? null : r.ReferencePaiement!.Trim();
        // A deferred expense with no due date gets the operation date as its due date.
        op.DateEcheance = deferred ? (r.DateEcheance ?? r.Date).Date : null;
        // The third party is stored only for an expense or receipt with a non-blank name, and its
        // type defaults to "Autre".
        var tieredLine = isLine && !string.IsNullOrWhiteSpace(r.TiersNom);
        op.TiersType = tieredLine ? (r.TiersType ?? "Autre") : null;
        op.TiersId = tieredLine ? r.TiersId : null;
        op.TiersNom = tieredLine ? r.TiersNom!.Trim() : null;
        // An existing recurrence link is never overwritten, so saving a draft again keeps its
        // link.
        op.RecurrenceId ??= r.RecurrenceId;

        // Lines are rebuilt from scratch on every save. Operations that are not manual entries end
        // up with no lines.
        op.Lines.Clear();
        if (r.Type == "Ecriture")
        {
            // Ordre numbers the kept lines from 1, so ToRequest can restore them in the same
            // order.
            var order = 0;
            foreach (var line in r.Lines.Where(l => l.AccountId > 0 || l.Debit != 0m || l.Credit != 0m))
                op.Lines.Add(new MiscOperationLine
                {
                    AccountId = line.AccountId,
                    Libelle = string.IsNullOrWhiteSpace(line.Libelle) ? null : line.Libelle!.Trim(),
                    Debit = Math.Round(line.Debit, 0, MidpointRounding.AwayFromZero),
                    Credit = Math.Round(line.Credit, 0, MidpointRounding.AwayFromZero),
                    TiersNom = string.IsNullOrWhiteSpace(line.TiersNom) ? null : line.TiersNom!.Trim(),
                    Ordre = ++order
                });
        }
    }

    private static void ApplyAttachments(AppDbContext db, MiscOperation op, MiscOperationRequest r, User user)
    {
        // Only attachments already loaded on the operation can be removed. Unknown ids are
        // ignored.
        foreach (var id in r.RemovedAttachmentIds)
            if (op.Attachments.FirstOrDefault(a => a.Id == id) is { } att) db.MiscOperationAttachments.Remove(att);
        foreach (var a in r.NewAttachments)
        {
            // The size limit is enforced here independently of ReadAttachment. An oversize file
            // throws before SaveChangesAsync, so nothing from this call is saved.
            if (a.Data.Length > MaxAttachmentBytes)
                throw new InvalidOperationException($"Le fichier « {a.FileName} » dépasse {MaxAttachmentBytes / 1024 / 1024} Mo.");
            // Stores the bytes with their size, uploader, time and a lower-case hex SHA-256 of the
            // content.
            op.Attachments.Add(new MiscOperationAttachment
            {
                FileName = a.FileName,
                ContentType = a.ContentType,
                Taille = a.Data.Length,
                Data = a.Data,
                DateAjout = DateTime.Now,
                UserId = user.Id,
                Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(a.Data)).ToLowerInvariant()
            });
        }
    }

    private static async Task<MiscOperation> UpsertAsync(AppDbContext db, MiscOperationRequest r, User user)
    {
        // A request without Id creates a new draft; a request with Id edits an existing one.
        var isNew = r.Id == null;
        MiscOperation op;
        if (isNew)
        {
            op = new MiscOperation { Statut = "Brouillon", CreeParUserId = user.Id, DateCreation = DateTime.Now };
            db.MiscOperations.Add(op);
        }
        else
        {
            // Lines and attachments are loaded so Apply can clear the lines and ApplyAttachments
            // can find the attachments to remove.
            op = await db.MiscOperations.Include(o => o.Lines).Include(o => o.Attachments)
                      .FirstOrDefaultAsync(o => o.Id == r.Id!.Value) ?? throw new InvalidOperationException("Opération introuvable.");
            // Only drafts can be edited here. Validated operations change only through
            // UpdateValidatedExtrasAsync.
            if (!op.IsDraft) throw new InvalidOperationException("Une opération validée ne se modifie pas : seuls sa description et ses pièces jointes peuvent changer.");
            op.DateModification = DateTime.Now;
        }
        // Only the nature's account is needed, as Apply's fallback when the request gives no
        // account.
        var (_, natureAccount) = await ResolveNatureAccountAsync(db, r);
        // « À payer » : si le fournisseur est connu, son identifiant et son nom enregistré sont repris dans l'opération.
        if (r.Type == "Depense" && MiscPaymentMethod.IsDeferred(r.ModePaiement)
            && await TryResolveDeferredSupplierAsync(db, r) is { } resolvedSupplier)
        {
            // The request itself is changed, so PlanEntriesAsync, called later by PostAsync within
            // the same ValidateAsync call, sees the registered supplier id and name.
            r.TiersId = resolvedSupplier.Id;
            r.TiersNom = resolvedSupplier.Name;
        }
        Apply(op, r, natureAccount);
        ApplyAttachments(db, op, r, user);
        // The first save assigns op.Id, which the recurrence and both audit entries need.
        await db.SaveChangesAsync();

        // Opération répétitive : la procédure n'est créée qu'une fois (jamais de doublon sur une mise à jour).
        if (r.Recurrence != null && r.Type != "Ecriture" && op.RecurrenceId == null)
        {
            // The recurrence is created only once: never for manual entries, and not when the
            // operation already has one, because Apply kept its RecurrenceId.
            var recurrence = CreateRecurrence(op, r.Recurrence, user);
            db.RecurringOperations.Add(recurrence);
            // The recurrence is saved first to obtain its Id, then linked to the operation and
            // saved again.
            await db.SaveChangesAsync();
            op.RecurrenceId = recurrence.Id;
            await db.SaveChangesAsync();
            AuditService.Log("Comptabilite", "RecurrenceCreee", $"Répétition {recurrence.Frequence.ToLowerInvariant()} de « {op.Libelle} » (prochaine échéance le {AppConfig.FormatDate(recurrence.ProchaineEcheance)}).", nameof(RecurringOperation), recurrence.Id.ToString(CultureInfo.InvariantCulture), null, user, db);
        }

        // The audit records the stored values after Apply, not the raw request.
        AuditService.Log("Comptabilite", isNew ? "OperationCreee" : "OperationModifiee",
            $"{op.TypeDisplay} « {op.Libelle} » de {AppConfig.FormatAmount(op.MontantTTC)} {(isNew ? "créée" : "modifiée")} (brouillon).",
            SourceType, op.Id.ToString(CultureInfo.InvariantCulture), new { op.Type, op.Date, op.Libelle, op.MontantTTC, op.NatureId, op.TreasuryAccountId }, user, db);
        return op;
    }

    /// <summary>Crée la procédure de répétition à partir d'une opération : montants et liens repris de l'opération, échéance calculée par rapport à sa date.</summary>
    internal static RecurringOperation CreateRecurrence(MiscOperation op, MiscRecurrenceInput input, User user)
    {
        // The day is clamped to 1–28 so it exists in every month: 31 becomes 28 and 0 becomes 1.
        var jour = Math.Clamp(input.JourDuMois, 1, 28);
        // The end date may equal the operation date but may not come before it.
        if (input.DateFin is { } end && end.Date < op.Date.Date)
            throw new InvalidOperationException("La date de fin de la répétition précède la date de l'opération.");
        // Amounts, accounts and third party are copied from the saved operation, not from the
        // request, so they carry Apply's rounding and clearing. An unknown frequency falls back to
        // "Mensuelle".
        var recurrence = new RecurringOperation
        {
            Type = op.Type,
            Libelle = op.Libelle,
            Description = op.Description,
            NatureId = op.NatureId,
            AccountId = op.AccountId,
            MontantTTC = op.MontantTTC,
            TauxTVA = op.TauxTVA,
            Exonere = op.Exonere,
            TvaApplicable = op.TvaApplicable,
            ModePaiement = op.ModePaiement,
            TreasuryAccountId = op.TreasuryAccountId,
            DestinationAccountId = op.DestinationAccountId,
            TiersType = op.TiersType,
            TiersId = op.TiersId,
            TiersNom = op.TiersNom,
            Frequence = RecurrenceFrequency.All.Contains(input.Frequence) ? input.Frequence : "Mensuelle",
            JourDuMois = jour,
            DateDebut = op.Date.Date,
            DateFin = input.DateFin?.Date,
            Actif = true,
            CreeParUserId = user.Id,
            DateCreation = DateTime.Now
        };
        // L'opération est l'occurrence initiale : la prochaine échéance vient à la période suivante.
        recurrence.ProchaineEcheance = NextDueDate(op.Date.Date, recurrence.Frequence, jour);
        // The operation itself counts as the first occurrence, so the next due date is one period
        // after its date.
        return recurrence;
    }

    /// <summary>Prochaine occurrence d'une procédure « après cette date », sur le jour du mois donné (28 maximum, donc toujours valide).</summary>
    public static DateTime NextDueDate(DateTime after, string frequence, int jour)
    {
        // Starts from the first day of the month before adding months, so a month-end date cannot
        // shift the result. The number of months to add comes from RecurrenceFrequency.Months.
        var month = new DateTime(after.Year, after.Month, 1).AddMonths(RecurrenceFrequency.Months(frequence));
        // With day 31 and one month to add after a date in January, the day is clamped to 28,
        // giving the 28th of the next month. The Min with DaysInMonth is a second guard.
        return new DateTime(month.Year, month.Month, Math.Min(Math.Clamp(jour, 1, 28), DateTime.DaysInMonth(month.Year, month.Month)));
    }

    /// <summary>Enregistre une opération en brouillon (modification autorisée). Vérifie aussi la période (clôture).</summary>
    public static async Task<MiscOperation> SaveDraftAsync(MiscOperationRequest r, User user, AppDbContext? existingDb = null)
    {
        EnsureCanUse(user);
        // A context is created, and disposed at the end, only when the caller passes none. A
        // caller's context is left open.
        await using var owned = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? owned!;
        // Draft-level checks only (forValidation false). All errors are joined with line breaks
        // into one exception.
        var check = await CheckAsync(db, r, user, false);
        if (check.Errors.Count > 0) throw new InvalidOperationException(string.Join("\n", check.Errors));
        // The commit is reached only after UpsertAsync returns without throwing.
        await using var tx = await db.Database.BeginNestableTransactionAsync();
        var op = await UpsertAsync(db, r, user);
        await tx.CommitAsync();
        // Cloud sync and the Changed event fire only after the commit.
        CloudSync.RequestCatalogSync(false);
        NotifyChanged();
        return op;
    }

    /// <summary>Valide une opération : numéro attribué, écritures passées, caisse et soldes mis à jour, tout ou rien.</summary>
    public static async Task<MiscOperation> ValidateAsync(MiscOperationRequest r, User user, AppDbContext? existingDb = null)
    {
        EnsureCanUse(user);
        await using var owned = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? owned!;
        // Full check, including planning, thresholds and balances, before anything is written.
        var check = await CheckAsync(db, r, user, true);
        if (check.Errors.Count > 0) throw new InvalidOperationException(string.Join("\n", check.Errors));
        await using var tx = await db.Database.BeginNestableTransactionAsync();
        // Saving and posting share one transaction. If posting fails (locked date, unbalanced
        // entry, cash shortfall), the commit is never reached, so the draft changes are not
        // committed either.
        var op = await UpsertAsync(db, r, user);
        await PostAsync(db, op, r, user);
        // The outbox record is written inside the same transaction, so it is committed together
        // with the entries.
        await CloudOutbox.RecordAsync(db, "misc_operation.validated", () => CloudPayloads.MiscOperationValidatedAsync(db, op.Id), op.DateValidation);
        await tx.CommitAsync();
        NotifyChanged();
        // Cash screens are notified only when a cash movement was recorded and a session linked.
        if (op.CashSessionId != null) CashRegisterService.NotifySessionChanged();
        return op;
    }

    /// <summary>Valide une liste de brouillons en continu : chacun passe ses propres contrôles, les erreurs par opération sont collectées.</summary>
    public static async Task<(int count, List<string> errors)> ValidateDraftsAsync(IEnumerable<int> ids, User user)
    {
        EnsureCanUse(user);
        var errors = new List<string>();
        var count = 0;
        // Duplicate ids are processed once.
        foreach (var id in ids.Distinct())
        {
            var label = $"#{id}";
            try
            {
                // Each operation is read in its own short-lived context and turned into a request.
                // ValidateAsync then opens a fresh context of its own.
                var db = new AppDbContext();
                MiscOperationRequest? request;
                await using (db)
                {
                    var op = await db.MiscOperations.AsNoTracking().Include(o => o.Lines).Include(o => o.Attachments)
                        .FirstOrDefaultAsync(o => o.Id == id);
                    // A missing or non-draft operation is skipped silently: it is neither counted
                    // nor reported.
                    if (op == null || !op.IsDraft) continue;
                    // For the error list, the label switches from the id to the operation's name
                    // once it is known.
                    label = "« " + op.Libelle + " »";
                    request = ToRequest(op);
                }
                // Each validation commits on its own, so a later failure does not undo operations
                // already validated.
                await ValidateAsync(request, user);
                count++;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                // Only validation and permission errors are collected, each flattened to one line.
                // Any other exception stops the loop and propagates.
                errors.Add(label + " : " + ex.Message.Replace("\n", " "));
            }
        }
        return (count, errors);
    }

    /// <summary>Recharge la saisie d'un brouillon sous forme de requête (écran « Nouvelle opération »).</summary>
    public static MiscOperationRequest ToRequest(MiscOperation op) => new()
    {
        Id = op.Id,
        Type = op.Type,
        Date = op.Date,
        Libelle = op.Libelle,
        Description = op.Description,
        ReferencePiece = op.ReferencePiece,
        NatureId = op.NatureId,
        AccountId = op.AccountId,
        MontantTTC = op.MontantTTC,
        TauxTVA = op.TauxTVA,
        Exonere = op.Exonere,
        TvaApplicable = op.TvaApplicable,
        ModePaiement = op.ModePaiement,
        TreasuryAccountId = op.TreasuryAccountId,
        DestinationAccountId = op.DestinationAccountId,
        ReferencePaiement = op.ReferencePaiement,
        DateEcheance = op.DateEcheance,
        TiersType = op.TiersType,
        TiersId = op.TiersId,
        TiersNom = op.TiersNom,
        Lines = op.Lines.OrderBy(l => l.Ordre).Select(l => new MiscLineInput
        {
            AccountId = l.AccountId,
            Libelle = l.Libelle,
            Debit = l.Debit,
            Credit = l.Credit,
            TiersNom = l.TiersNom
        }).ToList(),
        KeptAttachmentCount = op.Attachments.Count,
        // Reprise à l'identique : rouvrir un brouillon qui se répète ne recrée pas de procédure.
        RecurrenceId = op.RecurrenceId
    };

    private static async Task PostAsync(AppDbContext db, MiscOperation op, MiscOperationRequest r, User user)
    {
        // AssertDateNotLocked and EnsureOpenFiscalYearAsync run before numbering. The fiscal year
        // they return supplies FiscalYearId and the entry numbering.
        AccountingService.AssertDateNotLocked(op.Date, db);
        var fy = await AccountingService.EnsureOpenFiscalYearAsync(op.Date, db);
        // The number is assigned per year before planning, so entry labels and Piece carry it.
        op.Numero = AppDbContext.GetNextMiscOperationNumber(db, op.Date.Year);

        // Plans again with the real number. The request r, not the stored entity, drives the
        // entries.
        var plan = await PlanEntriesAsync(db, r, op.Numero);
        var entryIds = new List<int>();
        foreach (var planned in plan)
        {
            var entry = new JournalEntry
            {
                Numero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, op.Date.Year),
                Date = op.Date,
                JournalCode = planned.Journal,
                Piece = op.Numero,
                Libelle = planned.Libelle,
                FiscalYearId = fy.Id,
                Source = EntrySource,
                SourceType = SourceType,
                SourceId = op.Id,
                CreeParUserId = user.Id,
                DateCreation = DateTime.Now
            };
            foreach (var (account, libelle, debit, credit, tiersType, tiersId, tiersNom) in planned.Lines)
                entry.Lines.Add(new JournalLine { AccountId = account.Id, Libelle = libelle, Debit = debit, Credit = credit, TiersType = tiersType, TiersId = tiersId, TiersNom = tiersNom });
            // Each entry must have a positive total and equal debits and credits before it is
            // added.
            var totalDebit = entry.Lines.Sum(l => l.Debit);
            if (totalDebit <= 0 || totalDebit != entry.Lines.Sum(l => l.Credit))
                throw new InvalidOperationException("L'écriture n'est pas équilibrée.");
            db.JournalEntries.Add(entry);
            // Entries are saved one at a time, so each one gets its Id.
            await db.SaveChangesAsync();
            entryIds.Add(entry.Id);
        }
        // Planning yields one or two entries (two only for a split transfer). The first and second
        // ids are kept so CancelAsync can reverse each.
        op.JournalEntryId = entryIds.FirstOrDefault();
        op.SecondJournalEntryId = entryIds.Count > 1 ? entryIds[1] : null;

        // Cash movements are recorded after the entries. A shortfall here throws, and
        // ValidateAsync then never commits.
        await AddCashMovementsAsync(db, op, user, false);

        // The status and validator are set last, so a failure at any earlier step leaves nothing
        // committed.
        op.Statut = "Validee";
        op.ValideParUserId = user.Id;
        op.DateValidation = DateTime.Now;
        await db.SaveChangesAsync();
        AuditService.Log("Comptabilite", "OperationValidee",
            $"{op.TypeDisplay} {op.Numero} « {op.Libelle} » de {AppConfig.FormatAmount(op.MontantTTC)} validée.",
            SourceType, op.Id.ToString(CultureInfo.InvariantCulture), new { op.Numero, op.MontantTTC, Ecritures = entryIds }, user, db);
        LoggerService.Log("OPERATIONS", $"{op.TypeDisplay} {op.Numero} « {op.Libelle} » de {AppConfig.FormatAmount(op.MontantTTC)} validée par {user.Nom} (#{user.Id}).");
    }

    /// <summary>
    /// Crée (ou annule, avec <paramref name="reverse"/>) les mouvements de caisse liés à l'opération,
    /// dans la session de caisse ouverte (à l'annulation, celle de l'opération d'origine).
    /// </summary>
    private static async Task AddCashMovementsAsync(AppDbContext db, MiscOperation op, User user, bool reverse)
    {
        // Manual entries never move cash.
        if (op.Type == "Ecriture") return;
        var movements = new List<(int accountId, bool outflow)>();
        // The treasury side is an outflow unless the operation is a receipt, so it is one for an
        // expense or for a transfer's source. A transfer's destination is an inflow.
        if (op.TreasuryAccountId != null) movements.Add((op.TreasuryAccountId.Value, op.Type != "Recette"));
        if (op.Type == "Virement" && op.DestinationAccountId != null) movements.Add((op.DestinationAccountId.Value, false));
        foreach (var (accountId, outflowOriginal) in movements)
        {
            // Only cash accounts produce movements. Bank and mobile money sides are skipped.
            var involved = await db.Accounts.AsNoTracking().FirstAsync(a => a.Id == accountId);
            if (involved.Type != "Caisse") continue;
            // On reversal, an operation posted without a cash session has no movement to undo.
            if (reverse && op.CashSessionId == null) continue;
            // A reversal targets the session recorded at posting; posting uses the active session.
            var session = await CashRegisterService.ResolveActiveSessionAsync(db, null, reverse ? op.CashSessionId : null);
            if (session == null)
            {
                // Without a session, a reversal always fails. Posting fails only when the setting
                // requires an open session; otherwise the operation is posted with no movement.
                if (reverse || AppConfig.RequireOpenSessionToSell)
                    throw new InvalidOperationException(reverse
                        ? "Aucune caisse n'est ouverte : ouvrez une session de caisse pour annuler une opération en espèces."
                        : "Aucune caisse n'est ouverte : ouvrez une session de caisse.");
                continue;
            }
            // A reversal flips the direction, so an expense's outflow is undone by an inflow.
            var outflow = reverse ? !outflowOriginal : outflowOriginal;
            var amount = Math.Round(op.MontantTTC);
            // Every outflow, including a reversed receipt, may not exceed the cash the session
            // expects.
            if (outflow)
            {
                var attendues = CashRegisterService.ComputeExpectedCash(session.Id, db);
                if (amount > attendues)
                    throw new InvalidOperationException($"Le montant ({AppConfig.FormatAmount(amount)}) dépasse les espèces attendues en caisse ({AppConfig.FormatAmount(attendues)}).");
            }
            // Motif by type: an incoming transfer is a cash top-up, and an outgoing one is a bank
            // deposit when the destination is a bank.
            var motif = op.Type switch
            {
                "Depense" => "Dépense",
                "Virement" when !outflow || reverse => "Approvisionnement de la caisse",
                "Virement" => await db.Accounts.AsNoTracking().AnyAsync(a => a.Id == op.DestinationAccountId && a.Type == "Banque")
                    ? "Dépôt en banque" : "Virement interne",
                _ => "Recette diverse"
            };
            // On reversal, the motif chosen above is replaced by a single cancellation motif.
            if (reverse) motif = "Annulation opération diverse";
            // For expenses, CategorieDepense holds the charge account's number, and the movement
            // keeps the operation's VAT.
            var movement = new CashMovement
            {
                SessionId = session.Id,
                Type = outflow ? "Sortie" : "Entree",
                Montant = amount,
                MontantTVA = op.Type == "Depense" ? op.MontantTVA : 0m,
                Motif = motif,
                CategorieDepense = op.Type == "Depense"
                    ? await db.Accounts.AsNoTracking()
                          .Where(a => a.Id == op.AccountId).Select(a => a.Numero).FirstOrDefaultAsync()
                    : null,
                Libelle = (reverse ? "Annulation " : string.Empty) + op.Numero + " : " + op.Libelle,
                Date = DateTime.Now,
                UserId = user.Id,
                SourceType = SourceType,
                SourceId = op.Id
            };
            db.CashMovements.Add(movement);
            // The movement is saved first so that the session's expected cash can be recomputed
            // with it included.
            await db.SaveChangesAsync();
            session.EspecesAttendues = CashRegisterService.ComputeExpectedCash(session.Id, db);
            // The session is recorded on the operation only at posting, so a reversal goes back to
            // that same session.
            if (!reverse) op.CashSessionId = session.Id;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>Met à jour la description et ajoute des pièces jointes sur une opération déjà validée (aucune autre donnée ne change).</summary>
    public static async Task UpdateValidatedExtrasAsync(int id, string? description, List<MiscAttachmentInput> newAttachments, User user)
    {
        EnsureCanUse(user);
        await using var db = new AppDbContext();
        // Only attachments are loaded and no status is tested. No removals are passed, so existing
        // attachments all stay.
        var op = await db.MiscOperations.Include(o => o.Attachments).FirstOrDefaultAsync(o => o.Id == id)
                 ?? throw new InvalidOperationException("Opération introuvable.");
        var before = op.Description;
        op.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        // A request carrying only new attachments reuses the size check and hashing.
        ApplyAttachments(db, op, new MiscOperationRequest { NewAttachments = newAttachments }, user);
        op.DateModification = DateTime.Now;
        await db.SaveChangesAsync();
        CloudSync.RequestCatalogSync(false);
        // The audit notes whether the description changed and how many files were added.
        AuditService.Log("Comptabilite", "OperationModifiee",
            $"{op.TypeDisplay} {op.NumeroDisplay} : {(before != op.Description ? "description modifiée" : "description inchangée")}{(newAttachments.Count > 0 ? $", {newAttachments.Count} pièce(s) jointe(s) ajoutée(s)" : string.Empty)}.",
            SourceType, id.ToString(CultureInfo.InvariantCulture),
            new { DescriptionAvant = before, DescriptionApres = op.Description, PJAjoutees = newAttachments.Select(a => a.FileName) }, user, db);
        NotifyChanged();
    }

    /// <summary>Supprime un brouillon (les validées s'annulent, elles ne se suppriment jamais).</summary>
    public static async Task DeleteDraftAsync(int id, User user)
    {
        EnsureCanUse(user);
        await using var db = new AppDbContext();
        var op = await db.MiscOperations.FirstOrDefaultAsync(o => o.Id == id) ?? throw new InvalidOperationException("Opération introuvable.");
        // Validated and cancelled operations cannot be deleted. Only drafts are removed.
        if (!op.IsDraft) throw new InvalidOperationException("Une opération validée ne se supprime jamais : annulez-la (une écriture d'extourne est créée).");
        // Removing the operation is saved with a single SaveChangesAsync, without an explicit
        // transaction.
        db.MiscOperations.Remove(op);
        await db.SaveChangesAsync();
        CloudSync.RequestCatalogSync(false);
        AuditService.Log("Comptabilite", "BrouillonSupprime",
            $"Brouillon « {op.Libelle} » ({op.TypeDisplay}, {AppConfig.FormatAmount(op.MontantTTC)}) supprimé.", SourceType, id.ToString(CultureInfo.InvariantCulture), null, user, db);
        NotifyChanged();
    }

    /// <summary>La période au <paramref name="date"/> est-elle clôturée ?</summary>
    public static async Task<bool> IsPeriodLockedAsync(DateTime date)
    {
        await using var db = new AppDbContext();
        var lock_ = await AccountingService.GetLockDateAsync(db);
        // The lock is inclusive: a date equal to the lock date counts as closed.
        return lock_ != null && date.Date <= lock_.Value;
    }

    /// <summary>
    /// Annule une opération validée par une extourne (l'écriture d'origine reste). Une dépense sur laquelle un
    /// règlement ou un avoir fournisseur a déjà été imputé ne peut plus être annulée.
    /// </summary>
    /// <param name="correctionAtToday">Période clôturée : l'extourne est passée à la date du jour.</param>
    public static async Task<MiscOperation> CancelAsync(int id, string motif, User user, bool correctionAtToday, AppDbContext? existingDb = null)
    {
        EnsureCanUse(user);
        // The motif is tested before any context is opened.
        if (string.IsNullOrWhiteSpace(motif)) throw new InvalidOperationException("Le motif de l'annulation est obligatoire.");
        await using var owned = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? owned!;
        // Every check and write below runs inside this one transaction, up to the commit.
        await using var tx = await db.Database.BeginNestableTransactionAsync();
        var op = await db.MiscOperations.FirstOrDefaultAsync(o => o.Id == id) ?? throw new InvalidOperationException("Opération introuvable.");
        // Only validated operations can be cancelled. Drafts must be deleted, and already
        // cancelled ones are refused.
        if (!op.IsValidated) throw new InvalidOperationException(op.IsDraft ? "Un brouillon ne s'annule pas : supprimez-le." : "Cette opération est déjà annulée.");
        // A supplier payment or credit note already allocated to this operation blocks
        // cancellation.
        if (await db.SupplierPaymentAllocations.AnyAsync(a => a.SourceType == SourceType && a.SourceId == id))
            throw new InvalidOperationException("Un règlement fournisseur a déjà été imputé sur cette dépense : elle ne peut plus être annulée.");
        if (await db.SupplierCreditAllocations.AnyAsync(a => a.SourceType == SourceType && a.SourceId == id))
            throw new InvalidOperationException("Un avoir fournisseur a déjà été imputé sur cette dépense : elle ne peut plus être annulée.");
        var lockDate = await AccountingService.GetLockDateAsync(db);
        // When the operation's period is closed, cancellation is allowed only as a correction
        // dated today. Otherwise the reversal keeps the operation's own date.
        var locked = lockDate.HasValue && op.Date.Date <= lockDate.Value;
        if (locked && !correctionAtToday)
            throw new InvalidOperationException("La période de cette opération est clôturée (jusqu'au " + AppConfig.FormatDate(lockDate!.Value) + ") : seule une écriture de correction à la date du jour est possible.");
        var date = locked ? DateTime.Today : op.Date.Date;
        var settings = MiscOperationSettings.Load(db);
        // Same admin threshold as validation, but here a non-admin gets
        // UnauthorizedAccessException.
        if (settings.ValidationAdminActive && op.MontantTTC > settings.SeuilValidationAdmin && !user.IsAdmin)
            throw new UnauthorizedAccessException("Au-delà de " + AppConfig.FormatAmount(settings.SeuilValidationAdmin) + ", seul un administrateur peut annuler l'opération.");

        // Each posted entry is reversed through AccountingService at the chosen date. The original
        // entries stay in place.
        if (op.JournalEntryId is { } entryId)
            op.ReversalEntryId = (await AccountingService.ReverseEntryAsync(entryId, date, motif.Trim(), user.Id, db)).Id;
        if (op.SecondJournalEntryId is { } secondEntryId)
            op.SecondReversalEntryId = (await AccountingService.ReverseEntryAsync(secondEntryId, date, motif.Trim(), user.Id, db)).Id;
        // Cash is reversed after the entries. A missing session or a cash shortfall throws before
        // the commit.
        await AddCashMovementsAsync(db, op, user, true);

        // The status changes only after the reversals succeed.
        op.Statut = "Annulee";
        op.MotifAnnulation = motif.Trim();
        op.DateAnnulation = DateTime.Now;
        op.AnnuleParUserId = user.Id;
        await db.SaveChangesAsync();
        AuditService.Log("Comptabilite", "OperationAnnulee",
            $"{op.TypeDisplay} {op.Numero} « {op.Libelle} » annulée{(locked ? " par une écriture de correction du jour (période clôturée)" : string.Empty)} : {op.MotifAnnulation}.",
            SourceType, id.ToString(CultureInfo.InvariantCulture), new { op.MotifAnnulation, ExtourneEcriture = op.ReversalEntryId, Date = date }, user, db);
        // The outbox record is written inside the transaction, so it is committed together with
        // the cancellation.
        await CloudOutbox.RecordAsync(db, "misc_operation.cancelled", () => CloudPayloads.MiscOperationCancelledAsync(db, op.Id), op.DateAnnulation);
        await tx.CommitAsync();
        LoggerService.Log("OPERATIONS", $"{op.TypeDisplay} {op.Numero} annulée par {user.Nom} (#{user.Id}) : {op.MotifAnnulation}.");
        NotifyChanged();
        // Cash screens are notified only when the operation had a cash session.
        if (op.CashSessionId != null) CashRegisterService.NotifySessionChanged();
        return op;
    }

    /// <summary>Annule une dépense « orpheline » signalée par l'audit (sans opération associée) via <see cref="ExpenseService.CancelExpenseAsync"/>.</summary>
    public static async Task CancelLegacyExpenseAsync(int expenseId, string motif, User user)
    {
        EnsureCanUse(user);
        // The motif is required but is used only in the audit entry below.
        if (string.IsNullOrWhiteSpace(motif)) throw new InvalidOperationException("Le motif de l'annulation est obligatoire.");
        await using var db = new AppDbContext();
        // The cancellation itself is done by ExpenseService on this context. Its result supplies
        // the number and label for the audit.
        var expense = await ExpenseService.CancelExpenseAsync(expenseId, user, db);
        AuditService.Log("Comptabilite", "DepenseAnnulee",
            $"Dépense {expense.Numero} « {expense.Libelle} » annulée depuis « Opérations diverses » : {motif.Trim()}.",
            nameof(Expense), expenseId.ToString(CultureInfo.InvariantCulture), new { motif = motif.Trim() }, user, db);
        NotifyChanged();
    }
}
