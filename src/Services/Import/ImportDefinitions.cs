/*
 * Declares the seven production imports as static read-only data: products, serial numbers,
 * historical warranties, suppliers, customers, opening customer balances and opening supplier
 * balances. Each is an ImportDefinition with a type name, a sheet name, an update key, user notes
 * and an ordered array of ImportField entries. The shared lists (YesNo, PaymentTerms, the status
 * and type arrays) are plain arrays that several fields use as their Choices, and the two format
 * constants are reused as column format texts. All lists the seven definitions in display order.
 * Get finds a definition by an exact, case-sensitive match on Type and throws ImportException when
 * none matches. Static fields are initialised in textual order, so the lists must stay above the
 * definitions that use them and All must stay below all seven, or it would capture null entries.
 */
namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Définitions des sept imports de production : libellés des colonnes, listes acceptées,
/// champs obligatoires et clé de mise à jour. Les entêtes de modèle (<see cref="ImportField.Header"/>)
/// sont la référence des fichiers d'exemple ; les <see cref="ImportField.Synonyms"/> rendent
/// l'import clément avec les noms équivalents d'autres logiciels. Les listes déroulantes sont
/// libellées en français.
/// </summary>
public static class ImportDefinitions
{
    /// <summary>Marqueur des valeurs d'exemple des modèles.</summary>
    public const string ExampleMarker = "EXEMPLE";

    /// <summary>Libellés acceptés pour une bascule Oui / Non.</summary>
    public static readonly string[] YesNo = { "Oui", "Non" };

    /// <summary>Montant FCFA : entier saisi libre (séparateurs d'espaces et symbole tolérés).</summary>
    const string AmountFormat = "Montant entier en FCFA (15000, 15 000 ou 15 000 FCFA)";

    /// <summary>Quantité : nombre entier positif.</summary>
    const string QuantityFormat = "Nombre entier positif";

    /// <summary>Conditions de paiement.</summary>
    public static readonly string[] PaymentTerms =
    {
        "Comptant", "15 jours", "30 jours", "45 jours", "60 jours", "Autre"
    };

    /// <summary>Statuts de produit.</summary>
    public static readonly string[] ProductStatuses = { "Actif", "Archivé" };

    /// <summary>Types de produit : stocké (défaut), service (sans stock ni série), non stocké.</summary>
    public static readonly string[] ProductTypes =
    {
        "Article stocké", "Service", "Article non stocké"
    };

    /// <summary>Statuts fournisseur.</summary>
    public static readonly string[] SupplierStatuses = { "Actif", "Suspendu", "Archivé" };

    /// <summary>Types de client de l'application.</summary>
    public static readonly string[] CustomerTypes = { "Particulier", "Entreprise" };

    /// <summary>
    /// Catalogue des produits (création et mise à jour par référence, stock initial et coût
    /// d'achat pour un produit neuf).
    /// </summary>
    public static readonly ImportDefinition Produits = new()
    {
        Type = "Produits",
        Description = "Catalogue, prix, coût d'achat et stock initial.",
        UpdateKey = "référence",
        SheetName = "Produits",
        Notes = new[]
        {
            "Le coût d'achat HT devient le coût moyen (PUMP) initial du produit : sans coût, les "
            + "marges seront fausses.",
            "La quantité initiale ne concerne que les produits sans numéros de série ; pour les "
            + "autres, importez ensuite leurs numéros de série.",
            "Le stock initial et le coût ne sont appliqués qu'à un produit sans mouvement de stock "
            + "(hors stock initial).",
            "Catégorie et sous-catégorie : une catégorie inconnue est proposée à la création dans "
            + "l'écran de contrôle, jamais créée en silence. « Parent > Enfant » est aussi accepté "
            + "dans la colonne Catégorie.",
            "Type : Article stocké (par défaut), Service ou Article non stocké. Un service ou un "
            + "article non stocké n'a ni stock ni numéros de série.",
            "Variantes : une ligne par variante, avec la même Référence d'article. Attribut 1 / "
            + "Valeur 1 … Attribut 3 / Valeur 3 décrivent la variante (ex. Couleur / Rouge, "
            + "Taille / L) ; Référence variante, Code-barres, Coût, Prix et Quantité initiale de "
            + "la ligne sont ceux de la variante (prix vide ou égal à celui de la 1re ligne = prix "
            + "de l'article). Un attribut ou une valeur inconnus sont proposés à la création dans "
            + "l'écran de contrôle.",
            "Lots : pour un nouvel article suivi par lots, indiquez le numéro de lot et la date de "
            + "péremption de son stock initial (une date vide classe le lot « à régulariser »). Un "
            + "article suivi par lots ne l'est jamais aussi par numéros de série.",
            "Aucune écriture comptable n'est créée par l'import."
        },
        Fields = new[]
        {
            new ImportField
            {
                // The product reference is this import's update key. It is one of only three
                // required product columns, with Désignation and Prix de vente TTC. The notes have
                // each variant of an article on its own row, all repeating the same reference, so
                // the reference identifies the article rather than the row. Accented and plain
                // synonyms such as « réf » and « ref » both become "ref" under ImportText.Key,
                // which drops combining marks after decomposition and keeps only lowercase letters
                // and digits. Likewise « Référence produit » becomes "referenceproduit", and the
                // header « Taux de TVA (%) » becomes "tauxdetva" under HeaderKey, the same key as
                // its synonym « taux de tva ».
                Key = "reference", Header = "Référence", Required = true,
                Example = "EXEMPLE-001", Format = "Texte, unique",
                Synonyms = new[]
                {
                    "ref", "réf", "reference produit", "référence produit", "code",
                    "code article", "code produit", "sku", "ref article"
                }
            },
            new ImportField
            {
                Key = "designation", Header = "Désignation", Required = true,
                Example = "Clavier USB filaire",
                Synonyms = new[]
                {
                    "libellé", "libelle", "nom", "nom du produit", "nom produit",
                    "produit", "article", "désignation produit", "intitulé"
                }
            },
            new ImportField
            {
                Key = "categorie", Header = "Catégorie", Required = false,
                Example = "Accessoires & Périphériques",
                Synonyms = new[] { "famille", "category", "rubrique" }
            },
            new ImportField
            {
                Key = "souscategorie", Header = "Sous-catégorie", Required = false,
                Example = "Claviers", Format = "Texte, facultatif (deux niveaux au plus)",
                Synonyms = new[] { "sous categorie", "sous-famille", "sous famille", "subcategory", "sous rubrique" }
            },
            new ImportField
            {
                Key = "type", Header = "Type", Required = false,
                Kind = ImportFieldKind.Choice, Example = "Article stocké", Choices = ProductTypes,
                Format = "Article stocké, Service ou Article non stocké",
                Synonyms = new[] { "type d'article", "type article", "nature", "nature de l'article" }
            },
            new ImportField
            {
                Key = "marque", Header = "Marque", Required = false, Example = "Logitech",
                Synonyms = new[] { "fabricant", "brand" }
            },
            new ImportField
            {
                Key = "codebarre", Header = "Code-barres", Required = false,
                Example = "6194001234567", Format = "Texte, unique",
                Synonyms = new[] { "code barre", "code barres", "codebarre", "ean", "ean13", "gtin", "barcode" }
            },
            new ImportField
            {
                Key = "unite", Header = "Unité", Required = false, Example = "Unité",
                Synonyms = new[] { "unité de mesure", "um", "unité de vente" }
            },
            new ImportField
            {
                Key = "cout", Header = "Coût d'achat HT", Required = false,
                Kind = ImportFieldKind.Amount, Example = "6000", Format = AmountFormat,
                Synonyms = new[]
                {
                    "coût", "cout", "coût d'achat", "cout achat", "prix d'achat", "prix achat",
                    "prix d'achat ht", "prix achat ht", "pa", "pa ht", "pump", "coût unitaire", "prix de revient"
                }
            },
            new ImportField
            {
                Key = "prix", Header = "Prix de vente TTC", Required = true,
                Kind = ImportFieldKind.Amount, Example = "11800",
                Format = "Montant entier en FCFA (15000, 15 000 ou 15 000 FCFA), strictement positif",
                Synonyms = new[]
                {
                    "prix", "prix de vente", "prix vente", "prix ttc", "pv", "pv ttc",
                    "tarif", "prix public", "prix unitaire"
                }
            },
            new ImportField
            {
                Key = "tva", Header = "Taux de TVA (%)", Required = false,
                Kind = ImportFieldKind.Percent, Example = "18",
                Format = "0 ou 18 (18 par défaut)",
                Synonyms = new[] { "tva", "taux tva", "taux de tva", "taux" }
            },
            new ImportField
            {
                Key = "seuil", Header = "Seuil de stock bas", Required = false,
                Kind = ImportFieldKind.Quantity, Example = "5", Format = QuantityFormat,
                Synonyms = new[]
                {
                    "seuil", "stock minimum", "stock min", "stock mini",
                    "seuil d'alerte", "seuil alerte", "alerte stock"
                }
            },
            new ImportField
            {
                Key = "emplacement", Header = "Emplacement", Required = false,
                Example = "Rayon A",
                Synonyms = new[] { "rayon", "localisation", "dépôt", "magasin", "zone" }
            },
            new ImportField
            {
                Key = "fournisseur", Header = "Fournisseur principal", Required = false,
                Example = "EXEMPLE Distribution", Format = "Nom du fournisseur",
                Synonyms = new[] { "fournisseur", "nom du fournisseur" }
            },
            new ImportField
            {
                Key = "suivi", Header = "Suivi par numéros de série", Required = false,
                Kind = ImportFieldKind.Boolean, Example = "Non", Format = "Oui ou Non",
                Choices = YesNo,
                Synonyms = new[]
                {
                    "suivi numéros de série", "suivi n° de série", "numéros de série",
                    "suivi série", "sérialisé", "serialise", "suivi sn"
                }
            },
            new ImportField
            {
                Key = "garantie", Header = "Garantie (mois)", Required = false,
                Kind = ImportFieldKind.Quantity, Example = "12", Format = QuantityFormat,
                Synonyms = new[]
                {
                    "garantie", "garantie en mois", "durée de garantie", "duree garantie", "mois de garantie"
                }
            },
            new ImportField
            {
                Key = "description", Header = "Description", Required = false,
                Example = "Clavier AZERTY, câble 1,5 m",
                Synonyms = new[] { "commentaire", "détail", "notes" }
            },
            new ImportField
            {
                Key = "quantite", Header = "Quantité initiale", Required = false,
                Kind = ImportFieldKind.Quantity, Example = "10", Format = QuantityFormat,
                Synonyms = new[]
                {
                    "quantité", "quantite", "qté", "qte", "qty", "stock",
                    "stock initial", "quantité en stock", "stock actuel"
                }
            },
            new ImportField
            {
                Key = "statut", Header = "Statut", Required = false,
                Kind = ImportFieldKind.Choice, Example = "Actif",
                Format = "Actif ou Archivé", Choices = ProductStatuses,
                Synonyms = new[] { "état", "etat" }
            },
            new ImportField
            {
                Key = "vendable", Header = "Vendable", Required = false,
                Kind = ImportFieldKind.Boolean, Example = "Oui",
                Format = "Oui ou Non (Oui par défaut)", Choices = YesNo,
                Synonyms = new[] { "peut être vendu", "peut etre vendu", "à la vente", "en vente" }
            },
            new ImportField
            {
                Key = "achetable", Header = "Achetable", Required = false,
                Kind = ImportFieldKind.Boolean, Example = "Oui",
                Format = "Oui ou Non (Oui par défaut)", Choices = YesNo,
                Synonyms = new[] { "peut être acheté", "peut etre achete", "à l'achat" }
            },
            new ImportField
            {
                Key = "attribut1", Header = "Attribut 1", Required = false, Example = "",
                Format = "Nom de l'attribut (Couleur, Taille…), lignes de variantes seulement",
                Synonyms = new[] { "attribut1", "attribut", "caractéristique 1" }
            },
            new ImportField
            {
                Key = "valeur1", Header = "Valeur 1", Required = false, Example = "",
                Format = "Valeur de l'attribut 1 (Rouge, L…)",
                Synonyms = new[] { "valeur1", "valeur attribut 1" }
            },
            new ImportField
            {
                Key = "attribut2", Header = "Attribut 2", Required = false, Example = "",
                Format = "Nom de l'attribut, facultatif", Synonyms = new[] { "attribut2", "caractéristique 2" }
            },
            new ImportField
            {
                Key = "valeur2", Header = "Valeur 2", Required = false, Example = "",
                Format = "Valeur de l'attribut 2", Synonyms = new[] { "valeur2", "valeur attribut 2" }
            },
            new ImportField
            {
                Key = "attribut3", Header = "Attribut 3", Required = false, Example = "",
                Format = "Nom de l'attribut, facultatif", Synonyms = new[] { "attribut3", "caractéristique 3" }
            },
            new ImportField
            {
                Key = "valeur3", Header = "Valeur 3", Required = false, Example = "",
                Format = "Valeur de l'attribut 3", Synonyms = new[] { "valeur3", "valeur attribut 3" }
            },
            new ImportField
            {
                Key = "refvariante", Header = "Référence variante", Required = false, Example = "",
                Format = "Texte, unique dans tout le catalogue (proposée si vide)",
                Synonyms = new[]
                {
                    "réf variante", "ref variante", "reference de la variante", "sku variante", "code variante"
                }
            },
            new ImportField
            {
                Key = "suivilots", Header = "Suivi par lots", Required = false,
                Kind = ImportFieldKind.Boolean, Example = "", Format = "Oui ou Non (Oui si un lot est indiqué)",
                Choices = YesNo,
                Synonyms = new[] { "suivi lots", "suivi par lot", "lots", "péremption suivie" }
            },
            new ImportField
            {
                Key = "lot", Header = "Lot", Required = false, Example = "",
                Format = "Numéro du lot du stock initial",
                Synonyms = new[] { "numéro de lot", "n° de lot", "no lot", "lot n°", "batch" }
            },
            new ImportField
            {
                Key = "peremption", Header = "Date de péremption", Required = false,
                Kind = ImportFieldKind.Date, Example = "",
                Format = "Date : jj/mm/aaaa ou aaaa-mm-jj (vide = date inconnue, à régulariser)",
                Synonyms = new[]
                {
                    "péremption", "date de peremption", "dlc", "dluo", "ddm",
                    "date limite", "expiration", "date d'expiration"
                }
            }
        }
    };

    /// <summary>
    /// Numéros de série de stock initial : le produit doit exister et être suivi par numéros de
    /// série ; chaque numéro arrive au statut « En stock ».
    /// </summary>
    public static readonly ImportDefinition NumerosSerie = new()
    {
        Type = "NumerosSerie",
        Description = "Numéros de série en stock des produits suivis par numéros de série.",
        UpdateKey = "numéro de série",
        SheetName = "Numéros de série",
        Notes = new[]
        {
            "Le produit doit exister et être suivi par numéros de série.",
            "Les numéros sont créés au statut « En stock » : le stock du produit augmente d'autant.",
            "Sans coût unitaire, le numéro prend le coût moyen (PUMP) du produit.",
            "Pour un produit sans mouvement et sans coût, le PUMP devient la moyenne des coûts importés."
        },
        Fields = new[]
        {
            new ImportField
            {
                // Here the reference points to an existing product instead of creating one; per
                // the notes, that product must already be tracked by serial numbers. The reference
                // and the serial number are both required. The update key is the serial number,
                // whose format text asks for it to be unique across the whole database. The cost
                // column is optional, and the notes give the product's average cost as the
                // fallback. For example, two numbers imported at 240000 and 260000 for a product
                // with no movement and no cost give that product an average cost of 250000.
                Key = "reference", Header = "Référence produit", Required = true,
                Example = "EXEMPLE-001",
                Synonyms = new[]
                {
                    "référence", "reference", "ref", "réf", "ref produit",
                    "code article", "code produit", "produit", "sku"
                }
            },
            new ImportField
            {
                Key = "numero", Header = "Numéro de série", Required = true,
                Example = "EXEMPLE-SN-0001", Format = "Texte, unique dans toute la base",
                Synonyms = new[]
                {
                    "n° de série", "n° série", "no série", "numéro série", "numero serie",
                    "numero de serie", "série", "serie", "serial", "serial number", "sn", "s/n", "imei"
                }
            },
            new ImportField
            {
                Key = "cout", Header = "Coût unitaire HT", Required = false,
                Kind = ImportFieldKind.Amount, Example = "250000", Format = AmountFormat,
                Synonyms = new[]
                {
                    "coût", "cout", "coût unitaire", "cout unitaire",
                    "coût d'achat", "coût d'achat ht", "prix d'achat", "prix achat", "pa"
                }
            }
        }
    };

    /// <summary>
    /// Garanties antérieures : numéros de série vendus avant l'installation, créés au statut
    /// « Vendu » avec une vente historique — aucun effet sur le stock, les ventes, le
    /// chiffre d'affaires ni la comptabilité.
    /// </summary>
    public static readonly ImportDefinition GarantiesHistorique = new()
    {
        Type = "GarantiesHistorique",
        Description = "Numéros de série vendus avant l'utilisation du logiciel, pour le suivi des garanties.",
        UpdateKey = "numéro de série",
        SheetName = "Garanties",
        Notes = new[]
        {
            "Le numéro est créé au statut « Vendu » avec une vente historique : il apparaît dans "
            + "les rapports « Garanties à expirer » et « Traçabilité ».",
            "Aucun effet sur le stock, les ventes, le chiffre d'affaires ni la comptabilité.",
            "Le client est créé s'il n'existe pas.",
            "Le retour client d'un numéro issu de l'historique n'est pas géré (aucune facture dans "
            + "le logiciel)."
        },
        Fields = new[]
        {
            new ImportField
            {
                // This field list repeats the reference and serial-number fields of NumerosSerie
                // with identical synonyms. They are separate ImportField instances, so editing one
                // list leaves the other unchanged. Unlike the stock import, the sale date is
                // required here and there is no cost column. Per the notes, these numbers are
                // created as already sold, with a historical sale, and leave stock, sales, revenue
                // and accounting untouched. The customer name, phone and original invoice number
                // are optional, and the notes say a customer that does not exist yet is created.
                Key = "reference", Header = "Référence produit", Required = true,
                Example = "EXEMPLE-001",
                Synonyms = new[]
                {
                    "référence", "reference", "ref", "réf", "ref produit",
                    "code article", "code produit", "produit", "sku"
                }
            },
            new ImportField
            {
                Key = "numero", Header = "Numéro de série", Required = true,
                Example = "EXEMPLE-SN-0002", Format = "Texte, unique dans toute la base",
                Synonyms = new[]
                {
                    "n° de série", "n° série", "no série", "numéro série", "numero serie",
                    "numero de serie", "série", "serie", "serial", "serial number", "sn", "s/n", "imei"
                }
            },
            new ImportField
            {
                Key = "date", Header = "Date de vente", Required = true,
                Kind = ImportFieldKind.Date, Example = "15/03/2026",
                Format = "Date : jj/mm/aaaa ou aaaa-mm-jj",
                Synonyms = new[]
                {
                    "date", "date vente", "date de la vente", "date facture", "date de facture", "vendu le"
                }
            },
            new ImportField
            {
                Key = "client", Header = "Nom du client", Required = false,
                Example = "EXEMPLE Client",
                Synonyms = new[] { "client", "nom client", "nom", "acheteur", "raison sociale" }
            },
            new ImportField
            {
                Key = "telephone", Header = "Téléphone du client", Required = false,
                Example = "0700000000",
                Synonyms = new[]
                {
                    "téléphone", "telephone", "tél", "tel", "téléphone client", "tel client",
                    "contact", "mobile"
                }
            },
            new ImportField
            {
                Key = "facture", Header = "Numéro de la facture d'origine", Required = false,
                Example = "FA-2026-0042",
                Synonyms = new[]
                {
                    "facture", "n° facture", "no facture", "numéro facture", "numero facture",
                    "numéro de facture", "facture d'origine", "n° de facture", "pièce"
                }
            }
        }
    };

    /// <summary>
    /// Soldes clients d'ouverture : ce que les clients doivent à l'utilisateur à la
    /// bascule. Une ligne par ancienne pièce restant due : montant TTC restant dû,
    /// sans toucher au chiffre d'affaires ni à la TVA.
    /// </summary>
    public static readonly ImportDefinition SoldesClients = new()
    {
        Type = "SoldesClients",
        Description = "Créances clients d'ouverture de la mise en service : ce que vos clients "
            + "vous doivent à la date de bascule.",
        UpdateKey = "client et référence",
        SheetName = "Soldes clients",
        Notes = new[]
        {
            "Une ligne par ancienne pièce restant due : seul le montant restant dû TTC est repris, "
            + "sans effet sur le chiffre d'affaires ni la TVA.",
            "Le client doit déjà exister : il est retrouvé par son nom, ou par son téléphone.",
            "Ces lignes restent un brouillon jusqu'à la validation de la mise en service."
        },
        Fields = new[]
        {
            new ImportField
            {
                // Neither the customer name nor the phone is marked Required, because the notes
                // let an existing customer be found by either one. Only the document date and the
                // amount still owed including tax are required, and the amount's format text asks
                // for a strictly positive whole FCFA figure. The update key combines the customer
                // with the document reference, so one customer can have several rows, one per old
                // document. For phone lookups, ImportText.Phone keeps only the digits, so « 07 00
                // 00 00 00 » becomes "0700000000".
                Key = "client", Header = "Client", Required = false,
                Example = "EXEMPLE Client", Format = "Nom du client (ou son téléphone dans la colonne suivante)",
                Synonyms = new[] { "nom", "nom du client", "nom client", "raison sociale", "tiers" }
            },
            new ImportField
            {
                Key = "telephone", Header = "Téléphone du client", Required = false,
                Example = "0700000000",
                Synonyms = new[] { "téléphone", "telephone", "tél", "tel", "mobile", "contact" }
            },
            new ImportField
            {
                Key = "reference", Header = "Référence de la pièce", Required = false,
                Example = "FA-2026-0042", Format = "Numéro de l'ancienne facture, ou libellé",
                Synonyms = new[]
                {
                    "référence", "reference", "ref", "réf", "pièce", "facture",
                    "n° facture", "numéro de facture", "numero facture", "libellé"
                }
            },
            new ImportField
            {
                Key = "date", Header = "Date de la pièce", Required = true,
                Kind = ImportFieldKind.Date, Example = "15/03/2026",
                Format = "Date : jj/mm/aaaa ou aaaa-mm-jj",
                Synonyms = new[] { "date", "date pièce", "date facture", "date de facture" }
            },
            new ImportField
            {
                Key = "montant", Header = "Montant restant dû TTC", Required = true,
                Kind = ImportFieldKind.Amount, Example = "250000",
                Format = "Montant entier en FCFA, strictement positif",
                Synonyms = new[]
                {
                    "montant", "reste dû", "reste du", "reste à payer", "solde", "solde dû",
                    "montant ttc", "montant restant dû"
                }
            }
        }
    };

    /// <summary>
    /// Soldes fournisseurs d'ouverture : ce que l'utilisateur doit à ses fournisseurs à la
    /// bascule. Même principe côté dettes : seul le montant TTC restant dû est repris.
    /// </summary>
    public static readonly ImportDefinition SoldesFournisseurs = new()
    {
        Type = "SoldesFournisseurs",
        Description = "Dettes fournisseurs d'ouverture de la mise en service : ce que vous devez "
            + "à vos fournisseurs à la date de bascule.",
        UpdateKey = "fournisseur et référence",
        SheetName = "Soldes fournisseurs",
        Notes = new[]
        {
            "Une ligne par ancienne pièce restant due : seul le montant restant dû TTC est repris.",
            "Le fournisseur doit déjà exister : il est retrouvé par son nom.",
            "Ces lignes restent un brouillon jusqu'à la validation de la mise en service."
        },
        Fields = new[]
        {
            new ImportField
            {
                // Unlike the customer balances, the supplier name is required here and there is no
                // phone column, since the notes say a supplier is found by name only. The due date
                // is an extra optional date column. As for customers, the document date and the
                // strictly positive amount owed including tax are required, and the update key
                // pairs the supplier with the document reference. The notes keep these rows as a
                // draft until the go-live is validated.
                Key = "fournisseur", Header = "Fournisseur", Required = true,
                Example = "EXEMPLE Distribution", Format = "Nom du fournisseur",
                Synonyms = new[] { "nom", "nom du fournisseur", "nom fournisseur", "raison sociale", "tiers" }
            },
            new ImportField
            {
                Key = "reference", Header = "Référence de la pièce", Required = false,
                Example = "FA-F-2026-0112", Format = "Numéro de l'ancienne facture, ou libellé",
                Synonyms = new[]
                {
                    "référence", "reference", "ref", "réf", "pièce", "facture",
                    "n° facture", "numéro de facture", "numero facture", "libellé"
                }
            },
            new ImportField
            {
                Key = "date", Header = "Date de la pièce", Required = true,
                Kind = ImportFieldKind.Date, Example = "15/03/2026",
                Format = "Date : jj/mm/aaaa ou aaaa-mm-jj",
                Synonyms = new[] { "date", "date pièce", "date facture", "date de facture" }
            },
            new ImportField
            {
                Key = "echeance", Header = "Date d'échéance", Required = false,
                Kind = ImportFieldKind.Date, Example = "15/04/2026",
                Format = "Date : jj/mm/aaaa ou aaaa-mm-jj",
                Synonyms = new[] { "échéance", "echeance", "date échéance", "date limite", "à payer le" }
            },
            new ImportField
            {
                Key = "montant", Header = "Montant restant dû TTC", Required = true,
                Kind = ImportFieldKind.Amount, Example = "380000",
                Format = "Montant entier en FCFA, strictement positif",
                Synonyms = new[]
                {
                    "montant", "reste dû", "reste du", "reste à payer", "solde", "solde dû",
                    "montant ttc", "montant restant dû"
                }
            }
        }
    };

    /// <summary>Fournisseurs (création et mise à jour par nom).</summary>
    public static readonly ImportDefinition Fournisseurs = new()
    {
        Type = "Fournisseurs",
        Description = "Fiches fournisseurs et contact principal, sans solde.",
        UpdateKey = "nom",
        SheetName = "Fournisseurs",
        Notes = new[]
        {
            "Le nom est unique, sans tenir compte des majuscules.",
            "Aucun solde n'est importé ici : les dettes d'ouverture seront saisies à part."
        },
        Fields = new[]
        {
            new ImportField
            {
                // The name is both required and the update key, and the notes make it unique
                // regardless of letter case. ImportText.Key goes further, also dropping accents,
                // spaces and punctuation, so « EXEMPLE Distribution » and « exemple-distribution »
                // both become "exempledistribution". The header « Délai de livraison (jours) »
                // becomes "delaidelivraison" under HeaderKey, matching its synonym « délai de
                // livraison ». Pays is the only field in this list with no synonyms. Conditions de
                // paiement takes its choices from PaymentTerms, and Statut takes them from
                // SupplierStatuses.
                Key = "nom", Header = "Nom", Required = true,
                Example = "EXEMPLE Distribution", Format = "Texte, unique",
                Synonyms = new[]
                {
                    "fournisseur", "nom du fournisseur", "nom fournisseur", "raison sociale", "société", "entreprise"
                }
            },
            new ImportField
            {
                Key = "domaine", Header = "Domaine d'activité", Required = false,
                Example = "Matériel informatique",
                Synonyms = new[] { "domaine", "activité", "secteur", "secteur d'activité" }
            },
            new ImportField
            {
                Key = "contact", Header = "Contact (nom)", Required = false, Example = "Jeanne Martin",
                Synonyms = new[]
                {
                    "contact", "nom du contact", "nom contact", "interlocuteur", "personne à contacter"
                }
            },
            new ImportField
            {
                Key = "fonction", Header = "Fonction", Required = false, Example = "Commerciale",
                Synonyms = new[] { "fonction du contact", "poste", "qualité" }
            },
            new ImportField
            {
                Key = "telephone", Header = "Téléphone", Required = false, Example = "+225 0700000000",
                Synonyms = new[] { "telephone", "tél", "tel", "mobile", "portable", "numéro de téléphone" }
            },
            new ImportField
            {
                Key = "email", Header = "Email", Required = false, Example = "contact@fournisseur.example",
                Synonyms = new[] { "e-mail", "mail", "courriel", "adresse email", "adresse e-mail" }
            },
            new ImportField
            {
                Key = "pays", Header = "Pays", Required = false, Example = "Côte d'Ivoire"
            },
            new ImportField
            {
                Key = "ville", Header = "Ville", Required = false, Example = "Abidjan",
                Synonyms = new[] { "localité", "commune" }
            },
            new ImportField
            {
                Key = "adresse", Header = "Adresse", Required = false,
                Example = "Plateau, rue du Commerce",
                Synonyms = new[] { "adresse postale", "adresse géographique" }
            },
            new ImportField
            {
                Key = "ncc", Header = "NCC", Required = false, Example = "1234567 A",
                Synonyms = new[]
                {
                    "n° cc", "compte contribuable", "numéro de compte contribuable",
                    "n° compte contribuable", "ifu"
                }
            },
            new ImportField
            {
                Key = "rccm", Header = "RCCM", Required = false, Example = "CI-ABJ-2020-B-12345",
                Synonyms = new[] { "registre de commerce", "n° rccm", "rc" }
            },
            new ImportField
            {
                Key = "conditions", Header = "Conditions de paiement", Required = false,
                Kind = ImportFieldKind.Choice, Example = "30 jours", Choices = PaymentTerms,
                Format = "Comptant, 15, 30, 45 ou 60 jours, Autre",
                Synonyms = new[]
                {
                    "conditions", "paiement", "délai de paiement", "delai paiement",
                    "échéance", "mode de règlement"
                }
            },
            new ImportField
            {
                Key = "delai", Header = "Délai de livraison (jours)", Required = false,
                Kind = ImportFieldKind.Quantity, Example = "7", Format = QuantityFormat,
                Synonyms = new[]
                {
                    "délai de livraison", "delai livraison", "délai livraison", "livraison", "délai"
                }
            },
            new ImportField
            {
                Key = "statut", Header = "Statut", Required = false,
                Kind = ImportFieldKind.Choice, Example = "Actif",
                Format = "Actif, Suspendu ou Archivé", Choices = SupplierStatuses,
                Synonyms = new[] { "état", "etat" }
            }
        }
    };

    /// <summary>
    /// Fiches clients : volontairement sans solde (les créances d'ouverture sont un import à
    /// part). Clé d'import : le nom.
    /// </summary>
    public static readonly ImportDefinition Clients = new()
    {
        Type = "Clients",
        Description = "Fiches clients, sans solde.",
        UpdateKey = "nom",
        SheetName = "Clients",
        Notes = new[]
        {
            "Deux clients peuvent porter le même nom s'ils ont des téléphones différents.",
            "Aucun solde n'est importé ici : les créances d'ouverture seront saisies à part."
        },
        Fields = new[]
        {
            new ImportField
            {
                // The name is required and is the update key, yet the notes allow two customers to
                // share a name when their phones differ. This is why ImportText.Phone offers a
                // digits-only secondary key, turning « 07 00 00 00 00 » into "0700000000". Type
                // takes its choices from CustomerTypes and accepts « catégorie » as a synonym.
                // There is no separate city column: « ville » is a synonym of Adresse. The credit
                // ceiling is an Amount column that uses the shared FCFA format text. No balance
                // column exists here, because opening receivables are imported through
                // SoldesClients.
                Key = "nom", Header = "Nom", Required = true, Example = "EXEMPLE Client",
                Synonyms = new[]
                {
                    "client", "nom du client", "nom client", "raison sociale", "nom et prénoms",
                    "nom complet", "société"
                }
            },
            new ImportField
            {
                Key = "type", Header = "Type", Required = false, Kind = ImportFieldKind.Choice,
                Example = "Particulier", Choices = CustomerTypes,
                Format = "Particulier ou Entreprise",
                Synonyms = new[] { "type de client", "type client", "catégorie" }
            },
            new ImportField
            {
                Key = "telephone", Header = "Téléphone", Required = false, Example = "0700000000",
                Synonyms = new[]
                {
                    "telephone", "tél", "tel", "mobile", "portable", "contact", "numéro de téléphone"
                }
            },
            new ImportField
            {
                Key = "email", Header = "Email", Required = false, Example = "client@client.example",
                Synonyms = new[] { "e-mail", "mail", "courriel", "adresse email", "adresse e-mail" }
            },
            new ImportField
            {
                Key = "adresse", Header = "Adresse", Required = false, Example = "Cocody, Riviera 2",
                Synonyms = new[] { "adresse postale", "localisation", "ville" }
            },
            new ImportField
            {
                Key = "ncc", Header = "NCC", Required = false, Example = "7654321 B",
                Synonyms = new[]
                {
                    "n° cc", "compte contribuable", "numéro de compte contribuable",
                    "n° compte contribuable", "ifu"
                }
            },
            new ImportField
            {
                Key = "plafond", Header = "Plafond de crédit", Required = false,
                Kind = ImportFieldKind.Amount, Example = "500000", Format = AmountFormat,
                Synonyms = new[]
                {
                    "plafond", "crédit maximum", "credit max", "limite de crédit", "encours autorisé"
                }
            },
            new ImportField
            {
                Key = "notes", Header = "Notes", Required = false, Example = "Client fidèle",
                Synonyms = new[] { "note", "commentaire", "remarque", "observations" }
            }
        }
    };

    /// <summary>
    /// Ensemble des imports de production, dans l'ordre d'affichage.
    /// </summary>
    public static readonly IReadOnlyList<ImportDefinition> All = new[]
    {
        Produits, NumerosSerie, GarantiesHistorique, Fournisseurs, Clients, SoldesClients, SoldesFournisseurs
    };

    /// <summary>
    /// Définition d'un type d'import ; une erreur explicite signale un type inconnu.
    /// </summary>
    public static ImportDefinition Get(string type) =>
        All.FirstOrDefault(d => d.Type == type)
        ?? throw new ImportException($"Type d'import inconnu : « {type} ».");
}
