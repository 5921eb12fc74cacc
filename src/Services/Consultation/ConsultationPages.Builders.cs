/*
 * Builds the remote consultation pages from cached report snapshots, keyed by report kind. Build
 * dispatches a page key to one builder, and each builder reads its snapshots through a per-call
 * Ctx. Ctx parses each snapshot body once, treats any schema version above 1 as too new, and
 * records the newest generation time and the snapshot currency on the page. Builders read fields
 * through tolerant JSON helpers that return null or default instead of throwing, so a missing
 * value shows a "not yet available" text rather than zero. Blocked swaps a page for a banner-only
 * copy when its main report cannot be shown.
 */
using System.Globalization;
using System.Text.Json;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>Pages de la consultation distante (CS-G2), construites depuis les données des instantanés.</summary>
public static class ConsultationPages
{
    /// <summary>Types de rapports (identifiants Core) que chaque page affiche.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> PageKinds = new Dictionary<string, string[]>
    {
        ["accueil"] = ["dashboard"],
        ["ventes"] = ["sales_daily"],
        ["stock"] = ["stock"],
        ["creances"] = ["receivables"],
        ["dettes"] = ["payables"],
        ["tresorerie"] = ["treasury"],
        ["rapports"] = ["income_statement_monthly", "trial_balance_monthly", "expenses_by_nature"],
        ["caisses"] = ["cash_sessions_recent"],
        ["sante"] = ["system_health"],
    };

    /// <summary>
    /// Sets the page order used by All. VisiblePages shows a key only if PageKinds lists it and at
    /// least one of its kinds is readable. For example, "rapports" is visible when only
    /// expenses_by_nature is readable.
    /// </summary>
    private static readonly string[] Keys =
        ["accueil", "ventes", "stock", "creances", "dettes", "tresorerie", "rapports", "caisses", "sante"];

    /// <summary>
    /// French culture used for day labels and counts. MonthLabel also uses it unless the interface
    /// is in English.
    /// </summary>
    public static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Keys are relative: "Titre_ventes" resolves to "ConsultationPages.Titre_ventes".
    /// </summary>
    private static string T(string key)
        => LocalizationService.Instance.Get("ConsultationPages." + key);

    private static string F(string key, params object[] args)
        => LocalizationService.Instance.Format("ConsultationPages." + key, args);

    /// <summary>
    /// Re-read from the localization service on every access, so it follows the current language.
    /// </summary>
    public static string NotYet => T("Pas_encore_disponible");

    /// <summary>
    /// Used both as a banner and as an entry in Unavailable. Contains and Where compare against
    /// this exact string.
    /// </summary>
    public static string UpdateSoftware => T("Mettez_a_jour_le_logiciel");

    /// <summary>Ordre, identifiant et titre traduit des pages.</summary>
    public static (string Key, string Title)[] All =>
        [.. Keys.Select(k => (k, T("Titre_" + k)))];

    /// <summary>N'affiche que les portefeuilles disponibles de l'utilisateur (GR9).</summary>
    public static IEnumerable<(string Key, string Title)> VisiblePages(
        IReadOnlyCollection<string> readableKinds)
        => All.Where(p => PageKinds.TryGetValue(p.Key, out var kinds) && kinds.Any(readableKinds.Contains));

    /// <summary>
    /// Construit une page à partir des données brutes des instantanés. Un rapport absent
    /// affiche « Pas encore disponible » seulement dans ses sections.
    /// </summary>
    public static ConsultationPage Build(
        string key, IReadOnlyDictionary<string, CachedSnapshot> snapshots,
        TenantInfo? tenant, PageOptions? options = null)
    {
        // Without options, the sales window defaults to 30 days.
        options ??= new PageOptions(30);
        // "FCFA" applies only until a usable snapshot supplies its own non-empty currency (see
        // Ctx.Usable).
        var ctx = new Ctx(snapshots, tenant?.Currency ?? "FCFA");
        // For an unknown key the default tuple has a null Title, so the key itself becomes the
        // title.
        var title = All.FirstOrDefault(p => p.Key == key).Title ?? key;

        // Any key outside the nine known pages gets an empty page with only the "not yet
        // available" banner.
        return key switch
        {
            "accueil" => Home(ctx, title),
            "ventes" => Sales(ctx, title, options.SalesDays),
            "stock" => Stock(ctx, title),
            "creances" => Receivables(ctx, title),
            "dettes" => Payables(ctx, title),
            "tresorerie" => Treasury(ctx, title),
            "rapports" => Reports(ctx, title, options.TrialBalanceMonth),
            "caisses" => CashSessions(ctx, title),
            "sante" => Health(ctx, title, tenant),
            _ => new ConsultationPage { Key = key, Title = title, Blocking = NotYet },
        };
    }

    /// <summary>Mois publiés de la balance simplifiée, du plus récent au plus ancien.</summary>
    public static List<string> TrialBalanceMonths(IReadOnlyDictionary<string, CachedSnapshot> snapshots)
    {
        // The currency is irrelevant here, because only the data object of the trial balance is
        // read.
        var ctx = new Ctx(snapshots, "FCFA");
        // Returns an empty list when there is no snapshot, no data object, or "months" is not an
        // array.
        if (ctx.Data("trial_balance_monthly") is not { } data
            || !data.TryGetProperty("months", out var months) || months.ValueKind != JsonValueKind.Array)
            return [];
        // Drops months without a string "mois", then reverses the order. A snapshot listing months
        // oldest to newest therefore comes out newest first, ready for a month selector.
        return [.. months.EnumerateArray().Select(m => Str(m, "mois")).Where(m => m is not null).Select(m => m!).Reverse()];
    }

    /// <summary>
    /// Per-build view over the snapshots. It caches parsed roots and carries the currency, which
    /// Usable may replace while the page is being built.
    /// </summary>
    private sealed class Ctx
    {
        /// <summary>
        /// Cloned root elements by report kind, so each body is parsed at most once per successful
        /// parse.
        /// </summary>
        private readonly Dictionary<string, JsonElement> _roots = [];

        public Ctx(IReadOnlyDictionary<string, CachedSnapshot> snapshots, string currency)
        {
            _snapshots = snapshots;
            Currency = currency;
        }

        private readonly IReadOnlyDictionary<string, CachedSnapshot> _snapshots;
        public string Currency { get; private set; }

        /// <summary>
        /// Returns the cached root, or parses the snapshot body. A body that fails to parse returns
        /// null and is not cached, so it is parsed again on the next call.
        /// </summary>
        private JsonElement? Root(string kind)
        {
            if (_roots.TryGetValue(kind, out var root)) return root;
            if (!_snapshots.TryGetValue(kind, out var snapshot)) return null;
            try
            {
                using var doc = JsonDocument.Parse(snapshot.Body);
                // Clone detaches the element from the document, which the using statement
                // disposes. Without it, the cached element would point at released memory.
                var element = doc.RootElement.Clone();
                _roots[kind] = element;
                return element;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the larger of the envelope SchemaVersion and the body "schemaVersion" (0 if the
        /// body is unreadable). Anything above 1 is too new: envelope 1 with body 2 gives 2 &gt; 1.
        /// Returns false when the snapshot is absent.
        /// </summary>
        public bool IsTooNew(string kind)
            => _snapshots.TryGetValue(kind, out var snapshot)
               && Math.Max(snapshot.SchemaVersion, Root(kind) is { } root ? Int(root, "schemaVersion") ?? 0 : 0)
                  > 1;

        /// <summary>
        /// Only an object-valued "data" counts. A missing, array or scalar "data" returns null.
        /// </summary>
        public JsonElement? Data(string kind)
        {
            var root = Root(kind);
            return root is { } r && r.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                ? data : null;
        }

        /// <summary>
        /// Normalized through ConsultationService.Utc so it can be compared with other generation
        /// times.
        /// </summary>
        public DateTime? GeneratedAt(string kind)
            => _snapshots.TryGetValue(kind, out var snapshot)
                ? ConsultationService.Utc(snapshot.GeneratedAt) : null;

        /// <summary>
        /// Reads "period.to" as a yyyy-MM-dd day. A missing period object makes Obj return default,
        /// so Str and DayOf yield null.
        /// </summary>
        public DateTime? PeriodTo(string kind)
            => Root(kind) is { } root
                ? DayOf(Str(Obj(root, "period"), "to")) : null;

        /// <summary>
        /// Données utilisables du rapport, ou null si absent ou d'un schéma plus récent
        /// (bandeau « Mettez à jour le logiciel ») ; met à jour la fraîcheur la plus récente.
        /// </summary>
        public JsonElement? Usable(string kind, ConsultationPage page)
        {
            // A too-new report adds the update banner to Unavailable once and is then treated as
            // absent by the caller.
            if (IsTooNew(kind))
            {
                if (!page.Unavailable.Contains(UpdateSoftware)) page.Unavailable.Add(UpdateSoftware);
                return null;
            }
            var data = Data(kind);
            if (data is not null)
            {
                var generated = GeneratedAt(kind);
                // Keeps the newest generation time across every report the page uses. Dashboard at
                // 10:00 and sales at 10:05 give 10:05.
                if (generated is not null
                    && (page.AsOfUtc is null || generated > page.AsOfUtc))
                {
                    page.AsOfUtc = generated;
                }
                // Each usable report with a non-empty "currency" overwrites Currency, so the last
                // one read wins. Cards built afterwards use that currency.
                if (Root(kind) is { } root && Str(root, "currency") is { Length: > 0 } cur) Currency = cur;
            }
            return data;
        }

        /// <summary>
        /// Page for a builder's main report. When Blocking is set, `data` stays default, so callers
        /// must return before reading it.
        /// </summary>
        public ConsultationPage Page(string key, string title, string kind, out JsonElement data)
        {
            data = default;
            // A too-new main report becomes the banner itself and is not added to Unavailable.
            if (IsTooNew(kind))
            {
                return new ConsultationPage { Key = key, Title = title, Currency = Currency, Blocking = UpdateSoftware };
            }
            // This temporary page only collects AsOfUtc and the snapshot currency from Usable.
            var page = new ConsultationPage { Key = key, Title = title, Currency = Currency };
            // An absent or malformed main report gives a "not yet available" banner page.
            if (Usable(kind, page) is not { } document)
                return Blocked(page, NotYet);
            data = document;
            // Returns a fresh page whose Currency is read after Usable, so it reflects the
            // snapshot's own currency.
            return new ConsultationPage { Key = key, Title = title, Currency = Currency, AsOfUtc = page.AsOfUtc };
        }

        /// <summary>
        /// A null amount shows the "not yet available" text, never a zero amount.
        /// </summary>
        public ReportCard AmountCard(string label, decimal? value, string sub = "")
            => value is null
                ? ReportCard.Of(label, NotYet, color: "#0F172A")
                : ReportCard.Of(label, ConsultationFormat.Amount(value, Currency), sub, "#0F172A");

        /// <summary>
        /// Empty subtitle when the value is missing, so no label without an amount is shown.
        /// </summary>
        public string AmountSub(string label, decimal? value)
            => value is null ? "" : F("Sous_montant_0_1", label, ConsultationFormat.Amount(value, Currency));
    }

    // ---------------------------------------------------------------------- 1 — Accueil

    private static ConsultationPage Home(Ctx ctx, string title)
    {
        // The whole home page is a banner when the dashboard snapshot is missing or too new.
        var page = ctx.Page("accueil", title, "dashboard", out var data);
        if (page.Blocking is not null) return page;

        // Obj returns default when "today" is missing, so every Dec/Int read from it is null and
        // its cards show "not yet available".
        var today = Obj(data, "today");
        var month = Obj(data, "monthToDate");

        page.Cards.Add(ctx.AmountCard(T("Accueil_CA_du_jour_TTC"), Dec(today, "caTTC"),
            ctx.AmountSub(T("HT"), Dec(today, "caHT"))));
        page.Cards.Add(ctx.AmountCard(T("Accueil_CA_du_mois_TTC"), Dec(month, "caTTC"),
            ctx.AmountSub(T("HT"), Dec(month, "caHT"))));
        // Yearly revenue is never computed here; its card is always "not yet available".
        page.Cards.Add(ReportCard.Of(T("Accueil_CA_de_l_annee"), NotYet, color: "#0F172A"));
        page.Cards.Add(ctx.AmountCard(T("Accueil_Depenses_du_mois_HT"), Dec(data, "depensesMoisHT")));

        // Reading a secondary report can add the update banner and advance AsOfUtc, even when the
        // card ends up unavailable.
        var statement = ctx.Usable("income_statement_monthly", page);
        // The last entry of "months" is taken as the current month. An empty or missing array
        // gives null.
        var lastMonth = statement is { } s
            && s.TryGetProperty("months", out var months) && months.ValueKind == JsonValueKind.Array
            && months.GetArrayLength() > 0
            ? months[months.GetArrayLength() - 1] : (JsonElement?)null;

        // Checks in order: accounting disabled, then a last month exists, then "not yet
        // available". A disabled flag wins even when months are present.
        page.Cards.Add(statement is { } st && AccountingInactive(st) ? ReportCard.Of(T("Accueil_Resultat_simplifie_du_mois"), T("Comptabilite_non_activee"), color: "#0F172A")
            : lastMonth is { } defined
                ? ctx.AmountCard(T("Accueil_Resultat_simplifie_du_mois"), Dec(defined, "resultat"), MonthLabel(Str(defined, "mois")))
                : ReportCard.Of(T("Accueil_Resultat_simplifie_du_mois"), NotYet, color: "#0F172A"));

        page.Cards.Add(Count(T("Accueil_Tickets_du_jour"), Int(today, "nbVentes")));
        page.Cards.Add(ctx.AmountCard(T("Accueil_Panier_moyen_du_jour"), Dec(today, "panierMoyen")));
        page.Cards.Add(ctx.AmountCard(T("Tresorerie"), Dec(data, "tresorerieTotal")));
        // The debtor-count subtitle appears only when "nbClientsDebiteurs" is a number.
        page.Cards.Add(ctx.AmountCard(T("Creances_clients"), Dec(data, "creancesTotal"),
            Int(data, "nbClientsDebiteurs") is { } debtors ? F("Clients_debiteurs_0", debtors) : ""));
        page.Cards.Add(ctx.AmountCard(T("Dettes_fournisseurs"), Dec(data, "dettesTotal")));

        // Tendance sur 30 jours = graphique seul (R20 : pas de série dupliquée en tableau).
        var days = ctx.Usable("sales_daily", page) is { } sd ? Days(sd) : null;
        // Without a usable sales_daily snapshot, the chart is omitted and the trend is listed as
        // unavailable.
        if (days is not null)
        {
            // Keeps days after period.to minus 30 days. With "to" on day 30, days 1 to 30 pass (d
            // > day 0). Without period.to, all days are kept.
            var recent = days.Where(d => ctx.PeriodTo("sales_daily") is not { } to || d.Date > to.AddDays(-30)).ToList();
            page.Chart = new ReportChart
            {
                Kind = ReportChartKind.Line,
                Title = T("Accueil_Graphique_CA_TTC_30_jours"),
                Labels = [.. recent.Select(x => x.Date.ToString("dd/MM", Fr))],
                Series =
                {
                    new ReportChartSeries
                    {
                        // A day without CaTTC is plotted at 0 in the chart.
                        Name = T("CA_TTC"),
                        Values = [.. recent.Select(x => (double)(x.CaTTC ?? 0))],
                    },
                },
            };
        }
        else page.Unavailable.Add(T("Accueil_Tendance_sur_30_jours"));

        var health = ctx.Usable("system_health", page) is { } sh ? sh : (JsonElement?)null;
        // Parsed as UTC. The alert row shows it in local time and adds a warning suffix when the
        // backup is more than 7 days older than the current UTC time.
        var lastBackup = health is { } h ? DateOf(Str(h, "lastBackupAt")) : null;

        // Alertes stock (ruptures et stock bas) : mêmes compteurs que dans Stock, affichés aussi
        // sur l'Accueil (GR11). Ce sont les SEULES alertes dérivables fiablement des instantanés :
        // les lots (péremption) et les créances par âge ne sont pas dans le JSON exporté, donc
        // ces deux alertes restent absentes plutôt que fausses (R4/R5).
        page.Tables.Add(new PageTable
        {
            Title = T("Accueil_Alertes"),
            Columns = { new PageColumn(T("Accueil_Alerte"), ColumnKind.Text), new PageColumn(T("Accueil_Situation"), ColumnKind.Text) },
            Rows =
            {
                new object[] { T("Articles_en_rupture"), Int(data, "ruptures")?.ToString(Fr) ?? NotYet },
                new object[] { T("Articles_en_stock_bas"), Int(data, "alertesStock")?.ToString(Fr) ?? NotYet },
                new object[] { T("Accueil_Peremptions_proches"), NotYet },
                new object[] { T("Accueil_Creances_en_retard"), NotYet },
                new object[]
                {
                    T("Derniere_sauvegarde_locale"),
                    lastBackup is { } b
                        ? $"{Local(b):dd/MM/yyyy HH:mm}{(DateTime.UtcNow - b > TimeSpan.FromDays(7) ? T("Accueil_Sauvegarde_ancienne") : "")}"
                        : NotYet,
                },
            },
        });
        // These four sections cannot be derived from the snapshots, so they are listed as
        // unavailable on every home page that gets past the banner.
        page.Unavailable.AddRange([T("Accueil_CA_de_l_annee"), T("Accueil_Top_10_des_produits"),
            T("Accueil_Peremptions_proches"), T("Accueil_Creances_en_retard")]);
        return page;
    }

    // ---------------------------------------------------------------------- 2 — Ventes

    private static ConsultationPage Sales(Ctx ctx, string title, int periodDays)
    {
        // The 24-month history note is added right after Page, so it also shows on a blocked page.
        var page = ctx.Page("ventes", title, "sales_daily", out var data);
        // « 24 mois » n'a pas d'instantané dédié : bandeau honnête sans jamais simuler l'historique.
        page.Unavailable.Add(T("Ventes_Historique_24_mois"));
        if (page.Blocking is not null) return page;

        // Only 7, 30 or 90 days are accepted; any other value becomes 30.
        periodDays = periodDays is 7 or 30 or 90 ? periodDays : 30;
        // Without period.to in the snapshot, the window ends on the machine's local date.
        var to = ctx.PeriodTo("sales_daily") ?? DateTime.Today;
        var all = Days(data);
        // Current window is (to − n, to]. With n = 7 and "to" on day 20, it covers days 14 to 20.
        var current = all.Where(d => d.Date > to.AddDays(-periodDays) && d.Date <= to).ToList();
        // Previous window is (to − 2n, to − n]. With n = 7 and "to" on day 20, it covers days 7 to
        // 13.
        var previous = all.Where(d => d.Date > to.AddDays(-2 * periodDays) && d.Date <= to.AddDays(-periodDays)).ToList();

        // A missing value counts as 0 in each sum.
        decimal Sum(IEnumerable<SalesDay> days, Func<SalesDay, decimal?> pick) => days.Sum(x => pick(x) ?? 0);

        var caTTC = Sum(current, x => x.CaTTC);
        page.Cards.Add(ctx.AmountCard(F("Ventes_CA_TTC_sur_0_jours", periodDays), caTTC,
            ctx.AmountSub(T("HT"), Sum(current, x => x.CaHT))));
        page.Cards.Add(Count(T("Tickets"), current.Sum(x => x.NbVentes ?? 0)));
        page.Cards.Add(ctx.AmountCard(T("Marge"), Sum(current, x => x.Marge)));
        page.Cards.Add(ctx.AmountCard(T("Avoirs_TTC"), Sum(current, x => x.AvoirsTTC)));

        // Only 7 and 30 days get a comparison. For 90 days the previous window would reach back
        // 180 days, so it is listed as unavailable instead.
        if (periodDays * 2 <= 90)
        {
            var before = Sum(previous, x => x.CaTTC);
            // Skipped when the previous total is 0, which avoids dividing by zero. Example: 1100
            // now against 1000 before gives (100 / 1000) × 100 = "+10.0".
            var variation = before == 0 ? "" : F("Ventes_Evolution_0",
                $"{(caTTC - before) / before * 100:+0.0;-0.0;0}");
            page.Cards.Add(ctx.AmountCard(F("Ventes_CA_TTC_des_0_jours_precedents", periodDays), before, variation));
        }
        else page.Unavailable.Add(T("Ventes_Comparaison_90_jours"));

        // The chart follows Days' ascending date order, while the table below lists the same days
        // newest first.
        page.Chart = new ReportChart
        {
            Kind = ReportChartKind.Bar,
            Title = T("Ventes_Graphique_CA_par_jour"),
            Labels = [.. current.Select(x => x.Date.ToString("dd/MM", Fr))],
            Series =
            {
                new ReportChartSeries
                {
                    Name = T("CA_TTC"),
                    Values = [.. current.Select(x => (double)(x.CaTTC ?? 0))],
                },
            },
        };

        page.Tables.Add(new PageTable
        {
            Title = T("Ventes_par_jour"),
            Columns =
            {
                new PageColumn(T("Jour"), ColumnKind.Date), new PageColumn(T("Tickets"), ColumnKind.Integer),
                new PageColumn(T("CA_HT"), ColumnKind.Amount), new PageColumn(T("TVA"), ColumnKind.Amount),
                new PageColumn(T("CA_TTC"), ColumnKind.Amount), new PageColumn(T("Marge"), ColumnKind.Amount),
                new PageColumn(T("Avoirs_TTC"), ColumnKind.Amount),
            },
            Rows = [.. current.OrderByDescending(d => d.Date).Select(d => new object[]
            {
                d.Date, d.NbVentes, d.CaHT, d.Tva, d.CaTTC, d.Marge, d.AvoirsTTC,
            })],
            EmptyText = T("Ventes_Aucune_vente"),
        });
        return page;
    }

    // ---------------------------------------------------------------------- 3 — Stock

    private static ConsultationPage Stock(Ctx ctx, string title)
    {
        var page = ctx.Page("stock", title, "stock", out var data);
        // Péremption = lots (jamais exportés, CS-A3) ; alertes de stock et valeur disponibles.
        page.Unavailable.Add(T("Stock_Peremptions_lots"));
        if (page.Blocking is not null) return page;

        page.Cards.Add(ctx.AmountCard(T("Stock_Valorisation_au_cout"), Dec(data, "valeurCout")));
        page.Cards.Add(ctx.AmountCard(T("Stock_Valorisation_au_prix_de_vente"), Dec(data, "valeurVente")));
        page.Cards.Add(Count(T("Stock_Articles_suivis"), Int(data, "nbArticles")));
        page.Cards.Add(Count(T("Articles_en_stock_bas"), Int(data, "alertes")));
        page.Cards.Add(Count(T("Articles_en_rupture"), Int(data, "ruptures")));

        // Builds one row per item in the stock snapshot's "items" array.
        var rows = Items(data).Select(item =>
        {
            var product = Obj(item, "product");
            var stock = Int(item, "stock");
            var threshold = Int(item, "seuil");
            // Stock at or below 0 is an outage whatever the threshold; otherwise stock at or below
            // the threshold is low. Example: stock 3 with threshold 5 is low. A null stock gives
            // an empty status.
            var status = stock is <= 0 ? T("Stock_Rupture")
                : stock is { } s && threshold is { } t && s <= t ? T("Stock_Stock_bas") : "";
            // The order of values must match the eight columns declared below.
            return new object[]
            {
                Str(product, "reference"), Str(product, "name"), Str(Obj(product, "variant"), "name"),
                stock, threshold, Dec(item, "coutUnitaire"), Dec(item, "valeur"), status,
            };
        }).ToList();

        page.Tables.Add(new PageTable
        {
            Title = T("Stock_Niveaux"),
            Columns =
            {
                new PageColumn(T("Reference"), ColumnKind.Text), new PageColumn(T("Article"), ColumnKind.Text),
                new PageColumn(T("Variante"), ColumnKind.Text), new PageColumn(T("Stock"), ColumnKind.Integer),
                new PageColumn(T("Seuil"), ColumnKind.Integer), new PageColumn(T("Cout_unitaire"), ColumnKind.Amount),
                new PageColumn(T("Valeur"), ColumnKind.Amount), new PageColumn(T("Etat"), ColumnKind.Text),
            },
            Rows = rows,
            Searchable = true,
            Note = Bool(data, "truncated") == true ? T("Stock_Liste_limitee") : null,
        });
        return page;
    }

    // ---------------------------------------------------------------------- 4 — Créances

    private static ConsultationPage Receivables(Ctx ctx, string title)
    {
        var page = ctx.Page("creances", title, "receivables", out var data);
        // Ageing is never exported, so it is listed as unavailable even on a blocked page.
        page.Unavailable.Add(T("Creances_Anciennete"));
        if (page.Blocking is not null) return page;

        page.Cards.Add(ctx.AmountCard(T("Creances_Total"), Dec(data, "total")));
        page.Cards.Add(Count(T("Creances_Clients_debiteurs"), Int(data, "nbClients")));

        // A customer without a name is shown as a walk-in client.
        page.Tables.Add(new PageTable
        {
            Title = T("Creances_Debiteurs"),
            Columns =
            {
                new PageColumn(T("Client"), ColumnKind.Text),
                new PageColumn(T("Solde_du"), ColumnKind.Amount),
                new PageColumn(T("Dernier_achat"), ColumnKind.Date),
            },
            Rows = [.. Items(data).Select(i => new object[]
            {
                Str(Obj(i, "customer"), "name") ?? T("Client_de_passage"), Dec(i, "soldeDu"),
                DayOf(Str(i, "dernierAchat")),
            })],
            EmptyText = T("Creances_Aucune"),
            Searchable = true,
            Note = Bool(data, "truncated") == true ? T("Creances_Liste_limitee") : null,
        });
        return page;
    }

    // ---------------------------------------------------------------------- 5 — Dettes

    private static ConsultationPage Payables(Ctx ctx, string title)
    {
        var page = ctx.Page("dettes", title, "payables", out var data);
        // Payables ageing is likewise always listed as unavailable.
        page.Unavailable.Add(T("Dettes_Anciennete"));
        if (page.Blocking is not null) return page;

        page.Cards.Add(ctx.AmountCard(T("Dettes_Total"), Dec(data, "total")));
        page.Cards.Add(ctx.AmountCard(T("Dettes_Dont_echu"), Dec(data, "echu")));

        page.Tables.Add(new PageTable
        {
            Title = T("Fournisseurs"),
            Columns =
            {
                new PageColumn(T("Fournisseur"), ColumnKind.Text),
                new PageColumn(T("Reste_a_payer"), ColumnKind.Amount),
                new PageColumn(T("Prochaine_echeance"), ColumnKind.Date),
            },
            Rows = [.. Items(data).Select(i => new object[]
            {
                Str(Obj(i, "supplier"), "name"), Dec(i, "reste"), DayOf(Str(i, "prochaineEcheance")),
            })],
            EmptyText = T("Dettes_Aucune"),
            Searchable = true,
            Note = Bool(data, "truncated") == true ? T("Dettes_Liste_limitee") : null,
        });
        return page;
    }

    // ---------------------------------------------------------------------- 6 — Trésorerie

    private static ConsultationPage Treasury(Ctx ctx, string title)
    {
        var page = ctx.Page("tresorerie", title, "treasury", out var data);
        if (page.Blocking is not null) return page;
        // Accounting explicitly disabled replaces the content with a banner. Blocked keeps the
        // AsOfUtc already recorded.
        if (AccountingInactive(data))
            return Blocked(page, T("Tresorerie_Comptabilite_inactive"));

        // The subtitle shows the "asOf" day only when it parses as yyyy-MM-dd.
        page.Cards.Add(ctx.AmountCard(T("Tresorerie_Totale"), Dec(data, "total"),
            DayOf(Str(data, "asOf")) is { } d ? F("Au_0", d) : ""));
        page.Tables.Add(new PageTable
        {
            Title = T("Tresorerie_Soldes_par_compte"),
            Columns =
            {
                new PageColumn(T("Compte"), ColumnKind.Text), new PageColumn(T("Libelle"), ColumnKind.Text),
                new PageColumn(T("Type"), ColumnKind.Text), new PageColumn(T("Solde"), ColumnKind.Amount),
            },
            Rows = [.. Array(data, "accounts").Select(a => new object[]
            {
                Str(a, "numero"), Str(a, "libelle"), Str(a, "type"), Dec(a, "solde"),
            })],
            EmptyText = T("Tresorerie_Aucun_compte"),
        });
        return page;
    }

    // ---------------------------------------------------------------------- 7 — Rapports

    private static ConsultationPage Reports(Ctx ctx, string title, string? trialMonth)
    {
        // This page has no single main report. Each of its three reports is read with Usable,
        // which accumulates the update banner and the freshest time.
        var page = new ConsultationPage { Key = "rapports", Title = title, Currency = ctx.Currency };
        var statement = ctx.Usable("income_statement_monthly", page);
        var expenses = ctx.Usable("expenses_by_nature", page);
        // If all three are missing, the page is a banner: the update banner if any report was too
        // new, else "not yet available". If every present report has accounting disabled, the
        // banner explains that state instead.
        var balance = ctx.Usable("trial_balance_monthly", page);
        // Rapports réellement absents → bandeau.
        if (statement is null && expenses is null && balance is null)
            return Blocked(page, page.Unavailable.Contains(UpdateSoftware) ? UpdateSoftware : NotYet);
        // Portefeuille présent mais comptabilité désactivée → état métier, pas absent (GR2).
        if (new[] { statement, expenses, balance }.All(x => x is null || AccountingInactive(x.Value)))
            return Blocked(page, T("Rapports_Comptabilite_inactive"));

        // Each section appears independently, so one report disabled or missing does not hide the
        // others.
        if (statement is { } st && !AccountingInactive(st))
        {
            var statementMonths = Array(st, "months");
            var totals = Obj(st, "totaux");
            page.Cards.Add(ctx.AmountCard(T("Rapports_Produits_exercice"), Dec(totals, "produits"), Str(st, "exercice") ?? ""));
            page.Cards.Add(ctx.AmountCard(T("Rapports_Charges_exercice"), Dec(totals, "charges")));
            // Prefers "resultatNet" and falls back to "resultat" when it is absent.
            page.Cards.Add(ctx.AmountCard(T("Rapports_Resultat_exercice"),
                Dec(totals, "resultatNet") ?? Dec(totals, "resultat")));
            page.Chart = new ReportChart
            {
                Kind = ReportChartKind.Bar,
                Title = T("Rapports_Graphique_produits_charges"),
                Labels = [.. statementMonths.Select(m => MonthLabel(Str(m, "mois")))],
                Series =
                {
                    new ReportChartSeries { Name = T("Produits"),
                        Values = [.. statementMonths.Select(m => (double)(Dec(m, "produits") ?? 0))], Color = "#10B981" },
                    new ReportChartSeries { Name = T("Charges"),
                        Values = [.. statementMonths.Select(m => (double)(Dec(m, "charges") ?? 0))], Color = "#EF4444" },
                },
            };
            page.Tables.Add(new PageTable
            {
                Title = T("Rapports_Compte_de_resultat"),
                Columns =
                {
                    new PageColumn(T("Mois"), ColumnKind.Text), new PageColumn(T("Produits"), ColumnKind.Amount),
                    new PageColumn(T("Charges"), ColumnKind.Amount), new PageColumn(T("Resultat"), ColumnKind.Amount),
                },
                Rows = [.. statementMonths.Select(m => new object[]
                {
                    MonthLabel(Str(m, "mois")), Dec(m, "produits"), Dec(m, "charges"), Dec(m, "resultat"),
                })],
            });
        }

        // Produces two tables from the expenses report: the "mois" array for the month and the
        // "exercice" array for the year.
        if (expenses is { } ex && !AccountingInactive(ex))
        foreach (var (scope, label) in new[] { ("mois", T("Rapports_Depenses_du_mois")), ("exercice", T("Rapports_Depenses_exercice")) })
        {
            var rows = Array(ex, scope);
            page.Tables.Add(new PageTable
            {
                Title = label,
                Columns =
                {
                    new PageColumn(T("Nature"), ColumnKind.Text), new PageColumn(T("Compte"), ColumnKind.Text),
                    new PageColumn(T("Montant_HT"), ColumnKind.Amount),
                },
                Rows = [.. rows.Select(x => new object[] { Str(x, "nature"), Str(x, "compte"), Dec(x, "montantHT") })],
                EmptyText = T("Rapports_Aucune_depense"),
            });
        }

        // Balance simplifiée : un mois précis est demandé par la page, sinon le plus récent publié.
        if (balance is { } tb && !AccountingInactive(tb))
        {
            var months = Array(tb, "months");
            // FirstOrDefault returns an undefined element when no month matches, which the
            // ValueKind checks below detect.
            var chosen = months.FirstOrDefault(m => Str(m, "mois") == trialMonth);
            // Falls back to the last published month, such as when the requested month is absent
            // from the snapshot.
            if (chosen.ValueKind != JsonValueKind.Object && months.Count > 0) chosen = months[^1];
            // With no months at all, the table keeps its generic title and shows the empty text.
            page.Tables.Add(new PageTable
            {
                Title = chosen.ValueKind == JsonValueKind.Object
                    ? F("Rapports_Balance_simplifiee_0", MonthLabel(Str(chosen, "mois")))
                    : T("Rapports_Balance_simplifiee"),
                Columns =
                {
                    new PageColumn(T("Compte"), ColumnKind.Text), new PageColumn(T("Libelle"), ColumnKind.Text),
                    new PageColumn(T("Debit"), ColumnKind.Amount), new PageColumn(T("Credit"), ColumnKind.Amount),
                    new PageColumn(T("Solde"), ColumnKind.Amount),
                },
                Rows = chosen.ValueKind == JsonValueKind.Object
                    ? [.. Array(chosen, "accounts").Select(a => new object[]
                        {
                            Str(a, "numero"), Str(a, "libelle"), Dec(a, "debit"), Dec(a, "credit"), Dec(a, "solde"),
                        })]
                    : [],
                Searchable = true,
                EmptyText = T("Rapports_Aucune_ecriture"),
            });
        }
        return page;
    }

    // ---------------------------------------------------------------------- 8 — Caisses

    private static ConsultationPage CashSessions(Ctx ctx, string title)
    {
        var page = ctx.Page("caisses", title, "cash_sessions_recent", out var data);
        if (page.Blocking is not null) return page;

        var sessions = Array(data, "sessions");
        // Counts the sessions present in the snapshot; the subtitle labels them as the most recent
        // ones.
        page.Cards.Add(Count(T("Caisses_Sessions_affichees"), sessions.Count, T("Caisses_30_dernieres_sessions")));
        // Compares the raw "statut" value before translation, so only the exact value "Ouverte"
        // counts.
        page.Cards.Add(Count(T("Caisses_Sessions_encore_ouvertes"), sessions.Count(s => Str(s, "statut") == "Ouverte")));
        page.Tables.Add(new PageTable
        {
            Title = T("Caisses_Sessions_de_caisse"),
            Columns =
            {
                new PageColumn(T("Numero"), ColumnKind.Text), new PageColumn(T("Ouverture"), ColumnKind.DateTime),
                new PageColumn(T("Cloture"), ColumnKind.DateTime), new PageColumn(T("Ouverte_par"), ColumnKind.Text),
                new PageColumn(T("Fond_de_caisse"), ColumnKind.Amount), new PageColumn(T("Especes_attendues"), ColumnKind.Amount),
                new PageColumn(T("Especes_comptees"), ColumnKind.Amount), new PageColumn(T("Ecart"), ColumnKind.Amount),
                new PageColumn(T("Statut"), ColumnKind.Text),
            },
            Rows = [.. sessions.Select(s => new object[]
            {
                Str(s, "numero"), DateOf(Str(s, "ouverture")), DateOf(Str(s, "cloture")), Str(s, "ouvertePar"),
                Dec(s, "fondCaisse"), Dec(s, "attendu"), Dec(s, "compte"), Dec(s, "ecart"),
                Str(s, "statut") is { } stat ? LocalizationService.Instance.TranslateDbValue(stat) : null,
            })],
            EmptyText = T("Caisses_Aucune_session"),
        });
        return page;
    }

    // ---------------------------------------------------------------------- 9 — Santé

    private static ConsultationPage Health(Ctx ctx, string title, TenantInfo? tenant)
    {
        // Shows local time, or the "not yet available" text when the time is unknown.
        string When(DateTime? utc) => utc is null ? NotYet : $"{Local(utc.Value):dd/MM/yyyy HH:mm}";

        // Never blocked: the tenant cards still show when the health snapshot is missing or too
        // new.
        var page = new ConsultationPage { Key = "sante", Title = title, Currency = ctx.Currency };
        var data = ctx.Usable("system_health", page) is { } sh ? sh : (JsonElement?)null;

        page.Cards.Add(ReportCard.Of(T("Sante_Etat_general"),
            data is { } d ? HealthLabel(Str(d, "status")) : NotYet, color: "#0F172A"));
        page.Cards.Add(ReportCard.Of(T("Derniere_sauvegarde_locale"),
            When(data is { } l ? DateOf(Str(l, "lastBackupAt")) : null), color: "#0F172A"));
        page.Cards.Add(ReportCard.Of(T("Sante_Dernier_test_de_restauration"),
            When(data is { } r ? DateOf(Str(r, "lastRestoreTestAt")) : null), color: "#0F172A"));
        // When no cloud backup time is known, shows a dedicated "no cloud backup" text instead of
        // "not yet available".
        page.Cards.Add(ReportCard.Of(T("Sante_Derniere_sauvegarde_cloud"),
            When(tenant?.LastCloudBackupAt is { } cloud ? ConsultationService.Utc(cloud) : null)
                is var cloudText && cloudText != NotYet ? cloudText : T("Sante_Aucune_sauvegarde_cloud"),
            color: "#0F172A"));
        // The tenant's version is used only when the health snapshot is unusable. A snapshot
        // without "appVersion" shows "not yet available".
        page.Cards.Add(ReportCard.Of(T("Sante_Version_du_logiciel"),
            data is { } ver ? Str(ver, "appVersion") ?? NotYet : tenant?.Principal?.SoftwareVersion ?? NotYet,
            color: "#0F172A"));
        page.Cards.Add(ReportCard.Of(T("Sante_Derniere_synchronisation"),
            When(tenant?.LastSyncAt is { } sync ? ConsultationService.Utc(sync) : null), color: "#0F172A"));

        if (data is { } health)
        {
            page.Cards.Add(Count(T("Sante_Operations_en_attente"), Int(health, "outboxPending")));
            // Sets the freshness to the health report's own generation time.
            page.AsOfUtc = ctx.GeneratedAt("system_health");
            page.Tables.Add(new PageTable
            {
                Title = T("Sante_Controles") + (DateOf(Str(health, "checkedAt")) is { } at ? F("Sante_Controles_faits_le_0", Local(at)) : ""),
                Columns =
                {
                    new PageColumn(T("Controle"), ColumnKind.Text), new PageColumn(T("Etat"), ColumnKind.Text),
                    new PageColumn(T("Detail"), ColumnKind.Text),
                },
                Rows = [.. Array(health, "checks").Select(c => new object[]
                {
                    CheckName(c), HealthLabel(Str(c, "status")), Str(c, "message"),
                })],
            });
        }
        return page;
    }

    /// <summary>Nom affiché d'un contrôle (R13 : identifiant = libellé français).</summary>
    private static string CheckName(JsonElement check)
    {
        // The French resource dictionary decides whether a translated label exists; the label is
        // then fetched in the current language. Otherwise the snapshot's "name" is shown.
        var key = Str(check, "id") is { Length: > 0 } id ? "ConsultationPages.Controle_" + id : null;
        return key is not null && LocalizationService.Instance.GetResourceDictionary("fr").ContainsKey(key)
            ? LocalizationService.Instance.Get(key)
            : Str(check, "name");
    }

    // ---------------------------------------------------------------------- construction

    /// <summary>Garde les colonnes, ajoute le bandeau (R2 : bandeau, jamais zéro).</summary>
    private static ConsultationPage Blocked(ConsultationPage page, string message)
    {
        // Cards, tables and chart are dropped. Key, title, currency and freshness are kept.
        var result = new ConsultationPage
        {
            Key = page.Key, Title = page.Title, Currency = page.Currency,
            Blocking = message, AsOfUtc = page.AsOfUtc,
        };
        // The update banner is removed from the list so it is never shown both as the banner and
        // as an unavailable entry.
        result.Unavailable.AddRange(page.Unavailable.Where(u => u != UpdateSoftware));
        return result;
    }

    private sealed record SalesDay(DateTime Date, int? NbVentes, decimal? CaHT, decimal? Tva,
        decimal? CaTTC, decimal? Marge, decimal? AvoirsTTC);

    /// <summary>
    /// Entries without a valid yyyy-MM-dd "date" are dropped, and the rest are sorted oldest first.
    /// </summary>
    private static List<SalesDay> Days(JsonElement data)
        => [.. Array(data, "days").Select(x => DayOf(Str(x, "date")) is { } d
            ? new SalesDay(d, Int(x, "nbVentes"), Dec(x, "caHT"), Dec(x, "tva"),
                Dec(x, "caTTC"), Dec(x, "marge"), Dec(x, "avoirsTTC"))
            : null).Where(x => x is not null)!.OrderBy(x => x!.Date)];

    /// <summary>Éléments de `data.items`.</summary>
    private static List<JsonElement> Items(JsonElement data) => Array(data, "items");

    /// <summary>Comptabilité désactivée (CS-B3) : état métier affiché, jamais des zéros.</summary>
    private static bool AccountingInactive(JsonElement data)
        => Bool(data, "comptabiliteActive") == false;

    /// <summary>Compteur absent tant qu'aucun instantané n'a été reçu (R2 : rien à zéro).</summary>
    private static ReportCard Count(string label, int? value, string sub = "")
        => value is null
            ? ReportCard.Of(label, NotYet, color: "#0F172A")
            : ReportCard.Of(label, value.Value.ToString("N0", Fr), sub, "#0F172A");

    /// <summary>
    /// Maps the three known statuses to labels, a missing status to "not yet available", and any
    /// other value to itself.
    /// </summary>
    private static string HealthLabel(string? status) => status switch
    {
        "Ok" => T("Etat_Bon"),
        "Warning" => T("Etat_A_surveiller"),
        "Error" => T("Etat_Probleme"),
        null => NotYet,
        _ => status,
    };

    private static string MonthLabel(string? yyyyMm)
    {
        // Month names use English when the interface is English, else French.
        var culture = LocalizationService.Instance.IsEnglish ? CultureInfo.GetCultureInfo("en-US") : Fr;
        // Parses "yyyy-MM" invariantly and shows a title-cased month name and year. An unparsable
        // value is returned as is, and null becomes "".
        return yyyyMm is not null
               && DateTime.TryParseExact(yyyyMm, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? culture.TextInfo.ToTitleCase(d.ToString("MMMM yyyy", culture))
            : yyyyMm ?? "";
    }

    /// <summary>Date/heure UTC du PC reconverties en heure locale (GR3).</summary>
    public static DateTime Local(DateTime utc) => ConsultationService.Utc(utc).ToLocalTime();

    // ---------------------------------------------------------------------- lecture JSON

    private static JsonElement Obj(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value : default;

    /// <summary>
    /// A missing or non-array property gives an empty list, so callers can enumerate without
    /// checks.
    /// </summary>
    private static List<JsonElement> Array(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? [.. value.EnumerateArray()] : [];

    /// <summary>
    /// Only JSON numbers that fit in a decimal yield a value; strings, null or out-of-range numbers
    /// give null.
    /// </summary>
    private static decimal? Dec(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetDecimal(out var d) ? d : null;

    /// <summary>
    /// Reads the number as a decimal and casts it, truncating toward zero (3.9 gives 3). A value
    /// outside the int range makes the cast throw OverflowException.
    /// </summary>
    private static int? Int(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetDecimal(out var d) ? (int)d : null;

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only literal true or false count. Any other value gives null, so AccountingInactive is true
    /// only for an explicit false.
    /// </summary>
    private static bool? Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;

    /// <summary>
    /// Exact yyyy-MM-dd only; the result has an unspecified kind and no time.
    /// </summary>
    private static DateTime? DayOf(string? value)
        => value is not null
           && DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;

    /// <summary>
    /// Text without an offset is assumed UTC; text with an offset is converted to UTC. The kind is
    /// then forced to Utc.
    /// </summary>
    private static DateTime? DateOf(string? value)
        => value is not null
           && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;
}
