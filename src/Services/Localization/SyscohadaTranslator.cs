/*
 * Builds display labels for chart-of-accounts entries that keep the given French title and, in
 * English or pseudo mode, append an English supplement in parentheses. GetEnglishSupplement drives
 * all resolution: it tries the trimmed number as an exact key of ByAccountNumber, then its
 * prefixes from four digits down to two, then the trimmed French title in ByFrenchTitle, and
 * finally splits a "number - title" string with AccountPrefixRegex and starts again. FormatAccount
 * assembles the label from a separate number and title, while TryFormatCombinedAccountString
 * parses an already combined string before calling the same resolver. The two dictionaries and the
 * compiled regex are static read-only fields built once, so no call depends on another having run
 * first.
 */
using System.Text.RegularExpressions;

namespace Mon_Gestionnaire_Pro.Services.Localization;

/// <summary>
/// Référentiel local des supplements de traduction PCG/SYSCOHADA vers l'anglais
/// comptable courant. Permet de construire le libelle de reference affiché à
/// l'utilisateur (ex: "411 - Clients (Customers / Accounts receivable)") sans
/// jamais modifier le libelle francais fourni.
///
/// Priorité de résolution du libelle anglais pour un libelle de compte numeroté :
/// 1. Numero exact dans <see cref="ByAccountNumber"/>.
/// 2. Fallback hierarchique sur le prefixe le plus specifique present dans le
///    glossaire (ex: "411000" -> "4110" -> "411" -> "41"), afin de couvrir
///    les sous-comptes 8 chiffres sans dupliquer chaque ligne du plan comptable
///    local. Une traduction anormalement trompeuse (ex: "401 – Suppliers and
///    related accounts") est ainsi evitee en favorisant "401 –
///    Suppliers / Accounts payable".
/// 3. Les comptes sans numero ou au numero inconnu sont resolus par titre
///    francais (<see cref="ByFrenchTitle"/>).
/// </summary>
public static class SyscohadaTranslator
{
    /// <summary>
    /// Renvoie le supplement anglais d'un compte, d'abord par numero puis par
    /// titre francais, ou null si aucun supplement n'est connu.
    /// </summary>
    public static string GetEnglishSupplement(string numero, string officialFrenchLibelle = null)
    {
        // A blank or null number skips straight to the title lookup, and a non-blank number that
        // resolves nowhere also falls through to it instead of returning null at once.
        if (!string.IsNullOrWhiteSpace(numero))
        {
            // Trimming lets padded input such as " 411 " hit the key "411"; inner characters are
            // kept, so a number containing spaces or letters simply fails every lookup.
            string cleanNumero = numero.Trim();

            // The exact key always wins over any prefix, so a specific entry such as "4011"
            // (Suppliers) is preferred to its parent "401".
            if (ByAccountNumber.TryGetValue(cleanNumero, out var english))
                return english;

            // Fallback hiérarchique vers le préfixe de référence le plus spécifique
            // (couvre les sous-comptes 8 chiffres sans multiplier les entrées).
            for (int length = Math.Min(cleanNumero.Length - 1, 4); length >= 2; length--)
            {
                // The loop starts one character shorter than the number, capped at four, and stops
                // at two, so the slice never runs past the string and one-digit prefixes are never
                // tried. For "411000", length 4 tries "4110" (absent), then length 3 finds "411".
                // A two-character number starts at length 1, so the loop body never runs.
                string prefix = cleanNumero[..length];
                // The first hit returns, so the longest matching prefix decides: "891" tries only
                // "89" and yields "Income tax", while "40119" tries "4011" first and yields
                // "Suppliers" rather than the "401" entry.
                if (ByAccountNumber.TryGetValue(prefix, out var prefixed))
                    return prefixed;
            }
        }

        // Comptes sans numéro ou au numéro inconnu : résolution par titre.
        if (!string.IsNullOrWhiteSpace(officialFrenchLibelle))
        {
            // The title is trimmed because ByFrenchTitle keys carry no surrounding spaces; the
            // comparer ignores case but not accents, so "Etat, TVA due" without the accent does
            // not match "État, TVA due".
            string cleanFr = officialFrenchLibelle.Trim();
            if (ByFrenchTitle.TryGetValue(cleanFr, out var english))
                return english;

            // A title that is itself a combined label, such as "411 - Clients", is split into
            // number and title and resolved again from the top. The pattern needs 2 to 6 leading
            // digits, optional spaces, a hyphen, em dash or colon, then the title; text with seven
            // or more leading digits does not match.
            var match = AccountPrefixRegex.Match(cleanFr);
            // Recursion ends because the title passed down is a strict substring of the current
            // one; "411 - Clients" resolves on the recursive call through the number "411" to
            // "Customers / Accounts receivable".
            if (match.Success)
                return GetEnglishSupplement(match.Groups[1].Value, match.Groups[2].Value);
        }

        // Null means no supplement is known; both formatters test the result with
        // IsNullOrWhiteSpace and then keep the French label unchanged.
        return null;
    }

    /// <summary>
    /// Construit le libelle affiche: "{numero} - {LibelleOfficielFrancais} ({EnglishSupplement})".
    /// Le libelle francais officiel est toujours conserve tel quel, sans remplacement.
    /// </summary>
    public static string FormatAccount(string numero, string officialFrenchLibelle, bool isEnglish, bool isPseudo = false)
    {
        // Without a number the French title is used as given (null becomes empty, no trimming);
        // with one, both parts are trimmed and joined by " - ", so " 411 " and "Clients " give
        // "411 - Clients".
        string baseLabel = string.IsNullOrWhiteSpace(numero)
            ? (officialFrenchLibelle ?? string.Empty)
            : $"{numero.Trim()} - {officialFrenchLibelle?.Trim()}";

        // Either flag enables the supplement; isPseudo adds it even when the display language is
        // not English.
        if (!isEnglish && !isPseudo)
        {
            // In French mode the label is returned before any lookup, so neither glossary is
            // consulted.
            return baseLabel;
        }

        // Passing both arguments lets an unknown number still resolve through the title: number
        // "99" has no exact key and is too short for prefixes, so title "Caisse" gives "Cash on
        // hand".
        string english = GetEnglishSupplement(numero, officialFrenchLibelle);
        if (string.IsNullOrWhiteSpace(english))
        {
            // A missing supplement returns the plain label rather than appending empty
            // parentheses; a blank number with title "Caisse", by contrast, reaches the append and
            // gives "Caisse (Cash on hand)".
            return baseLabel;
        }

        // Idempotence : ne pas empiler un supplement deja present.
        if (baseLabel.Contains($"({english})", StringComparison.OrdinalIgnoreCase))
            return baseLabel;

        // Example: number "411000" and title "Clients" in English mode resolve through the prefix
        // "411" and yield "411000 - Clients (Customers / Accounts receivable)".
        return $"{baseLabel} ({english})";
    }

    /// <summary>
    /// Enrichit un libelle d'entree comptable pré-formate ("401 - Fournisseurs")
    /// en lui ajoutant le supplement anglais. Renvoie false si aucun supplement
    /// n'est ajoute.
    /// </summary>
    public static bool TryFormatCombinedAccountString(string input, bool isEnglish, out string formatted)
    {
        // Assigning the input first means every false return hands the caller the original string
        // untouched, including null or blank input.
        formatted = input;
        // Unlike FormatAccount there is no pseudo flag here; only English mode enriches the
        // string.
        if (!isEnglish || string.IsNullOrWhiteSpace(input))
            return false;

        // Same pattern as the title fallback in GetEnglishSupplement: a 2 to 6 digit number, a
        // hyphen, em dash or colon, then the title; a bare title without a leading number is left
        // alone.
        var match = AccountPrefixRegex.Match(input);
        if (!match.Success)
            return false;

        string numero = match.Groups[1].Value;
        // The title group comes back without trailing spaces because its lazy match is followed by
        // optional whitespace anchored at the end of the string.
        string libelle = match.Groups[2].Value;

        // A title ending with a closing parenthesis is taken as already carrying a supplement,
        // which keeps repeated calls from stacking a second "(...)"; any French title that merely
        // ends in a parenthesis is skipped as well.
        if (libelle.EndsWith(")", StringComparison.Ordinal))
            return false;

        // The number is tried before the title, with the same exact-then-prefix order used by
        // FormatAccount.
        string english = GetEnglishSupplement(numero, libelle);
        // True is returned only when text is actually appended, so an unresolved account leaves
        // the input as it was.
        if (string.IsNullOrWhiteSpace(english))
            return false;

        // The supplement is appended to the trimmed original input, keeping the caller's separator
        // and spacing: "401 - Fournisseurs" becomes "401 - Fournisseurs (Suppliers / Accounts
        // payable)", and an em dash form stays as written.
        formatted = $"{input.Trim()} ({english})";
        return true;
    }

    // Reconnaît un compte de 2 à 6 chiffres en tête, suivi d'un séparateur
    // (tiret, tiret long ou deux-points).
    private static readonly Regex AccountPrefixRegex = new(
        @"^\s*(\d{2,6})\s*[-—:]\s*(.+?)\s*$",
        RegexOptions.Compiled);

    // Surcharges anglaises par numéro de compte, sans jamais polluer le
    // libellé officiel français.
    //
    // Voir aussi GetEnglishSupplement : après échec du numero exact, la
    // méthode applique un fallback hiérarchique vers le préfixe le plus
    // spécifique (ex: "411000" -> "411", "6011" -> "601", "7011" -> "701",
    // "891" -> "89"), ce qui chaîne les sous-comptes 8 chiffres et les
    // subdivisions 7xx/89 vers ce glossaire sans en faire une ligne chacun.
    private static readonly Dictionary<string, string> ByAccountNumber = new(StringComparer.OrdinalIgnoreCase)
    {
        ["10"] = "Capital",
        ["101"] = "Share capital",
        ["1011"] = "Subscribed capital, not called",
        ["1012"] = "Subscribed capital, called, unpaid",
        ["1013"] = "Subscribed capital, called, paid, non-amortized",
        ["103"] = "Owner's capital",
        ["104"] = "Owner's current account",
        ["105"] = "Share premiums",
        ["106"] = "Revaluation reserves",

        ["11"] = "Reserves",
        ["111"] = "Legal reserve",
        ["112"] = "Statutory or contractual reserves",
        ["118"] = "Other reserves",

        ["12"] = "Retained earnings",
        ["121"] = "Retained earnings (credit)",
        ["129"] = "Retained earnings (deficit / debit)",

        ["13"] = "Net income for the fiscal year",
        ["131"] = "Net income: profit",
        ["139"] = "Net income: loss",

        ["14"] = "Investment grants",
        ["15"] = "Regulated provisions and similar funds",

        ["16"] = "Borrowings and similar financial liabilities",
        ["161"] = "Bonds",
        ["162"] = "Bank loans and borrowings",
        ["165"] = "Deposits and guarantees received",

        ["17"] = "Lease liabilities",
        ["18"] = "Liabilities linked to equity investments and liaison accounts",
        ["19"] = "Provisions for risks and charges",

        ["20"] = "Capitalized expenses",
        ["21"] = "Intangible assets",
        ["212"] = "Patents, licenses, concessions and similar rights",
        ["213"] = "Software and websites",
        ["215"] = "Goodwill",

        ["22"] = "Land",
        ["23"] = "Buildings, installations and fittings",
        ["24"] = "Equipment, furniture and biological assets",
        ["241"] = "Industrial and commercial equipment and tools",
        ["244"] = "Office equipment and furniture",
        ["2441"] = "Office equipment",
        ["2442"] = "Computer equipment",
        ["2444"] = "Office furniture",
        ["245"] = "Transport equipment",
        ["25"] = "Advances and prepayments on fixed assets",
        ["26"] = "Equity investments",
        ["27"] = "Other financial assets",
        ["275"] = "Deposits and guarantees paid",
        ["28"] = "Depreciation of fixed assets",
        ["29"] = "Impairment of fixed assets",

        ["31"] = "Merchandise / Goods for resale",
        ["311"] = "Merchandise inventory",
        ["32"] = "Raw materials and related supplies",
        ["33"] = "Other supplies",
        ["36"] = "Finished goods",
        ["38"] = "Inventory in transit, on consignment or in warehouse",
        ["39"] = "Impairment of inventory",
        ["391"] = "Impairment of merchandise inventory",

        ["40"] = "Suppliers and related accounts",
        ["401"] = "Suppliers / Accounts payable",
        ["4011"] = "Suppliers",
        ["402"] = "Suppliers, notes payable",
        ["408"] = "Suppliers, accrued invoices",
        ["409"] = "Debtor suppliers",
        ["4091"] = "Supplier advances and prepayments paid",

        ["41"] = "Customers and related accounts",
        ["411"] = "Customers / Accounts receivable",
        ["4111"] = "Customers",
        ["412"] = "Customers, notes receivable",
        ["416"] = "Doubtful or disputed customer accounts",
        ["418"] = "Customers, accrued revenue",
        ["419"] = "Creditor customers",
        ["4191"] = "Customer advances and prepayments received",

        ["42"] = "Personnel",
        ["421"] = "Personnel, advances and prepayments",
        ["422"] = "Wages and salaries payable",

        ["43"] = "Social security and other social agencies",
        ["431"] = "Social security payable",

        ["44"] = "State and public authorities",
        ["441"] = "State, corporate income tax",
        ["442"] = "Other taxes and duties payable",
        ["443"] = "Output VAT",
        ["4431"] = "Output VAT on sales",
        ["4432"] = "Output VAT on services rendered",
        ["444"] = "VAT due or VAT credit",
        ["4441"] = "VAT payable",
        ["4449"] = "VAT credit carried forward",
        ["445"] = "Input / Recoverable VAT",
        ["4451"] = "Recoverable VAT on fixed assets",
        ["4452"] = "Input VAT on purchases",
        ["4454"] = "Input VAT on external services and expenses",
        ["447"] = "Withholding taxes",

        ["46"] = "Shareholders and group",
        ["462"] = "Shareholders, current accounts",

        ["47"] = "Sundry debtors and creditors",
        ["471"] = "Pending / suspense accounts",
        ["4711"] = "Sundry debtors",
        ["4712"] = "Sundry creditors",
        ["476"] = "Prepaid expenses",
        ["477"] = "Deferred income",
        ["49"] = "Impairment and short-term provisions (third parties)",
        ["491"] = "Impairment of customer accounts",

        ["50"] = "Marketable securities",
        ["51"] = "Values to be collected",
        ["512"] = "Local banks",
        ["513"] = "Checks to be cashed",

        ["52"] = "Banks",
        ["521"] = "Local banks",
        ["5211"] = "Main bank account",

        ["53"] = "Financial institutions and similar bodies",
        ["531"] = "Electronic money / Mobile Money",

        ["55"] = "Electronic money instruments",
        ["552"] = "Mobile Money wallet",

        ["56"] = "Treasury banks and discount credits",

        ["57"] = "Cash",
        ["571"] = "Cash on hand",
        ["5711"] = "Main cash register",

        ["58"] = "Internal transfers and cash advances",
        ["585"] = "Internal cash transfers",
        ["59"] = "Impairment of cash and short-term risks",

        ["60"] = "Purchases and inventory changes",
        ["601"] = "Purchases of goods for resale",
        ["602"] = "Purchases of raw materials and related supplies",
        ["603"] = "Changes in inventory of purchased items",
        ["6031"] = "Changes in inventory of goods",
        ["604"] = "Purchases of consumable supplies",
        ["605"] = "Other purchases (utilities, fuel, office supplies)",
        ["6051"] = "Non-stockable supplies: water",
        ["6052"] = "Non-stockable supplies: electricity",
        ["6053"] = "Non-stockable supplies: other energy / fuel",
        ["6055"] = "Non-stockable office supplies",
        ["608"] = "Purchases of packaging",

        ["61"] = "Transport",
        ["611"] = "Freight and transport on purchases",
        ["612"] = "Freight and transport on sales",
        ["613"] = "Transport for third parties",
        ["614"] = "Staff transport",
        ["616"] = "Postage and courier",
        ["618"] = "Other transport expenses",

        ["62"] = "External services",
        ["621"] = "General subcontracting",
        ["622"] = "Rent and lease expenses",
        ["623"] = "Leasing and similar rentals",
        ["624"] = "Maintenance and repairs",
        ["625"] = "Insurance premiums",
        ["626"] = "Studies, research and documentation",
        ["627"] = "Advertising and public relations",
        ["628"] = "Telecommunications expenses",

        ["63"] = "Other external services",
        ["631"] = "Bank charges",
        ["632"] = "Professional and consulting fees",
        ["633"] = "Staff training expenses",
        ["634"] = "Royalties for patents, licenses and software",
        ["635"] = "Subscriptions and dues",
        ["638"] = "Other external charges (reception, missions)",

        ["64"] = "Taxes and duties",
        ["641"] = "Direct taxes and duties",
        ["645"] = "Indirect taxes and duties",
        ["646"] = "Registration duties and stamp taxes",
        ["647"] = "Tax penalties and fines",
        ["648"] = "Other taxes and duties",

        ["65"] = "Other operating expenses",
        ["651"] = "Losses on customer receivables and other tiers",
        ["658"] = "Miscellaneous operating expenses",
        ["659"] = "Operating impairment and short-term risk charges",

        ["66"] = "Personnel expenses",
        ["661"] = "Direct employee compensation / Salaries",
        ["662"] = "Bonuses and allowances",
        ["663"] = "Flat-rate allowances paid to staff",
        ["664"] = "Employer social contributions",
        ["668"] = "Other social expenses",

        ["67"] = "Financial expenses and similar charges",
        ["671"] = "Interest on borrowings",
        ["673"] = "Cash discounts granted",
        ["674"] = "Other interest",
        ["676"] = "Foreign exchange losses",

        ["68"] = "Depreciation and provision allocations",
        ["681"] = "Operating depreciation allocations",

        ["69"] = "Impairment and provision charges",

        ["70"] = "Sales",
        ["701"] = "Sales of goods",
        ["702"] = "Sales of finished products",
        ["704"] = "Works",
        ["705"] = "Studies and research billed",
        ["706"] = "Services rendered",
        ["707"] = "Ancillary operating income",
        ["7071"] = "Billed port, packaging and other expenses",

        ["71"] = "Operating grants and subsidies",
        ["711"] = "Operating grants",

        ["72"] = "Capitalized production",
        ["73"] = "Changes in inventory of manufactured goods",

        ["75"] = "Other operating income",
        ["758"] = "Miscellaneous operating income",
        ["759"] = "Reversals of operating impairment",

        ["77"] = "Financial and similar income",
        ["771"] = "Interest on loans and financial income",
        ["773"] = "Cash discounts obtained",
        ["776"] = "Foreign exchange gains",

        ["78"] = "Expense transfers",
        ["79"] = "Reversals of provisions and impairment",

        ["81"] = "Carrying value of disposals of fixed assets",
        ["82"] = "Proceeds from disposals of fixed assets",
        ["83"] = "Non-ordinary (HAO) expenses",
        ["84"] = "Non-ordinary (HAO) income",
        ["85"] = "Non-ordinary (HAO) allocations",
        ["86"] = "Non-ordinary (HAO) reversals",
        ["87"] = "Employee profit-sharing",
        ["88"] = "Balancing subsidies",
        ["89"] = "Income tax"
    };

    // Titres français normalisés → surcharge anglaise, pour les comptes
    // résolus sans numéro ou dont le numéro est absent du glossaire.
    // Le libelle francais officiel reste affiche seul en mode OFF.
    private static readonly Dictionary<string, string> ByFrenchTitle = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Capital social"] = "Share capital",
        ["Capital personnel"] = "Owner's capital",
        ["Report à nouveau créditeur"] = "Retained earnings (credit)",
        ["Report à nouveau débiteur"] = "Retained earnings (deficit / debit)",
        ["Résultat net : bénéfice"] = "Net income: profit",
        ["Résultat net : perte"] = "Net income: loss",
        ["Emprunts et dettes auprès des établissements de crédit"] = "Bank loans and borrowings",
        ["Marchandises"] = "Merchandise inventory",
        ["Fournisseurs"] = "Suppliers / Accounts payable",
        ["Fournisseurs, avances et acomptes versés"] = "Supplier advances paid",
        ["Clients"] = "Customers / Accounts receivable",
        ["Clients, avances et acomptes reçus"] = "Customer advances received",
        ["Personnel, rémunérations dues"] = "Wages and salaries payable",
        ["Sécurité sociale et organismes sociaux"] = "Social security payable",
        ["État, autres impôts et taxes"] = "Other taxes payable",
        ["TVA facturée sur ventes"] = "Output VAT on sales",
        ["État, TVA due"] = "VAT payable",
        ["État, crédit de TVA à reporter"] = "VAT credit carried forward",
        ["TVA récupérable sur achats"] = "Input VAT on purchases",
        ["TVA récupérable sur services extérieurs et autres charges"] = "Input VAT on external services and expenses",
        ["Débiteurs divers"] = "Sundry debtors",
        ["Créditeurs divers"] = "Sundry creditors",
        ["Banques locales"] = "Local banks",
        ["Banque"] = "Bank",
        ["Chèques postaux / Monnaie électronique"] = "Electronic money / Mobile Money",
        ["Mobile Money"] = "Mobile Money wallet",
        ["Caisse"] = "Cash on hand",
        ["Virements de fonds"] = "Internal cash transfers",
        ["Achats de marchandises"] = "Purchases of goods for resale",
        ["Variations des stocks de marchandises"] = "Changes in inventory of goods",
        ["Achats stockés de matières et fournitures consommables"] = "Purchases of consumable supplies",
        ["Autres achats"] = "Other purchases (utilities, fuel, office supplies)",
        ["Transports sur achats"] = "Freight and transport on purchases",
        ["Transports sur ventes"] = "Freight and transport on sales",
        ["Autres frais de transport"] = "Other transport expenses",
        ["Locations et charges locatives"] = "Rent and lease expenses",
        ["Entretien, réparations et maintenance"] = "Maintenance and repairs",
        ["Primes d'assurances"] = "Insurance premiums",
        ["Publicité, publications, relations publiques"] = "Advertising and public relations",
        ["Frais de télécommunications"] = "Telecommunications expenses",
        ["Frais bancaires"] = "Bank charges",
        ["Rémunérations d'intermédiaires et de conseils"] = "Professional and consulting fees",
        ["Impôts et taxes directs"] = "Direct taxes and duties",
        ["Charges diverses"] = "Miscellaneous operating expenses",
        ["Rémunérations directes versées au personnel"] = "Direct employee compensation / Salaries",
        ["Charges sociales"] = "Employer social contributions",
        ["Intérêts des emprunts"] = "Interest on borrowings",
        ["Ventes de marchandises"] = "Sales of goods",
        ["Services vendus"] = "Services rendered",
        ["Produits accessoires"] = "Ancillary operating income",
        ["Subventions d'exploitation"] = "Operating grants and subsidies",
        ["Produits divers"] = "Miscellaneous operating income",
        ["Intérêts de prêts et produits financiers"] = "Interest and financial income",
    };
}
