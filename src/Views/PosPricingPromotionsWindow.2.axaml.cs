/*
 * Builds, entirely in code, a window for managing automatic point-of-sale promotions and
 * per-product demi-gros and gros price tiers, with one tab for each. Controls come from small
 * factory helpers, are registered by name in a NameScope, and get their texts through Localize,
 * which records each setter so RefreshLocalizedTexts can re-translate them when the language
 * changes. When the window loads it reads products and promotions through DatabaseService; saving,
 * toggling and deleting write back through the same service and then reload the promotions list.
 * Grid selection feeds _selectedProduct and _selectedPromo, which the action handlers read. The
 * product list is narrowed by search text combined with category and family filter state. Results
 * and errors appear in a shared feedback banner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Data.Entities;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Views.Pos;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class PosPricingPromotionsWindow : Window
    {
        /// <summary>
        /// Stays null when constructing the theme manager throws, so the window still opens without
        /// it.
        /// </summary>
        private SkinThemeManager? _themeMgr;
        /// <summary>
        /// Becomes true when the Loaded event runs, just before the first data loads.
        /// </summary>
        private bool _ready;

        /// <summary>
        /// Every text setter registered through Localize, paired with its key, so
        /// RefreshLocalizedTexts can call each one again with the current translation.
        /// </summary>
        private readonly List<(Action<string> Apply, string Key)> _localized = new();

        /// <summary>
        /// These fields are assigned while InitializeComponent and the Build methods run; the null!
        /// initializers only satisfy nullable analysis until then.
        /// </summary>
        private DataGrid GridPromotions = null!;
        private TextBox TxtPromoName = null!;
        private ComboBox CmbPromoType = null!;
        private ComboBox CmbPromoProduct = null!;
        private TextBox TxtPromoCategory = null!;
        private Grid PnlPercent = null!;
        private NumericUpDown NumPromoPercent = null!;
        private NumericUpDown NumPromoMinQty = null!;
        private StackPanel PnlFixed = null!;
        private NumericUpDown NumPromoFixed = null!;
        private Grid PnlBuyXGetY = null!;
        private NumericUpDown NumBuyQty = null!;
        private NumericUpDown NumFreeQty = null!;
        private Grid PnlTierPrice = null!;
        private NumericUpDown NumTierMinQty = null!;
        private NumericUpDown NumTierPrice = null!;
        private TextBox TxtDateDebut = null!;
        private TextBox TxtDateFin = null!;
        private TextBox TxtProdSearch = null!;
        private DataGrid GridProducts = null!;
        private NumericUpDown NumPrixDemiGros = null!;
        private NumericUpDown NumSeuilDemiGros = null!;
        private NumericUpDown NumPrixGros = null!;
        private NumericUpDown NumSeuilGros = null!;
        private Border BrdFeedback = null!;
        private TextBlock TxtFeedback = null!;

        /// <summary>
        /// The control tree is built before RefreshLocalizedTexts runs because that method looks
        /// controls up by name and dereferences some of them with !, which needs the name scope
        /// already attached.
        /// </summary>
        public PosPricingPromotionsWindow()
        {
            InitializeComponent();

            // Any failure while creating the theme manager is swallowed and leaves the field null.
            try { _themeMgr = new SkinThemeManager(); } catch { _themeMgr = null; }
            // Re-translates every registered text whenever the language changes; if subscribing
            // throws, the window simply keeps its initial language.
            try { I18n.ProgramChapters.I18nLib.LanguageChanged += (_, _) => RefreshLocalizedTexts(); } catch { }
            RefreshLocalizedTexts();

            // Data loading waits for Loaded. LoadProducts runs first so the product grid has items
            // before LoadSelectedProduct reads its selection; promotions load last.
            Loaded += (_, _) => { _ready = true; LoadProducts(); LoadSelectedProduct(); LoadPromotions(); };
        }

        /// <summary>
        /// Lays out a four-row grid: header, tabbed card, feedback banner and footer. Each named
        /// control is registered in a single NameScope, which is attached to the window and
        /// completed only at the end so that FindControl lookups resolve.
        /// </summary>
        private void InitializeComponent()
        {
            var scope = new NameScope();

            Localize(t => Title = t, "PosPricingPromotions.Title_Grilles_tarifaires_et_promotions_automat");
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Mon Gestionnaire Pro/Assets/icon.ico")));
            Width = 860;
            Height = 640;
            MinWidth = 740;
            MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Res(this, TemplatedControl.BackgroundProperty, "SurfaceBackground");

            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(18) };

            var header = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(header, 0);
            header.Children.Add(MakeText("PosPricingPromotions.Text_Grilles_tarifaires_Promotions_automatiqu", 18, FontWeight.Bold, "TextPrimary"));
            var subtitle = MakeText("PosPricingPromotions.Text_Definissez_vos_tarifs_Demi_gros_Gros_et_", 12, null, "TextSecondary");
            subtitle.TextWrapping = TextWrapping.Wrap;
            header.Children.Add(subtitle);
            root.Children.Add(header);

            var card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14) };
            Grid.SetRow(card, 1);
            Res(card, Border.BackgroundProperty, "SurfaceCard");
            Res(card, Border.BorderBrushProperty, "BorderSubtle");
            var tabs = new TabControl();
            tabs.Items.Add(BuildPromotionsTab(scope));
            tabs.Items.Add(BuildProductTiersTab(scope));
            card.Child = tabs;
            root.Children.Add(card);

            BrdFeedback = Named(scope, "BrdFeedback", new Border
            {
                IsVisible = false,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7),
                Margin = new Thickness(0, 8, 0, 0),
                BorderThickness = new Thickness(1)
            });
            Grid.SetRow(BrdFeedback, 2);
            TxtFeedback = Named(scope, "TxtFeedback", new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            BrdFeedback.Child = TxtFeedback;
            root.Children.Add(BrdFeedback);

            var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 10, 0, 0) };
            Grid.SetRow(footer, 3);
            var footerText = MakeText("PosPricingPromotions.Text_Les_regles_actives_sont_immediatement_pr", 11.5, null, "TextMuted");
            footerText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(footerText, 0);
            footer.Children.Add(footerText);
            var btnClose = MakeButton("Common.Content_Fermer", OnCloseClick, "SurfaceSubtle", "TextPrimary", "BorderStrong");
            btnClose.Padding = new Thickness(18, 8);
            btnClose.CornerRadius = new CornerRadius(8);
            Grid.SetColumn(btnClose, 1);
            footer.Children.Add(btnClose);
            root.Children.Add(footer);

            Content = root;
            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// The left column holds the saved-promotions grid with toggle and delete actions; the
        /// right column holds a scrollable form for a new promotion. Only the parameter panel
        /// matching the promotion type is visible: the percent panel starts shown, the others start
        /// hidden, and OnPromoTypeChanged switches between them.
        /// </summary>
        private TabItem BuildPromotionsTab(NameScope scope)
        {
            var tab = new TabItem();
            Localize(t => tab.Header = t, "PosPricingPromotions.Header_Promotions_automatiques");
            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("1.15*,*"), ColumnSpacing = 14, Margin = new Thickness(0, 10, 0, 0) };

            var listPanel = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            Grid.SetColumn(listPanel, 0);
            var listTitle = MakeText("PosPricingPromotions.Text_Regles_enregistrees", 13, FontWeight.Bold, "TextPrimary");
            listTitle.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(listTitle, 0);
            listPanel.Children.Add(listTitle);

            GridPromotions = Named(scope, "GridPromotions", MakeDataGrid());
            Grid.SetRow(GridPromotions, 1);
            // Keeps _selectedPromo in step with the grid so the toggle and delete handlers act on
            // the highlighted row; an empty or non-PosPromotion selection gives null.
            GridPromotions.SelectionChanged += (_, _) => _selectedPromo = GridPromotions.SelectedItem as PosPromotion;
            GridPromotions.Columns.Add(MakeColumn("PosPricingPromotions.Header_Offre", "Name", null, new DataGridLength(1, DataGridLengthUnitType.Star), true));
            GridPromotions.Columns.Add(MakeColumn("PosPricingPromotions.Header_Regle", "RuleSummary", null, new DataGridLength(140), false));
            GridPromotions.Columns.Add(MakeColumn("Doc.Periode", "PeriodSummary", null, new DataGridLength(125), false));
            listPanel.Children.Add(GridPromotions);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
            Grid.SetRow(actions, 2);
            var btnToggle = MakeButton("AccountingSettings.Content_Activer_Desactiver", OnTogglePromoClick, "SurfaceSubtle", "TextPrimary", "BorderStrong");
            var btnDelete = MakeButton("Common.Delete", OnDeletePromoClick, "DangerBg", "DangerFg", "DangerBorder");
            // Gives the toggle and delete buttons the same compact padding, corners and font size
            // before adding them in that order.
            foreach (var btn in new[] { btnToggle, btnDelete })
            {
                btn.Padding = new Thickness(10, 6);
                btn.CornerRadius = new CornerRadius(6);
                btn.FontSize = 11.5;
                actions.Children.Add(btn);
            }
            listPanel.Children.Add(actions);
            layout.Children.Add(listPanel);

            var form = new StackPanel { Spacing = 10 };
            form.Children.Add(MakeText("PosPricingPromotions.Text_Nouvelle_promotion", 13.5, FontWeight.Bold, "TextPrimary"));

            // This placeholder is a literal string here; RefreshLocalizedTexts later replaces it
            // with a translated one.
            TxtPromoName = Named(scope, "TxtPromoName", new TextBox { Height = 34, PlaceholderText = "Ex. Week-end -15 %, 3 achetés = 1 offert" });
            form.Children.Add(MakeField("PosPricingPromotions.Text_Libelle_de_l_offre", TxtPromoName));

            CmbPromoType = Named(scope, "CmbPromoType", new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 34 });
            // The item order is significant: OnPromoTypeChanged and OnSavePromoClick map index 0
            // to percent, 1 to fixed, 2 to buy-X-get-Y and 3 to tier price. These labels are
            // literal and are not passed through Localize.
            CmbPromoType.ItemsSource = new[] { "Remise en %", "Remise fixe", "X achetés = Y offerts", "Prix par quantité" };
            CmbPromoType.SelectedIndex = 0;
            CmbPromoType.SelectionChanged += OnPromoTypeChanged;
            form.Children.Add(MakeField("PosPricingPromotions.Text_Type_de_promotion", CmbPromoType));

            CmbPromoProduct = Named(scope, "CmbPromoProduct", new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 34 });
            form.Children.Add(MakeField("PosPricingPromotions.Text_Article_cible_laisser_vide_pour_categori", CmbPromoProduct));

            TxtPromoCategory = Named(scope, "TxtPromoCategory", new TextBox { Height = 34, PlaceholderText = "Ex. Boissons" });
            form.Children.Add(MakeField("PosPricingPromotions.Text_Categorie_ciblee_facultatif", TxtPromoCategory));

            // Starts at 15 and is capped at 100 here; OnSavePromoClick still rejects a value of 0.
            NumPromoPercent = Named(scope, "NumPromoPercent", MakeNumber(0, 15, null, "0.##"));
            NumPromoPercent.Maximum = 100;
            NumPromoMinQty = Named(scope, "NumPromoMinQty", MakeNumber(1, 1, null, "0"));
            PnlPercent = Named(scope, "PnlPercent", MakePair(
                MakeField("PosPricingPromotions.Text_Remise", NumPromoPercent),
                MakeField("PosPricingPromotions.Text_Qte_minimale", NumPromoMinQty)));
            form.Children.Add(PnlPercent);

            // Starts at 500 and steps by 100 per click, for example 500 to 600.
            NumPromoFixed = Named(scope, "NumPromoFixed", MakeNumber(0, 500, 100, "0"));
            PnlFixed = Named(scope, "PnlFixed", MakeField("PosPricingPromotions.Text_Remise_fixe_par_unite_FCFA", NumPromoFixed));
            PnlFixed.IsVisible = false;
            form.Children.Add(PnlFixed);

            NumBuyQty = Named(scope, "NumBuyQty", MakeNumber(1, 3, null, "0"));
            NumFreeQty = Named(scope, "NumFreeQty", MakeNumber(1, 1, null, "0"));
            PnlBuyXGetY = Named(scope, "PnlBuyXGetY", MakePair(
                MakeField("PosPricingPromotions.Text_Quantite_achetee_X", NumBuyQty),
                MakeField("PosPricingPromotions.Text_Quantite_offerte_Y", NumFreeQty)));
            PnlBuyXGetY.IsVisible = false;
            form.Children.Add(PnlBuyXGetY);

            // The tier quantity starts at 6 and cannot go below 2. The tier unit price starts at 0
            // and steps by 100.
            NumTierMinQty = Named(scope, "NumTierMinQty", MakeNumber(2, 6, null, "0"));
            NumTierPrice = Named(scope, "NumTierPrice", MakeNumber(0, 0, 100, "0"));
            PnlTierPrice = Named(scope, "PnlTierPrice", MakePair(
                MakeField("PosPricingPromotions.Text_Des_quantite", NumTierMinQty),
                MakeField("PosPricingPromotions.Text_Prix_unitaire_promo", NumTierPrice)));
            PnlTierPrice.IsVisible = false;
            form.Children.Add(PnlTierPrice);

            TxtDateDebut = Named(scope, "TxtDateDebut", new TextBox { Height = 34, PlaceholderText = "Facultatif" });
            TxtDateFin = Named(scope, "TxtDateFin", new TextBox { Height = 34, PlaceholderText = "Facultatif" });
            // The date boxes accept free text; OnSavePromoClick parses them and reports any
            // invalid entry.
            form.Children.Add(MakePair(
                MakeField("PosPricingPromotions.Text_Debut_JJ_MM_AAAA", TxtDateDebut, 3, 11, false),
                MakeField("PosPricingPromotions.Text_Fin_JJ_MM_AAAA", TxtDateFin, 3, 11, false)));

            var btnSavePromo = MakeButton("PosPricingPromotions.Content_Enregistrer_la_promotion", OnSavePromoClick, "AccentPrimary", "TextOnAccent", null);
            btnSavePromo.FontWeight = FontWeight.Bold;
            btnSavePromo.Height = 38;
            btnSavePromo.CornerRadius = new CornerRadius(8);
            btnSavePromo.HorizontalAlignment = HorizontalAlignment.Stretch;
            btnSavePromo.HorizontalContentAlignment = HorizontalAlignment.Center;
            form.Children.Add(btnSavePromo);

            var formCard = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Child = form };
            Res(formCard, Border.BackgroundProperty, "SurfaceSubtle");
            Res(formCard, Border.BorderBrushProperty, "BorderSubtle");
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = formCard };
            Grid.SetColumn(scroller, 1);
            layout.Children.Add(scroller);

            tab.Content = layout;
            return tab;
        }

        /// <summary>
        /// The product tab holds a search box, a product grid and a row of four tier inputs plus an
        /// update button. Selecting a row loads its tier values into the inputs, and the button
        /// writes them back.
        /// </summary>
        private TabItem BuildProductTiersTab(NameScope scope)
        {
            var tab = new TabItem();
            Localize(t => tab.Header = t, "PosPricingPromotions.Header_Grilles_tarifaires_articles");
            var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 10, 0, 0) };

            TxtProdSearch = Named(scope, "TxtProdSearch", new TextBox { Height = 36, Margin = new Thickness(0, 0, 0, 8) });
            Grid.SetRow(TxtProdSearch, 0);
            Localize(t => TxtProdSearch.PlaceholderText = t, "PosPricingPromotions.PlaceholderText_Rechercher_un_article_pour_regler_ses_ta");
            layout.Children.Add(TxtProdSearch);

            GridProducts = Named(scope, "GridProducts", MakeDataGrid());
            Grid.SetRow(GridProducts, 1);
            // OnProductSelected records the selected row and copies its prices and thresholds into
            // the inputs below.
            GridProducts.SelectionChanged += OnProductSelected;
            GridProducts.Columns.Add(MakeColumn("Common.Text_Article", "Name", null, new DataGridLength(1, DataGridLengthUnitType.Star), true));
            GridProducts.Columns.Add(MakeColumn("Cash.Content_Detail", "DetailQtyDisplayKit", null, new DataGridLength(110), false));
            // N0 shows prices as whole numbers with group separators.
            GridProducts.Columns.Add(MakeColumn("PosPricingPromotions.Header_Demi_gros", "PriceDemiGros", "{0:N0}", new DataGridLength(105), false));
            GridProducts.Columns.Add(MakeColumn("PosPricingPromotions.Header_Seuil_DG", "MinQtyDemiGros", "{0:G29}", new DataGridLength(80), false));
            GridProducts.Columns.Add(MakeColumn("PosPricingPromotions.Header_Gros", "PriceGros", "{0:N0}", new DataGridLength(105), false));
            GridProducts.Columns.Add(MakeColumn("PosPricingPromotions.Header_Seuil_Gros", "MinQtyGros", "{0:G29}", new DataGridLength(85), false));
            layout.Children.Add(GridProducts);

            var tiers = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,Auto"), ColumnSpacing = 8 };
            // These inputs have no initial value and stay empty until LoadSelectedProduct fills
            // them. Prices step by 100 and thresholds by 1.
            NumPrixDemiGros = Named(scope, "NumPrixDemiGros", MakeNumber(0, null, 100, "0"));
            NumSeuilDemiGros = Named(scope, "NumSeuilDemiGros", MakeNumber(0, null, 1, "0"));
            NumPrixGros = Named(scope, "NumPrixGros", MakeNumber(0, null, 100, "0"));
            NumSeuilGros = Named(scope, "NumSeuilGros", MakeNumber(0, null, 1, "0"));
            var tierFields = new (string Key, NumericUpDown Input)[]
            {
                ("PosPricingPromotions.Text_Prix_Demi_gros_FCFA", NumPrixDemiGros),
                ("PosPricingPromotions.Text_Des_qte_Demi_gros", NumSeuilDemiGros),
                ("PosPricingPromotions.Text_Prix_Gros_FCFA", NumPrixGros),
                ("PosPricingPromotions.Text_Des_qte_Gros", NumSeuilGros)
            };
            // Index i doubles as the grid column, so the four fields fill columns 0 to 3 and the
            // button takes column 4.
            for (int i = 0; i < tierFields.Length; i++)
            {
                var field = MakeField(tierFields[i].Key, tierFields[i].Input, 2, 11, false);
                Grid.SetColumn(field, i);
                tiers.Children.Add(field);
            }

            var btnSaveTiers = MakeButton("PosPricingPromotions.Content_Mettre_a_jour", OnSaveProductTiersClick, "AccentPrimary", "TextOnAccent", null);
            btnSaveTiers.VerticalAlignment = VerticalAlignment.Bottom;
            btnSaveTiers.Height = 34;
            btnSaveTiers.Padding = new Thickness(14, 0);
            btnSaveTiers.CornerRadius = new CornerRadius(7);
            Grid.SetColumn(btnSaveTiers, 4);
            tiers.Children.Add(btnSaveTiers);

            var tiersCard = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 8, 0, 0),
                Child = tiers
            };
            Grid.SetRow(tiersCard, 2);
            Res(tiersCard, Border.BackgroundProperty, "SurfaceSubtle");
            Res(tiersCard, Border.BorderBrushProperty, "BorderSubtle");
            layout.Children.Add(tiersCard);

            tab.Content = layout;
            return tab;
        }

        /// <summary>
        /// Applies the translation immediately and records the setter. The closure captures the
        /// target control, so later calls update that same control.
        /// </summary>
        private void Localize(Action<string> apply, string key)
        {
            apply(TR(key));
            _localized.Add((apply, key));
        }

        /// <summary>
        /// Binds to the resource observable instead of copying the brush, so when the resource
        /// changes, for example on a theme switch, the property follows.
        /// </summary>
        private static void Res(StyledElement target, AvaloniaProperty property, string key)
            => target.Bind(property, target.GetResourceObservable(key));

        /// <summary>
        /// Both steps are needed. The scope is what FindControl searches once InitializeComponent
        /// attaches it, and setting Name alone would not register the control there.
        /// </summary>
        private static T Named<T>(NameScope scope, string name, T control) where T : StyledElement
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        /// <summary>
        /// The text is localized and the foreground is resource-bound; a null weight leaves the
        /// default font weight.
        /// </summary>
        private TextBlock MakeText(string key, double fontSize, FontWeight? weight, string foregroundKey)
        {
            var text = new TextBlock { FontSize = fontSize };
            if (weight.HasValue) text.FontWeight = weight.Value;
            Localize(t => text.Text = t, key);
            Res(text, TextBlock.ForegroundProperty, foregroundKey);
            return text;
        }

        /// <summary>
        /// Stacks a label above the input. The defaults give the form look; the date and tier
        /// fields pass smaller spacing and non-bold labels.
        /// </summary>
        private StackPanel MakeField(string labelKey, Control input, double spacing = 3, double labelSize = 11.5, bool semiBold = true)
        {
            var field = new StackPanel { Spacing = spacing };
            field.Children.Add(MakeText(labelKey, labelSize, semiBold ? FontWeight.SemiBold : (FontWeight?)null, "TextSecondary"));
            field.Children.Add(input);
            return field;
        }

        /// <summary>
        /// Places two controls in equal-width columns with 8 units between them.
        /// </summary>
        private static Grid MakePair(Control left, Control right)
        {
            var pair = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
            Grid.SetColumn(left, 0);
            Grid.SetColumn(right, 1);
            pair.Children.Add(left);
            pair.Children.Add(right);
            return pair;
        }

        /// <summary>
        /// A null value leaves the control empty, and a null increment keeps the control's default
        /// step.
        /// </summary>
        private static NumericUpDown MakeNumber(decimal minimum, decimal? value, decimal? increment, string format)
        {
            var number = new NumericUpDown { Minimum = minimum, FormatString = format, Height = 34 };
            if (increment.HasValue) number.Increment = increment.Value;
            if (value.HasValue) number.Value = value;
            return number;
        }

        /// <summary>
        /// Border brush and thickness are set only when a border key is given; the save buttons
        /// pass null and stay borderless.
        /// </summary>
        private Button MakeButton(string key, EventHandler<RoutedEventArgs> click, string backgroundKey, string foregroundKey, string? borderKey)
        {
            var btn = new Button { FontWeight = FontWeight.SemiBold, Cursor = new Cursor(StandardCursorType.Hand) };
            Localize(t => btn.Content = t, key);
            btn.Click += click;
            Res(btn, TemplatedControl.BackgroundProperty, backgroundKey);
            Res(btn, TemplatedControl.ForegroundProperty, foregroundKey);
            if (borderKey != null)
            {
                Res(btn, TemplatedControl.BorderBrushProperty, borderKey);
                btn.BorderThickness = new Thickness(1);
            }
            return btn;
        }

        /// <summary>
        /// The grid is read-only, allows a single selection and does not generate columns, so every
        /// column is added explicitly by MakeColumn or LoadProducts.
        /// </summary>
        private static DataGrid MakeDataGrid() => new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0)
        };

        /// <summary>
        /// The header goes through Localize. The cell binds by property name on each row item,
        /// optionally through the given format string.
        /// </summary>
        private DataGridTextColumn MakeColumn(string headerKey, string path, string? format, DataGridLength width, bool semiBold)
        {
            var column = new DataGridTextColumn
            {
                Binding = new Avalonia.Data.Binding(path) { StringFormat = format },
                Width = width
            };
            if (semiBold) column.FontWeight = FontWeight.SemiBold;
            Localize(t => column.Header = t, headerKey);
            return column;
        }

        /// <summary>
        /// The product whose tiers are shown in the inputs. It is set from grid selection and again
        /// by LoadProducts.
        /// </summary>
        private PosProduct? _selectedProduct;
        /// <summary>
        /// The row targeted by the toggle and delete handlers; it is cleared after a successful
        /// delete.
        /// </summary>
        private PosPromotion? _selectedPromo;

        private void OnProductSelected(object? s, SelectionChangedEventArgs e)
        {
            _selectedProduct = GridProducts.SelectedItem as PosProduct;
            LoadSelectedProduct();
        }

        /// <summary>
        /// Falls back to the grid's current selection when no product is recorded, and returns
        /// without touching the inputs when neither exists. Prices are stored as double and
        /// converted to decimal for the inputs.
        /// </summary>
        private void LoadSelectedProduct()
        {
            if (_selectedProduct == null)
                _selectedProduct = GridProducts.SelectedItem as PosProduct;
            if (_selectedProduct == null) return;
            NumPrixDemiGros.Value = (decimal)_selectedProduct.PriceDemiGros;
            NumSeuilDemiGros.Value = _selectedProduct.MinQtyDemiGros;
            NumPrixGros.Value = (decimal)_selectedProduct.PriceGros;
            NumSeuilGros.Value = _selectedProduct.MinQtyGros;
        }

        /// <summary>
        /// Copies the four inputs onto the selected product and saves it. Empty inputs count as 0,
        /// and the (int) cast truncates thresholds, so 2.7 would become 2. Both success and failure
        /// are reported in the feedback banner.
        /// </summary>
        private async void OnSaveProductTiersClick(object? s, RoutedEventArgs e)
        {
            if (_selectedProduct == null) return;
            _selectedProduct.PriceDemiGros = (double)(NumPrixDemiGros.Value ?? 0);
            _selectedProduct.MinQtyDemiGros = (int)(NumSeuilDemiGros.Value ?? 0);
            _selectedProduct.PriceGros = (double)(NumPrixGros.Value ?? 0);
            _selectedProduct.MinQtyGros = (int)(NumSeuilGros.Value ?? 0);
            try
            {
                await DatabaseService.SavePosProductAsync(_selectedProduct);
                Feedback(TR("PosPricingPromotions.Msg_Grilles_tarifaires_de_larticle_enregistrees"), true);
            }
            catch (Exception ex) { Feedback(ex.Message, false); }
        }

        /// <summary>
        /// Replaces the promotions grid source with a fresh list from the database; it is called
        /// after each successful save, toggle and delete.
        /// </summary>
        private void LoadPromotions()
        {
            GridPromotions.ItemsSource = DatabaseService.GetAllPosPromotions();
        }

        /// <summary>
        /// Exactly one panel is visible for indices 0 to 3; any other index, such as -1 when
        /// nothing is selected, hides all four panels.
        /// </summary>
        private void OnPromoTypeChanged(object? s, SelectionChangedEventArgs e)
        {
            bool isPercent = (CmbPromoType.SelectedIndex == 0);
            PnlPercent.IsVisible = isPercent;
            PnlFixed.IsVisible = CmbPromoType.SelectedIndex == 1;
            PnlBuyXGetY.IsVisible = CmbPromoType.SelectedIndex == 2;
            PnlTierPrice.IsVisible = CmbPromoType.SelectedIndex == 3;
        }

        /// <summary>
        /// Flips IsActive on the selected promotion object, saves it and reloads the list; with no
        /// selection it does nothing.
        /// </summary>
        private async void OnTogglePromoClick(object? s, RoutedEventArgs e)
        {
            if (_selectedPromo == null) return;
            _selectedPromo.IsActive = !_selectedPromo.IsActive;
            try
            {
                await DatabaseService.SavePosPromotionAsync(_selectedPromo);
                LoadPromotions();
            }
            catch (Exception ex) { Feedback(ex.Message, false); }
        }

        /// <summary>
        /// Deletes by Id, then clears _selectedPromo so a second click cannot target the removed
        /// row.
        /// </summary>
        private async void OnDeletePromoClick(object? s, RoutedEventArgs e)
        {
            if (_selectedPromo == null) return;
            try
            {
                await DatabaseService.DeletePosPromotionAsync(_selectedPromo.Id);
                _selectedPromo = null;
                LoadPromotions();
            }
            catch (Exception ex) { Feedback(ex.Message, false); }
        }

        /// <summary>
        /// Builds a new promotion from the form. Only the fields of the chosen type are validated,
        /// but every numeric field is stored, so a percent rule also carries the buy, free and tier
        /// values currently in the form.
        /// </summary>
        private async void OnSavePromoClick(object? s, RoutedEventArgs e)
        {
            int typeIdx = CmbPromoType.SelectedIndex;
            // An unexpected index, such as -1, falls back to a percent discount.
            var type = typeIdx switch
            {
                0 => PosPromotionType.PercentDiscount,
                1 => PosPromotionType.FixedDiscount,
                2 => PosPromotionType.BuyXGetY,
                3 => PosPromotionType.TierPrice,
                _ => PosPromotionType.PercentDiscount
            };

            double pct = (double)(NumPromoPercent.Value ?? 0);
            double fix = (double)(NumPromoFixed.Value ?? 0);
            // Empty inputs become 0 for the two amounts and 1 for the minimum quantity.
            int minQty = (int)(NumPromoMinQty.Value ?? 1);

            // The percent must lie in (0, 100]: 15 passes, while 0 and 100.5 fail.
            if (type == PosPromotionType.PercentDiscount && (pct <= 0 || pct > 100))
            {
                Feedback(TR("PosPricingPromotions.Msg_Le_pourcentage_doit_tre_strictement_positif_et_don"), false);
                return;
            }
            if (type == PosPromotionType.FixedDiscount && fix <= 0)
            {
                Feedback(TR("PosPricingPromotions.Msg_La_remise_fixe_doit_tre_strictement_positive_en"), false);
                return;
            }
            // The buy and free quantities must each be at least 1; an empty input is read as 1 and
            // therefore passes.
            if (type == PosPromotionType.BuyXGetY && ((int)(NumBuyQty.Value ?? 1) < 1 || (int)(NumFreeQty.Value ?? 1) < 1))
            {
                Feedback(TR("PosPricingPromotions.Msg_Les_quantites_achetee_et_offerte_doivent_tre_stric"), false);
                return;
            }
            // A tier price of 0 is accepted; only negative prices are refused.
            if (type == PosPromotionType.TierPrice && (decimal)(NumTierPrice.Value ?? 0) < 0)
            {
                Feedback(TR("PosPricingPromotions.Msg_Le_prix_unitaire_ne_peut_pas_tre_ngatif"), false);
                return;
            }

            // The parse results are checked below against the raw text: a non-blank box that
            // yields null is an error, while a blank box is allowed.
            var startDate = PosDateHelper.Parse(TxtDateDebut.Text);
            var endDate = PosDateHelper.Parse(TxtDateFin.Text);

            if (!string.IsNullOrWhiteSpace(TxtDateDebut.Text) && startDate == null)
            {
                Feedback(TR("PosPricingPromotions.Msg_La_date_de_debut_doit_tre_au_format_JJ_MM_AAAA"), false);
                return;
            }
            if (!string.IsNullOrWhiteSpace(TxtDateFin.Text) && endDate == null)
            {
                Feedback(TR("PosPricingPromotions.Msg_La_date_de_fin_doit_tre_au_format_JJ_MM_AAAA"), false);
                return;
            }
            // Equal dates pass; only an end strictly before the start is refused.
            if (startDate != null && endDate != null && endDate < startDate)
            {
                Feedback(TR("PosPricingPromotions.Msg_La_date_de_fin_doit_tre_postrieure_ou_gale_la_date"), false);
                return;
            }

            // Name and category are trimmed, and null text becomes an empty string. Every
            // promotion created here is saved active and with no target product id.
            var promo = new PosPromotion
            {
                Name = (TxtPromoName.Text ?? "").Trim(),
                Type = type,
                DiscountPercent = pct,
                FixedDiscountAmount = fix,
                BuyQuantity = (int)(NumBuyQty.Value ?? 1),
                FreeQuantity = (int)(NumFreeQty.Value ?? 1),
                TierMinQuantity = (int)(NumTierMinQty.Value ?? 2),
                TierUnitPrice = (decimal)(NumTierPrice.Value ?? 0),
                TargetProductId = null,
                TargetCategory = (TxtPromoCategory.Text ?? "").Trim(),
                MinQuantity = minQty,
                StartDate = startDate,
                EndDate = endDate,
                IsActive = true
            };

            try
            {
                // The name, category and date boxes are cleared only after a successful save; the
                // type and numeric inputs keep their values for the next entry.
                await DatabaseService.SavePosPromotionAsync(promo);
                Feedback(TR("PosPricingPromotions.Msg_Promotion_creee"), true);
                TxtPromoName.Text = "";
                TxtPromoCategory.Text = "";
                TxtDateDebut.Text = "";
                TxtDateFin.Text = "";
                LoadPromotions();
            }
            catch (Exception ex) { Feedback(ex.Message, false); }
        }

        /// <summary>
        /// The full product list sorted by name. ApplyProductFilter derives the visible rows from
        /// it without changing it.
        /// </summary>
        private ObservableCollection<PosProduct> _allProducts = new();
        /// <summary>
        /// A null _filterCategory means any category. For _filterFamily, null means any family, an
        /// empty string means products with no family, and anything else is an exact family name.
        /// </summary>
        private string? _filterCategory;
        private string? _filterFamily;
        /// <summary>
        /// Blocks a nested LoadProducts call while one is already running.
        /// </summary>
        private bool _isLoadingProducts;
        private bool _handlingFilter;

        /// <summary>
        /// The Tag carries the filter code that the family handlers read back; a null tag is left
        /// unset.
        /// </summary>
        private static ComboBoxItem MakeFilterItem(string content, string? tag)
        {
            var item = new ComboBoxItem { Content = content };
            if (tag != null)
                item.Tag = tag;
            return item;
        }

        /// <summary>
        /// Rebuilds the family choices for the current category and keeps the previous choice when
        /// it still exists. The tags are __ALL__ for all families, F:name for one family and
        /// __NOFAM__ for a blank family. For example, category Boissons with families Sodas, Eaux
        /// and one blank product gives All, Eaux, Sodas and No family; a previous F:Sodas stays
        /// selected, while a previous F:Vins falls back to All.
        /// </summary>
        private void UpdateFamilyFilterOptions(ComboBox cmbFamily)
        {
            // An empty selection or an untagged item counts as __ALL__.
            string prevSel = (cmbFamily.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "__ALL__";
            var filtered = _allProducts.ToList();
            if (_filterCategory != null)
                filtered = filtered.Where(p => p.Category == _filterCategory).ToList();
            bool anyWithoutFamily = filtered.Any(p => string.IsNullOrWhiteSpace(p.Family));

            var items = new List<ComboBoxItem>();
            if (_filterCategory == null)
                items.Add(MakeFilterItem(TR("PosPricingPromotions.PosCat_Titre_Toutes_les_familles"), "__ALL__"));
            else
                items.Add(MakeFilterItem(string.Format(TR("PosPricingPromotions.PosCat_Format_Toutes_la_categorie"), _filterCategory), "__ALL__"));
            // Families are trimmed before de-duplication, so " Eaux" and "Eaux" appear only once.
            foreach (var f in filtered.Where(p => !string.IsNullOrWhiteSpace(p.Family))
                                       .Select(p => p.Family.Trim())
                                       .Distinct()
                                       .OrderBy(f => f))
            {
                items.Add(MakeFilterItem(f, $"F:{f}"));
            }
            if (anyWithoutFamily)
                items.Add(MakeFilterItem(TR("PosPricingPromotions.PosCat_Titre_Sans_famille"), "__NOFAM__"));

            var newSel = items.FirstOrDefault(i => (i.Tag?.ToString() ?? "__ALL__") == prevSel) ?? items[0];
            cmbFamily.ItemsSource = items;
            cmbFamily.SelectedItem = newSel;
            // Decodes the chosen tag into _filterFamily: F:Sodas gives Sodas, __NOFAM__ gives an
            // empty string, and anything else gives null.
            _filterFamily = (newSel.Tag?.ToString() ?? "__ALL__") switch
            {
                string t when t.StartsWith("F:") => t.Substring(2),
                "__NOFAM__" => "",
                _ => null
            };
        }

        /// <summary>
        /// Search text overrides the category and family filters. A non-empty query keeps a product
        /// only if its name or code contains the query, ignoring case, whatever its category. With
        /// an empty query, the category and family filters apply instead. For example, the query
        /// "col" keeps "Coca Cola" even when another category is selected.
        /// </summary>
        private void ApplyProductFilter()
        {
            string q = (FindControl<TextBox>("TxtProdSearch")?.Text ?? "").ToLowerInvariant();
            var filtered = _allProducts.Where(p =>
            {
                bool matchQ = !string.IsNullOrEmpty(q) && (
                    (p.Name ?? "").ToLowerInvariant().Contains(q) ||
                    (p.Code ?? "").ToLowerInvariant().Contains(q));
                if (!string.IsNullOrEmpty(q) && !matchQ) return false;
                if (!matchQ)
                {
                    if (_filterCategory != null && p.Category != _filterCategory) return false;
                    if (_filterFamily != null)
                    {
                        // An empty _filterFamily keeps only products whose family is blank or
                        // whitespace; a family name keeps exact matches only.
                        if (_filterFamily == "" && !string.IsNullOrWhiteSpace(p.Family)) return false;
                        if (_filterFamily != "" && p.Family != _filterFamily) return false;
                    }
                }
                return true;
            });
            var target = FindControl<DataGrid>("GridProducts");
            // Assigns a new list to the grid and leaves _allProducts untouched.
            if (target != null) target.ItemsSource = filtered.ToList();
        }

        /// <summary>
        /// Reloads products sorted by name, rebuilds the product grid columns and the category and
        /// family choices, resets both filters and reattaches the filter handlers. Any exception is
        /// swallowed, and the loading flag is always cleared in finally.
        /// </summary>
        private void LoadProducts()
        {
            if (_isLoadingProducts) return;
            _isLoadingProducts = true;
            _allProducts.Clear();

            try
            {
                var prods = DatabaseService.GetAllPosProducts();
                foreach (var p in prods.OrderBy(p => p.Name))
                    _allProducts.Add(p);

                var cmbCat = FindControl<ComboBox>("CmbCatFilter");
                var cmbFam = FindControl<ComboBox>("CmbFamilyFilter");
                var txtSrch = FindControl<TextBox>("TxtProdSearch");
                // The handlers are detached while the combos are refilled, so resetting their
                // items and selection does not trigger filtering midway; they are reattached at
                // the end.
                if (cmbCat != null) cmbCat.SelectionChanged -= OnCatCatProdSelectionChanged;
                if (cmbFam != null) cmbFam.SelectionChanged -= OnCatFamFilterChanged;
                if (txtSrch != null) txtSrch.TextChanged -= OnCatSearchChanged;

                var grid = FindControl<DataGrid>("GridProducts");
                if (grid != null)
                {
                    grid.ItemsSource = null;
                    grid.ColumnWidth = new DataGridLength(1, DataGridLengthUnitType.Star);
                    // The columns are rebuilt with headers translated once here. They are not
                    // registered with Localize, so RefreshLocalizedTexts re-translates them by
                    // position, 0 to 5.
                    grid.Columns.Clear();
                    grid.Columns.Add(new DataGridTextColumn
                    {
                        Header = TR("Common.Text_Article"),
                        Binding = new Avalonia.Data.Binding("Name"),
                        Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                        FontWeight = FontWeight.SemiBold
                    });
                    grid.Columns.Add(new DataGridTextColumn
                    {
                        Header = TR("Cash.Content_Detail"),
                        Binding = new Avalonia.Data.Binding("DetailQtyDisplayKit"),
                        Width = new DataGridLength(110)
                    });
                    grid.Columns.Add(new DataGridTextColumn
                    {
                        Header = TR("PosPricingPromotions.Header_Demi_gros"),
                        Binding = new Avalonia.Data.Binding("PriceDemiGros") { StringFormat = "{0:N0}" },
                        Width = new DataGridLength(105)
                    });
                    grid.Columns.Add(new DataGridTextColumn
                    {
                        Header = TR("PosPricingPromotions.Header_Seuil_DG"),
                        Binding = new Avalonia.Data.Binding("MinQtyDemiGros") { StringFormat = "{0:G29}" },
                        Width = new DataGridLength(80)
                    });
                    grid.Columns.Add(new DataGridTextColumn
                    {
                        Header = TR("PosPricingPromotions.Header_Gros"),
                        Binding = new Avalonia.Data.Binding("PriceGros") { StringFormat = "{0:N0}" },
                        Width = new DataGridLength(105)
                    });
                    grid.Columns.Add(new DataGridTextColumn
                    {
                        Header = TR("PosPricingPromotions.Header_Seuil_Gros"),
                        Binding = new Avalonia.Data.Binding("MinQtyGros") { StringFormat = "{0:G29}" },
                        Width = new DataGridLength(85)
                    });

                    // Blank categories are skipped when the items are built, and the first item is
                    // the all-categories entry.
                    var cats = _allProducts.Select(p => p.Category)
                                           .Distinct()
                                           .OrderBy(c => c)
                                           .ToList();
                    if (cmbCat != null)
                    {
                        var catItems = new List<ComboBoxItem> { MakeFilterItem(TR("PosPricingPromotions.PosCat_Titre_Toutes_les_categories"), null) };
                        foreach (var c in cats)
                            if (!string.IsNullOrWhiteSpace(c)) catItems.Add(MakeFilterItem(c, null));
                        cmbCat.ItemsSource = catItems;
                        cmbCat.SelectedIndex = 0;
                    }
                    // Both filters are reset to show everything, matching index 0 in the category
                    // combo.
                    _filterCategory = null;
                    _filterFamily = null;

                    if (cmbCat != null)
                    {
                        if (cmbFam != null)
                            UpdateFamilyFilterOptions(cmbFam);
                        cmbCat.SelectionChanged += OnCatCatProdSelectionChanged;
                    }
                    if (cmbFam != null)
                        cmbFam.SelectionChanged += OnCatFamFilterChanged;
                    if (txtSrch != null)
                        txtSrch.TextChanged += OnCatSearchChanged;

                    // The grid receives the full collection rather than a filtered copy, so
                    // existing search text is not applied until it changes.
                    grid.ItemsSource = _allProducts;
                    // Records whatever the grid has selected after the reload, which may be null.
                    _selectedProduct = grid.SelectedItem as PosProduct;
                }
            }
            catch { }
            finally { _isLoadingProducts = false; }
        }

        /// <summary>
        /// Takes the category from the selected item's trimmed Content, with empty content giving
        /// null. It then refreshes the family choices for that category and reapplies the filter.
        /// </summary>
        private void OnCatCatProdSelectionChanged(object? s, SelectionChangedEventArgs e)
        {
            if (_handlingFilter) return;
            var cmbCat = FindControl<ComboBox>("CmbCatFilter");
            var cmbFam = FindControl<ComboBox>("CmbFamilyFilter");
            if (cmbCat == null) return;
            var selCat = cmbCat.SelectedItem as ComboBoxItem;
            _filterCategory = (selCat?.Content?.ToString() ?? "").Trim() is { Length: > 0 } ? selCat!.Content!.ToString()!.Trim() : null;

            if (cmbFam != null)
                UpdateFamilyFilterOptions(cmbFam);
            ApplyProductFilter();
        }

        /// <summary>
        /// Decodes the family tag the same way as UpdateFamilyFilterOptions, then refilters.
        /// </summary>
        private void OnCatFamFilterChanged(object? s, SelectionChangedEventArgs e)
        {
            if (_handlingFilter) return;
            var cmb = FindControl<ComboBox>("CmbFamilyFilter");
            if (cmb == null) return;
            var tag = (cmb.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            _filterFamily = tag switch
            {
                string t when t.StartsWith("F:") => t.Substring(2),
                "__NOFAM__" => "",
                _ => null
            };
            ApplyProductFilter();
        }

        private void OnCatSearchChanged(object? s, TextChangedEventArgs e) => ApplyProductFilter();

        /// <summary>
        /// Shows msg in the banner, styled as success or error. It does nothing if either banner
        /// control is not found by name, and the banner stays visible for later messages.
        /// </summary>
        private void Feedback(string msg, bool success)
        {
            var brd = FindControl<Border>("BrdFeedback");
            var txt = FindControl<TextBlock>("TxtFeedback");
            if (brd == null || txt == null) return;
            txt.Text = msg;
            ApplyFeedbackTheme(txt, brd, success);
            brd.IsVisible = true;
        }

        /// <summary>
        /// Prefers application resources looked up for the default theme variant, using each one
        /// only if it is a brush and otherwise a fixed fallback brush for that key. Without an
        /// Application, it uses the same fixed brushes.
        /// </summary>
        private void ApplyFeedbackTheme(TextBlock txt, Border brd, bool success)
        {
            var app = Avalonia.Application.Current;
            if (app != null)
            {
                var brushKey = success ? "FeedbackSuccessText" : "FeedbackErrorText";
                var borderKey = success ? "FeedbackSuccessBorder" : "FeedbackErrorBorder";
                var bgKey = success ? "FeedbackSuccessBg" : "FeedbackErrorBg";
                var fallbackText = success ? (IBrush)SolidColorBrush.Parse("#2ECC71") : SolidColorBrush.Parse("#E74C3C");
                var fallbackBo = success
                    ? (IBrush)SolidColorBrush.Parse("#40B8F0")
                    : SolidColorBrush.Parse("#E74C3C");
                var fallbackBg = success ? (IBrush)SolidColorBrush.Parse("#ECFDF5") : SolidColorBrush.Parse("#FFF0F0");

                txt.Foreground = (app.TryGetResource(brushKey, Avalonia.Styling.ThemeVariant.Default, out var r1) && r1 is IBrush b1 ? b1 : fallbackText);
                brd.BorderBrush = (app.TryGetResource(borderKey, Avalonia.Styling.ThemeVariant.Default, out var r2) && r2 is IBrush b2 ? b2 : fallbackBo);
                brd.Background = (app.TryGetResource(bgKey, Avalonia.Styling.ThemeVariant.Default, out var r3) && r3 is IBrush b3 ? b3 : fallbackBg);
                return;
            }

            txt.Foreground = success ? SolidColorBrush.Parse("#2ECC71") : SolidColorBrush.Parse("#E74C3C");
            brd.BorderBrush = success ? SolidColorBrush.Parse("#40B8F0") : SolidColorBrush.Parse("#E74C3C");
            brd.Background = success ? SolidColorBrush.Parse("#ECFDF5") : SolidColorBrush.Parse("#FFF0F0");
        }

        /// <summary>
        /// Every translated string in this window passes through this lookup of the key via
        /// I18nLib.Copy.
        /// </summary>
        private static string TR(string key) => I18n.ProgramChapters.I18nLib.Copy(key);

        /// <summary>
        /// First re-runs every setter registered by Localize, then sets texts on controls looked up
        /// by name. SetText ignores names it cannot find. The ! dereferences need TxtPromoName,
        /// TxtPromoCategory, TxtDateDebut and TxtDateFin, which InitializeComponent registers.
        /// </summary>
        private void RefreshLocalizedTexts()
        {
            foreach (var (apply, key) in _localized)
                apply(TR(key));

            Title = TR("PosPricingPromotions.Title_Grilles_tarifaires_et_promotions_automat");
            SetText("TxtPageTitle", TR("PosPricingPromotions.Text_Grilles_tarifaires_Promotions_automatiqu"));
            SetText("TxtPageSubtitle", TR("PosPricingPromotions.Text_Definissez_vos_tarifs_Demi_gros_Gros_et_"));
            SetText("TxtPromotionsTitle", TR("PosPricingPromotions.Text_Regles_enregistrees"));
            SetText("TxtPromotionNameLabel", TR("PosPricingPromotions.Text_Libelle_de_l_offre"));
            FindControl<TextBox>("TxtPromoName")!.PlaceholderText = TR("PosPricingPromotions.Ph_Ex_Weekend_-15_");
            SetText("TxtPromoTypeLabel", TR("PosPricingPromotions.Text_Type_de_promotion"));
            SetText("TxtTargetProductLabel", TR("PosPricingPromotions.Text_Article_cible_laisser_vide_pour_categori"));
            SetText("TxtPromoCategoryLabel", TR("PosPricingPromotions.Text_Categorie_ciblee_facultatif"));
            FindControl<TextBox>("TxtPromoCategory")!.PlaceholderText = TR("PosPricingPromotions.Ph_Ex_Boissons");
            SetText("TxtPercentLabel", TR("PosPricingPromotions.Text_Remise"));
            SetText("TxtMinQtyLabel", TR("PosPricingPromotions.Text_Qte_minimale"));
            SetText("TxtFixedLabel", TR("PosPricingPromotions.Text_Remise_fixe_par_unite_FCFA"));
            SetText("TxtBuyXLabel", TR("PosPricingPromotions.Text_Quantite_achetee_X"));
            SetText("TxtFreeYLabel", TR("PosPricingPromotions.Text_Quantite_offerte_Y"));
            SetText("TxtTierQtyLabel", TR("PosPricingPromotions.Text_Des_quantite"));
            SetText("TxtTierPriceLabel", TR("PosPricingPromotions.Text_Prix_unitaire_promo"));
            SetText("TxtDebutLabel", TR("PosPricingPromotions.Text_Debut_JJ_MM_AAAA"));
            SetText("TxtDateDebutPercentLabel", TR("PosPricingPromotions.Text_Debut_JJ_MM_AAAA"));
            SetText("TxtDateDebutFixedLabel", TR("PosPricingPromotions.Text_Debut_JJ_MM_AAAA"));
            SetText("TxtDateDebutBuyXLabel", TR("PosPricingPromotions.Text_Debut_JJ_MM_AAAA"));
            SetText("TxtDateDebutTierLabel", TR("PosPricingPromotions.Text_Debut_JJ_MM_AAAA"));
            SetText("TxtFinLabel", TR("PosPricingPromotions.Text_Fin_JJ_MM_AAAA"));
            SetText("TxtDateFinPercentLabel", TR("PosPricingPromotions.Text_Fin_JJ_MM_AAAA"));
            SetText("TxtDateFinFixedLabel", TR("PosPricingPromotions.Text_Fin_JJ_MM_AAAA"));
            SetText("TxtDateFinBuyXLabel", TR("PosPricingPromotions.Text_Fin_JJ_MM_AAAA"));
            SetText("TxtDateFinTierLabel", TR("PosPricingPromotions.Text_Fin_JJ_MM_AAAA"));
            FindControl<TextBox>("TxtDateDebut")!.PlaceholderText = TR("PosPricingPromotions.Ph_Optionnel");
            FindControl<TextBox>("TxtDateFin")!.PlaceholderText = TR("PosPricingPromotions.Ph_Optionnel");
            SetText("BtnSavePromo", TR("PosPricingPromotions.Content_Enregistrer_la_promotion"));
            SetText("TxtProdSearchLabel", TR("PosPricingPromotions.Text_Grilles_tarifaires_Prix_unitaire_par_article_et_Promotions_Ajouter_des_prix_speci"));
            SetText("TxtCatCatProdLabel", TR("Txt.Categorie"));
            SetText("TxtCatFamProdLabel", TR("Txt.Famille"));
            var txtSearch = FindControl<TextBox>("TxtProdSearch");
            if (txtSearch != null)
                txtSearch.PlaceholderText = TR("PosPricingPromotions.PlaceholderText_Rechercher_un_article_pour_regler_ses_ta");

            // The hint text depends on the platform; on mobile it is blanked again below, together
            // with the subtitle.
            if (PlatformHelper.IsMobile)
                SetText("TxtProdHint", TR("PosPricingPromotions.Text_Touchez_un_article_pour_le_selectionner"));
            else
                SetText("TxtProdHint", TR("PosPricingPromotions.Text_Cliquez_sur_une_cellule_pour_modifier_directement"));

            SetText("BtnAddProduct", TR("PosPricingPromotions.Content_Ajouter_un_article"));
            SetText("BtnDeleteProduct", TR("PosPricingPromotions.Content_Supprimer"));
            SetText("BtnSaveProductTiers", TR("PosPricingPromotions.Content_Mettre_a_jour"));
            SetText("BtnClose", TR("Common.Content_Fermer"));
            SetText("TxtProdFooter", TR("PosPricingPromotions.Text_Les_regles_actives_sont_immediatement_pr"));
            if (PlatformHelper.IsMobile)
            {
                SetText("TxtPageSubtitle", "");
                SetText("TxtProdHint", "");
            }

            // Buttons found under these names have their content and a single style class reset on
            // every refresh.
            var btnPromoPanel = FindControl<Button>("BtnTogglePromo");
            if (btnPromoPanel != null)
            {
                btnPromoPanel.Content = TR("AccountingSettings.Content_Activer_Desactiver");
                btnPromoPanel.Classes.Clear();
                btnPromoPanel.Classes.Add("Secondary");
            }
            var btnDeletePromo = FindControl<Button>("BtnDeletePromo");
            if (btnDeletePromo != null)
            {
                btnDeletePromo.Content = TR("Common.Delete");
                btnDeletePromo.Classes.Clear();
                btnDeletePromo.Classes.Add("Ghost");
            }

            var gridProd = FindControl<DataGrid>("GridProducts");
            // The count checks skip re-heading when a grid has fewer columns than the indices
            // used.
            if (gridProd != null && gridProd.Columns.Count >= 6)
            {
                gridProd.Columns[0].Header = TR("Common.Text_Article");
                gridProd.Columns[1].Header = TR("Cash.Content_Detail");
                gridProd.Columns[2].Header = TR("PosPricingPromotions.Header_Demi_gros");
                gridProd.Columns[3].Header = TR("PosPricingPromotions.Header_Seuil_DG");
                gridProd.Columns[4].Header = TR("PosPricingPromotions.Header_Gros");
                gridProd.Columns[5].Header = TR("PosPricingPromotions.Header_Seuil_Gros");
            }

            var gridPromo = FindControl<DataGrid>("GridPromotions");
            if (gridPromo != null && gridPromo.Columns.Count >= 3)
            {
                gridPromo.Columns[0].Header = TR("PosPricingPromotions.Header_Offre");
                gridPromo.Columns[1].Header = TR("PosPricingPromotions.Header_Regle");
                gridPromo.Columns[2].Header = TR("Doc.Periode");
            }
        }

        /// <summary>
        /// Sets only TextBlock text or Button content; any other control type, or a name that is
        /// not found, is ignored.
        /// </summary>
        private void SetText(string name, string text)
        {
            var ctrl = FindControl<Control>(name);
            if (ctrl is TextBlock tb) tb.Text = text;
            else if (ctrl is Button b) b.Content = text;
        }

        /// <summary>
        /// Searches the window's name scope, so only controls registered through Named are found;
        /// any other name returns null.
        /// </summary>
        private T? FindControl<T>(string name) where T : Control
            => ControlExtensions.FindControl<T>(this, name);

        /// <summary>
        /// Shows a success message and writes nothing.
        /// </summary>
        private void OnSaveProductParamsClick(object? s, RoutedEventArgs e)
        {
            Feedback(TR("Msg.CatalogPricingManagedHere"), true);
        }

        private void OnCloseClick(object? s, RoutedEventArgs e) => Close();
    }
}
