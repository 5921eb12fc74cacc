/*
 * Analyses three import kinds against the database without saving anything: opening balances for
 * customers or suppliers, suppliers, and customers. Each analysis loads the current records with
 * AsNoTracking and builds lookup dictionaries from them. It then walks the file rows, calling
 * r.Begin before reading a row, and adds one ImportRow per line. Example rows are skipped, and
 * errors and warnings are recorded through the reader. A row with no error gets a plan, a Create,
 * Update or Unchanged action and preview cells. The supplier and customer analyses make a first
 * pass over all rows to collect duplicate keys before the main loop.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Commissioning;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Analyse un fichier source contre la base : le lit, vérifie chaque ligne, repère
/// doublons, homonymes et liens manquants, puis décrit ce qui sera créé.
/// Rien n'est écrit en base et aucun fichier d'entrée n'est modifié. La base de
/// l'analyse est ce que <see cref="ImportApply"/> crée réellement : s'il ne peut pas
/// le créer, l'analyse ne le promet pas non plus.
/// </summary>
public static partial class ImportAnalyzer
{
    // ---------------------------------------------------------------- soldes -

    private static async Task AnalyzeOpeningBalancesAsync(AppDbContext db, ImportAnalysis a,
        ImportRowReader r, CancellationToken ct)
    {
        // The definition type "SoldesClients" selects the customer variant; any other type is
        // handled as supplier balances, and the resulting type string both filters the existing
        // items and goes into each plan.
        bool isCustomer = a.Definition.Type == "SoldesClients";
        string type = isCustomer ? "Client" : "Fournisseur";
        a.PreviewHeaders = isCustomer
            ? ImportApply.CustomerBalancePreviewHeaders
            : ImportApply.SupplierBalancePreviewHeaders;
        ImportTable table = a.Table;

        // This check runs before any row is read, so a validated go-live rejects the whole file
        // and leaves a.Rows empty.
        if (await GoLiveService.IsValidatedAsync(db))
        {
            a.FileError("La mise en service est validée : les soldes d'ouverture ne peuvent "
                        + "plus être importés ni modifiés.");
            return;
        }
        // A customer can only be identified by name or phone, so at least one of the two columns
        // must be mapped or no row could ever resolve.
        if (isCustomer && !r.IsMapped("client") && !r.IsMapped("telephone"))
        {
            a.FileError("Associez la colonne « Client » ou la colonne « Téléphone du client » : "
                        + "le client se retrouve par son nom ou son téléphone.");
            return;
        }

        // The supplier variant gets an empty list, which leaves the id map, the matcher and the
        // phone index empty.
        List<Customer> knownCustomers = isCustomer
            ? await db.Customers.AsNoTracking().ToListAsync(ct)
            : [];
        // Keys take the form "id:" plus the Id, the form in which matcher.Find results are looked
        // up; an id that is not in this map leaves the customer null and reports it as not found.
        Dictionary<string, Customer> customersById = knownCustomers.ToDictionary(
            c => $"id:{c.Id}", c => c);
        // The matcher is given no pending new customers, so a balance can only point at a customer
        // already in the database.
        CustomerMatcher matcher = new(knownCustomers, new List<NewCustomer>());
        // Customers without a phone are excluded. The index is used only when a row gives a phone
        // but no name, and a group of more than one customer makes that phone ambiguous.
        Dictionary<string, List<Customer>> byPhone = knownCustomers
            .Where(c => ImportText.Phone(c.Telephone).Length > 0)
            .GroupBy(c => ImportText.Phone(c.Telephone))
            .ToDictionary(g => g.Key, g => g.ToList());

        // Suppliers are keyed by normalized name; TryAdd keeps the first of several suppliers that
        // normalize to the same name.
        Dictionary<string, Supplier> suppliers = new(StringComparer.Ordinal);
        if (!isCustomer)
        {
            foreach (Supplier s in await db.Suppliers.AsNoTracking().ToListAsync(ct))
            {
                suppliers.TryAdd(SupplierNameNormalization.Normalize(s.Name), s);
            }
        }

        // Existing items are keyed as tiers id, a pipe, then the upper-cased reference, the same
        // form as the per-row key, so references compare case-insensitively. For example, tiers 12
        // with "fa-01" gives "12|FA-01". If the base holds several items with one key, the first
        // one is kept.
        Dictionary<string, OpeningBalanceItem> existingItems = (await db.OpeningBalanceItems
                .AsNoTracking().Where(i => i.Type == type).ToListAsync(ct))
            .GroupBy(i => $"{i.TiersId}|{i.Reference.ToUpperInvariant()}")
            .ToDictionary(g => g.Key, g => g.First());
        // Maps each tiers/reference key to the index of the first file row using it, so a later
        // row reports that row's line number.
        Dictionary<string, int> seen = new(StringComparer.Ordinal);
        // Read once, so every row is compared with the same day.
        DateTime today = DateTime.Today;
        string nameField = isCustomer ? "client" : "fournisseur";

        // The row is added before validation, so every line, including examples and errors,
        // appears in the result. r.Begin(i) must come first so that values and messages attach to
        // row i.
        for (int i = 0; i < table.Rows.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            r.Begin(i);
            ImportRow row = new() { Index = i, Line = table.Lines[i] };
            a.Rows.Add(row);

            string? name = r.Name(nameField);
            // Example rows are set aside before any check, so their placeholder values never raise
            // errors.
            if (IsExample(name))
            {
                IgnoreExample(row, r, nameField);
                continue;
            }

            int tiersId = 0;
            string tiersName = string.Empty;
            string tiersDisplay = string.Empty;
            if (isCustomer)
            {
                string? phone = r.Name("telephone");
                Customer? customer = null;
                // A name goes through the matcher with the optional phone. A phone alone goes
                // through the phone index. With neither, the row gets an error.
                if (name != null)
                {
                    string id = matcher.Find(name, phone);
                    if (id.Length > 0)
                    {
                        // TryGetValue leaves the customer null when the id is unknown, which leads
                        // to the not-found error below.
                        customersById.TryGetValue(id, out customer);
                    }
                    if (customer == null)
                    {
                        r.Error("client", "Client « " + name + " » introuvable"
                            + (phone != null ? " avec le téléphone " + phone : string.Empty)
                            + ". Importez ou créez d'abord le client.");
                    }
                }
                else if (phone != null)
                {
                    if (!byPhone.TryGetValue(ImportText.Phone(phone), out List<Customer>? sameNumber))
                    {
                        r.Error("telephone",
                            "Aucun client n'a le téléphone « " + phone + " ». Importez ou "
                            + "créez d'abord le client.");
                    }
                    else if (sameNumber.Count > 1)
                    {
                        r.Error("telephone",
                            "Plusieurs clients ont le téléphone « " + phone + " » : indiquez "
                            + "aussi le nom du client.");
                    }
                    else
                    {
                        customer = sameNumber[0];
                    }
                }
                else
                {
                    r.Error("client",
                        "Indiquez le client par son nom ou par son téléphone.");
                }

                // The walk-in customer is rejected, but its id is still assigned below, so the
                // duplicate checks still run before the error gate stops the row.
                if (customer != null && customer.IsClientComptant)
                {
                    r.Error("client", "Une créance d'ouverture doit porter "
                        + "sur un client identifié, pas sur « Client comptant ».");
                }
                if (customer != null)
                {
                    tiersId = customer.Id;
                    tiersName = customer.Nom;
                    // The customer's phone is kept only for the customer preview column.
                    tiersDisplay = customer.Telephone;
                }
            }
            else if (name == null)
            {
                r.Error("fournisseur", "Le nom du fournisseur est obligatoire.");
            }
            else if (!suppliers.TryGetValue(SupplierNameNormalization.Normalize(name), out Supplier? supplier))
            {
                r.Error("fournisseur", "Fournisseur « " + name + " » introuvable. "
                    + "Importez ou créez d'abord le fournisseur.");
            }
            else
            {
                tiersId = supplier.Id;
                tiersName = supplier.Name;
            }

            // A missing reference becomes an empty string. A second blank-reference piece for the
            // same tiers then collides on the key "id|".
            string reference = r.Name("reference") ?? string.Empty;
            DateTime? date = r.Date("date");
            // Only an empty raw value is reported here. A parsed date is then rejected if it is
            // after today or its year is before 1990, so 1989 fails and today passes.
            if (r.Raw("date").Length == 0)
            {
                r.Error("date", "La date de la pièce est obligatoire.");
            }
            else if (date is { } pieceDate)
            {
                if (pieceDate > today)
                {
                    r.Error("date", "Valeur lue « "
                        + r.Raw("date")
                        + " » : la date de la pièce ne peut pas être dans le futur.");
                }
                else if (pieceDate.Year < 1990)
                {
                    r.Error("date", "Valeur lue « "
                        + r.Raw("date")
                        + " » : la date de la pièce est trop ancienne (avant 1990).");
                }
            }

            // The due date applies only to suppliers. It is compared with the piece date only when
            // both parsed, and an equal date is accepted.
            DateTime? due = null;
            if (!isCustomer)
            {
                due = r.Date("echeance");
                if (due is { } dueDate && date is { } dueFrom && dueDate < dueFrom)
                {
                    r.Error("echeance", "Valeur lue « "
                        + r.Raw("echeance")
                        + " » : l'échéance ne peut pas précéder la date de la pièce.");
                }
            }

            decimal? amount = r.Amount("montant");
            // Empty text and an exact zero are reported here. A null amount from non-empty text
            // adds no message here, but it still stops the row at the gate below.
            if (r.Raw("montant").Length == 0)
            {
                r.Error("montant", "Le montant restant dû TTC est obligatoire.");
            }
            else if (amount == 0)
            {
                r.Error("montant",
                    "Valeur lue « "
                    + r.Raw("montant")
                    + " » : le montant restant dû doit être strictement positif.");
            }

            OpeningBalanceItem? existing = null;
            // Duplicate and existing-item checks need a resolved tiers, so rows whose customer or
            // supplier was not found skip them.
            if (tiersId > 0)
            {
                string key = tiersId + "|" + reference.ToUpperInvariant();
                if (seen.TryGetValue(key, out int firstLine))
                {
                    // The message changes when the reference is blank, asking for a reference to
                    // tell the tiers' pieces apart. Both messages point at the line of the first
                    // occurrence through table.Lines.
                    r.Error("reference", reference.Length == 0
                        ? "« " + tiersName + " » figure déjà à la ligne " + table.Lines[firstLine]
                          + " sans référence de pièce : renseignez une référence pour distinguer ses pièces."
                        : "La pièce « " + reference + " » de « " + tiersName + " » figure déjà à la "
                          + "ligne " + table.Lines[firstLine] + " du fichier.");
                }
                else
                {
                    // Only the first occurrence is recorded, so a third copy also points at the
                    // first line, not the second.
                    seen[key] = i;
                }

                // In create-only mode an existing item is an error. In update mode it is kept so
                // that the plan carries its ExistingId.
                if (existingItems.TryGetValue(key, out existing) && !a.Options.IsUpdateMode)
                {
                    r.Error("reference", "Le solde d'ouverture « " + existing.ReferenceDisplay
                        + " » de « " + tiersName + " » est déjà saisi ("
                        + AppConfig.FormatAmount(existing.MontantTTC)
                        + "). Pour le modifier, choisissez le mode « Créer et mettre à jour ».");
                }
            }

            // The pattern variables invoiceDate and total exist only when the row passes, so the
            // plan below never sees a missing date or amount.
            if (r.HasError || tiersId == 0 || date is not { } invoiceDate || amount is not { } total)
            {
                row.Action = ImportRowAction.Error;
                continue;
            }

            // Customer plans never have a due date. A supplier row without one defaults to the
            // piece date.
            OpeningPlan plan = new()
            {
                ExistingId = existing?.Id,
                Type = type,
                TiersId = tiersId,
                Reference = reference,
                Date = invoiceDate,
                Echeance = isCustomer ? null : due ?? invoiceDate,
                Montant = total
            };
            row.Plan = plan;
            // References and tiers already match through the key, so only the amount, the piece
            // day and the effective due day are compared. The effective due day falls back to the
            // piece date on both sides, so an existing item with no due date equals a plan whose
            // due date was defaulted to the same day.
            bool unchanged = existing is not null
                && existing.MontantTTC == plan.Montant
                && existing.DatePiece.Date == plan.Date.Date
                && (existing.DateEcheance ?? existing.DatePiece).Date
                    == (plan.Echeance ?? plan.Date).Date;
            row.Action = existing is null
                ? ImportRowAction.Create
                : unchanged ? ImportRowAction.Unchanged : ImportRowAction.Update;
            // The cell order follows the headers chosen at the start: the customer variant shows
            // the phone, the supplier variant shows the due date.
            row.Preview = isCustomer
                ? new[]
                {
                    row.ActionLabel, tiersName, tiersDisplay, reference,
                    AppConfig.FormatDate(plan.Date), AppConfig.FormatAmount(plan.Montant)
                }
                : new[]
                {
                    row.ActionLabel, tiersName, reference, AppConfig.FormatDate(plan.Date),
                    AppConfig.FormatDate(plan.Echeance ?? plan.Date),
                    AppConfig.FormatAmount(plan.Montant)
                };
        }
    }

    // --------------------------------------------------------- fournisseurs -

    /// <summary>Clé dérivée du courriel : insensible à la casse et aux espaces.</summary>
    private static string EmailKey(string value) => value.Trim().ToLowerInvariant();

    /// <summary>Clé dérivée d'un code (NCC, RCCM) : insensible à la casse.</summary>
    private static string CodeKey(string value) => ImportText.Key(value);

    /// <summary>Vérifie un courriel : motif invalide = avertissement (« L'email
    /// « ... » semble invalide »), jamais une erreur.</summary>
    private static void CheckEmail(ImportRowReader r, string? email)
    {
        // An absent email gives no warning.
        if (email == null)
        {
            return;
        }
        // Courriel : « quelque chose@domaine.tld », sans espace.
        int at = email.IndexOf('@');
        if (at <= 0 || email.IndexOf('.', at) < 0 || email.Contains(' '))
        {
            r.Warn("email", "L'email « " + email + " » semble invalide.");
        }
    }

    /// <summary>
    /// Resolves suppliers by normalized name, checks for duplicates within the file and against the
    /// database, and works out the action by applying the plan to an entity copy.
    /// </summary>
    private static async Task AnalyzeSuppliersAsync(AppDbContext db, ImportAnalysis a,
        ImportRowReader r, CancellationToken ct)
    {
        a.PreviewHeaders = ImportApply.SupplierPreviewHeaders;
        ImportTable table = a.Table;

        // Fournisseurs en base et leur contact principal : c'est celui qui sera
        // mis à jour.
        List<Supplier> suppliers = await db.Suppliers.AsNoTracking().ToListAsync(ct);
        // The first supplier wins when several share a normalized name, the same rule as in the
        // opening-balance lookup.
        Dictionary<string, Supplier> byKey = new(StringComparer.Ordinal);
        foreach (Supplier supplier in suppliers)
        {
            byKey.TryAdd(SupplierNameNormalization.Normalize(supplier.Name), supplier);
        }
        // For each supplier, a contact flagged as principal comes first, then the one with the
        // smallest Id. A supplier with no flagged contact therefore uses its lowest-id contact.
        Dictionary<int, SupplierContact> principalByTiers = (await db.SupplierContacts
                .AsNoTracking().ToListAsync(ct))
            .GroupBy(c => c.SupplierId)
            .ToDictionary(g => g.Key,
                g => g.OrderByDescending(c => c.EstPrincipal).ThenBy(c => c.Id).First());

        // Each checker gets a label and a key function: phones are normalized, emails trimmed and
        // lower-cased, NCC codes keyed case-insensitively. All of them are fed the database values
        // with the owning supplier's name.
        ContactChecker phones = new("Le téléphone", ImportText.Phone);
        ContactChecker emails = new("L'email", EmailKey);
        ContactChecker ncc = new("Le NCC", CodeKey);
        foreach (Supplier s in suppliers)
        {
            phones.Known(s.Telephone, s.Name);
            emails.Known(s.Email, s.Name);
            ncc.Known(s.NCC, s.Name);
        }

        // Un fournisseur ne figure qu'une fois par fichier ; les lignes d'exemple
        // n'ont pas d'identité.
        DuplicateTracker names = new();
        // The first pass registers every non-example name with its row index before any row is
        // analysed. This lets each copy of a duplicate list all its lines, later ones included.
        for (int i = 0; i < table.Rows.Count; i++)
        {
            r.Begin(i);
            string? candidate = r.Name("nom");
            if (candidate != null && !IsExample(candidate))
            {
                names.Add(SupplierNameNormalization.Normalize(candidate), i);
            }
        }

        // Dans l'ordre des lignes : un numéro déjà vu dans le fichier est un doublon.
        for (int i = 0; i < table.Rows.Count; i++)
        {
            // Cancellation is checked once per row in the main loop only.
            ct.ThrowIfCancellationRequested();
            r.Begin(i);
            ImportRow row = new() { Index = i, Line = table.Lines[i] };
            a.Rows.Add(row);

            string? name = r.Name("nom");
            if (IsExample(name))
            {
                IgnoreExample(row, r, "nom");
                continue;
            }

            Supplier? existing = null;
            if (name == null)
            {
                r.Error("nom", "Le nom du fournisseur est obligatoire.");
            }
            else
            {
                string key = SupplierNameNormalization.Normalize(name);
                // A non-null list means the normalized name appears on more than one row, so every
                // one of those rows gets the error.
                IReadOnlyList<int>? sameName = names.Duplicates(key);
                if (sameName != null)
                {
                    r.Error("nom", $"Fournisseur « {name} » en double dans le "
                        + $"fichier (lignes {DuplicateTracker.Lines(table, sameName)}).");
                }
                // In update mode the match is kept and becomes the target that the plan is applied
                // to.
                if (byKey.TryGetValue(key, out existing) && !a.Options.IsUpdateMode)
                {
                    r.Error("nom", "Le fournisseur « " + existing.Name
                        + " » existe déjà. Pour le modifier, choisissez le mode « Créer "
                        + "et mettre à jour ».");
                }
            }

            // The plan is built even after a name error, so parsing the other columns still
            // records their own errors on the same row.
            SupplierPlan plan = new()
            {
                ExistingId = existing?.Id,
                Name = name ?? string.Empty,
                Domaine = r.Text("domaine"),
                Contact = r.Name("contact"),
                Fonction = r.Text("fonction"),
                Telephone = r.Name("telephone"),
                Email = r.Name("email"),
                Pays = r.Name("pays"),
                Ville = r.Name("ville"),
                Adresse = r.Text("adresse"),
                Ncc = r.Name("ncc"),
                Rccm = r.Name("rccm"),
                Conditions = r.Choice("conditions", PaymentTermsMap,
                    "« Comptant », « 15 jours », « 30 jours », « 45 jours », « 60 jours » ou « Autre »"),
                Delai = r.Quantity("delai"),
                Statut = r.Choice("statut", SupplierStatusMap,
                    "« Actif », « Suspendu » ou « Archivé »")
            };

            // Warnings and contact checks run only on rows that have no error once every field has
            // been read.
            if (r.HasError)
            {
                row.Action = ImportRowAction.Error;
                continue;
            }

            CheckEmail(r, plan.Email);
            phones.Check(r, table, "telephone", plan.Telephone, existing?.Name, "fournisseur");
            emails.Check(r, table, "email", plan.Email, existing?.Name, "fournisseur");
            ncc.Check(r, table, "ncc", plan.Ncc, existing?.Name, "fournisseur");

            // A new Supplier stands in for a creation, so the preview shows the values the import
            // would produce. Its change flag matters only for an existing supplier.
            Supplier target = existing ?? new Supplier();
            bool supplierChanged = ImportApply.Supplier(plan, target);
            // A new supplier looks up key 0 here.
            principalByTiers.TryGetValue(existing?.Id ?? 0, out SupplierContact? contact);
            if (contact != null)
            {
                // The |= keeps the row marked changed if either the supplier or its contact
                // changed.
                supplierChanged |= ImportApply.Contact(plan, contact);
            }
            else if (plan.Contact != null)
            {
                // A principal contact is created only when a contact name is given, and it counts
                // as a change.
                contact = new SupplierContact { EstPrincipal = true };
                ImportApply.Contact(plan, contact);
                supplierChanged = true;
            }
            else if (plan.Fonction != null)
            {
                // Without a contact name or an existing contact, the function has nowhere to go,
                // so it is dropped with a warning.
                r.Warn("fonction", "Fonction ignorée : le nom du "
                    + "contact n'est pas renseigné.");
            }

            row.Plan = plan;
            // New suppliers are always Create, whatever the change flag says.
            row.Action = existing == null
                ? ImportRowAction.Create
                : supplierChanged ? ImportRowAction.Update : ImportRowAction.Unchanged;
            row.Preview = ImportApply.SupplierPreview(row, target, contact);
        }
    }

    // ----------------------------------------------------------- clients -----

    private static async Task AnalyzeCustomersAsync(AppDbContext db, ImportAnalysis a,
        ImportRowReader r, CancellationToken ct)
    {
        a.PreviewHeaders = ImportApply.CustomerPreviewHeaders;
        ImportTable table = a.Table;
        // Customers are matched by name and phone, and the homonym rule lets two customers share a
        // name when their phones differ.
        List<Customer> customers = await db.Customers.AsNoTracking().ToListAsync(ct);
        Dictionary<string, Customer> byId = customers.ToDictionary(
            c => $"id:{c.Id}", c => c);
        // As for balances, the matcher knows only customers already in the database.
        CustomerMatcher matcher = new(customers, new List<NewCustomer>());

        ContactChecker phones = new("Le téléphone", ImportText.Phone);
        ContactChecker emails = new("L'email", EmailKey);
        ContactChecker ncc = new("Le NCC", CodeKey);
        foreach (Customer c in customers)
        {
            phones.Known(c.Telephone, c.Nom);
            emails.Known(c.Email, c.Nom);
            ncc.Known(c.Ncc, c.Nom);
        }

        // Doublons : un même client ne doit figurer qu'une fois dans le fichier.
        DuplicateTracker identities = new();
        // The identity joins the name key and the normalized phone. The same name with two
        // different phones counts as two distinct customers, while the same name with no phone
        // twice is a duplicate.
        for (int i = 0; i < table.Rows.Count; i++)
        {
            r.Begin(i);
            string? candidate = r.Name("nom");
            if (candidate != null && !IsExample(candidate))
            {
                identities.Add(ImportApply.NameKey(candidate) + "|"
                    + ImportText.Phone(r.Raw("telephone")), i);
            }
        }

        for (int i = 0; i < table.Rows.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            r.Begin(i);
            ImportRow row = new() { Index = i, Line = table.Lines[i] };
            a.Rows.Add(row);

            string? name = r.Name("nom");
            if (IsExample(name))
            {
                IgnoreExample(row, r, "nom");
                continue;
            }
            string? phone = r.Name("telephone");
            Customer? existing = null;
            if (name == null)
            {
                r.Error("nom", "Le nom du client est obligatoire.");
            }
            else
            {
                IReadOnlyList<int>? sameIdentity = identities.Duplicates(
                    ImportApply.NameKey(name) + "|" + ImportText.Phone(phone));
                if (sameIdentity != null)
                {
                    r.Error("nom", $"Client « {name} » en double dans le "
                        + $"fichier (lignes {DuplicateTracker.Lines(table, sameIdentity)}).");
                }
                // The matcher's id is resolved through the "id:" map. In update mode a match
                // becomes the target instead of an error.
                string? id = matcher.Find(name, phone);
                if (id is { Length: > 0 } && byId.TryGetValue(id, out existing)
                    && !a.Options.IsUpdateMode)
                {
                    r.Error("nom", "Le client « " + existing.Nom + " » existe déjà"
                        + (string.IsNullOrWhiteSpace(existing.Telephone)
                            ? string.Empty : " (" + existing.Telephone + ")") + ". Pour le "
                        + "modifier, choisissez le mode « Créer et mettre à jour ».");
                }
            }

            CustomerPlan plan = new()
            {
                ExistingId = existing?.Id,
                Name = name ?? string.Empty,
                Type = r.Choice("type", CustomerTypeMap,
                    "« Particulier » ou « Entreprise »"),
                Telephone = phone,
                Email = r.Name("email"),
                Adresse = r.Text("adresse"),
                Ncc = r.Name("ncc"),
                Plafond = r.Amount("plafond"),
                Notes = r.Text("notes")
            };

            if (r.HasError)
            {
                row.Action = ImportRowAction.Error;
                continue;
            }

            // Un « homonyme » n'est gênant que s'il n'a pas le même téléphone :
            // c'est précisément ce qui distingue deux clients du même nom.
            if (existing == null && matcher.HasHomonym(plan.Name))
            {
                r.Warn("nom", "Un client « " + plan.Name + " » existe "
                    + "déjà avec un autre téléphone : un nouveau client sera créé.");
            }

            CheckEmail(r, plan.Email);
            phones.Check(r, table, "telephone", plan.Telephone, existing?.Nom, "client");
            emails.Check(r, table, "email", plan.Email, existing?.Nom, "client");
            ncc.Check(r, table, "ncc", plan.Ncc, existing?.Nom, "client");

            // As for suppliers, a fresh Customer receives the plan, so the preview shows the
            // values to be created.
            Customer target = existing ?? new Customer();
            bool changed = ImportApply.Customer(plan, target);
            row.Plan = plan;
            row.Action = existing == null
                ? ImportRowAction.Create
                : changed ? ImportRowAction.Update : ImportRowAction.Unchanged;
            row.Preview = ImportApply.CustomerPreview(row, target);
        }
    }

    /// <summary>
    /// True as soon as any of the six attribute or value columns has non-empty raw text; Any stops
    /// at the first one found.
    /// </summary>
    private static bool IsVariantRow(ImportRowReader r) =>
        new[] { "attribut1", "valeur1", "attribut2", "valeur2", "attribut3", "valeur3" }
            .Any(k => r.Raw(k).Length > 0);
}
