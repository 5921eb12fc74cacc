/*
 * Builds the inventory count window in code. InitializeComponent sets the window's size and title,
 * adds the shared styles, then fills a six-row root grid; each section builder places itself in
 * its own row: header, scan card, progress and filters, lines, pager, footer. Almost every shown
 * value comes from a DataContext binding (Bound), a localized text binding (Tr) or a theme
 * resource (BindResource, ResourceSetter), so the layout keeps almost no state of its own. Whole
 * sections appear or hide through view-model flags such as CanReview, IsReviewMode and
 * ShowCountingInputs. The scan box is the only control kept in a field and registered by name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class InventoryCountWindow : Window
{
    /// <summary>
    /// Assigned in CreateScanCard, so it holds a real TextBox only once InitializeComponent has
    /// run; the null! initializer only quiets nullable checks until then.
    /// </summary>
    private TextBox TxtScan = null!;

    /// <summary>
    /// Builds the whole visual tree in one pass. The name scope is created first and passed to
    /// CreateScanCard so TxtScan can be registered while the tree is built. NameScope.Complete is
    /// called only after all six sections exist. In the root grid, only row 3 is star-sized, so the
    /// lines card takes whatever height the five auto rows leave. At MinHeight 560 with a 20 px
    /// margin on each side, that is 520 px minus the other sections.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        this.Bind(TitleProperty, Bound("Title"));
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Mon Gestionnaire Pro/Assets/icon.ico")));
        Width = 1180;
        Height = 760;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        BindResource(this, TemplatedControl.BackgroundProperty, "SurfaceBackground");

        AddStyles();

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(20),
        };
        root.Children.Add(CreateHeader());
        root.Children.Add(CreateScanCard(nameScope));
        root.Children.Add(CreateProgressAndFilters());
        root.Children.Add(CreateLinesCard());
        root.Children.Add(CreatePager());
        root.Children.Add(CreateFooter());
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Adds window-level styles keyed by class name: col for column headers, scan and error for the
    /// scan message, mode and active for the count/review switch, doc for the export buttons, and
    /// row. Avalonia gives priority to later styles when two match the same control. Each
    /// combined-class style therefore sits after its base style so that it overrides it.
    /// </summary>
    private void AddStyles()
    {
        // A single Cursor instance is shared by the mode, doc and row styles instead of creating
        // one per setter.
        var hand = new Cursor(StandardCursorType.Hand);

        // Column header text: small semibold type in the secondary text colour, applied by
        // CreateColumnHeader through the col class.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("col"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                ResourceSetter(TextBlock.ForegroundProperty, "TextSecondary"),
            },
        });

        // Default colour of the scan feedback message, taken from the SuccessFg theme resource.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("scan"))
        {
            Setters =
            {
                ResourceSetter(TextBlock.ForegroundProperty, "SuccessFg"),
            },
        });

        // When ScanIsError adds the error class, this style matches as well. Because it is added
        // after the plain scan style, its WarningFg foreground wins over SuccessFg.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("scan").Class("error"))
        {
            Setters =
            {
                ResourceSetter(TextBlock.ForegroundProperty, "WarningFg"),
            },
        });

        // Inactive mode buttons use a brush with zero alpha. Only the SurfaceSubtle Border built
        // in CreateHeader shows behind them, so the pair reads as one segmented control.
        Styles.Add(new Style(x => x.OfType<Button>().Class("mode"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                ResourceSetter(TemplatedControl.ForegroundProperty, "TextSecondary"),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(InputElement.CursorProperty, hand),
            },
        });

        // The button flagged active by IsCountingMode or IsReviewMode gets a solid fill and white
        // text, overriding the inactive setters above because it is added later.
        Styles.Add(new Style(x => x.OfType<Button>().Class("mode").Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF0066FF)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            },
        });

        // Targets the ContentPresenter inside the button's template while the pointer is over an
        // active mode button. The hover colours then apply to the element that paints the button
        // face, not just to the Button's own properties.
        Styles.Add(new Style(x => x.OfType<Button>().Class("mode").Class("active").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF0052CC)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            },
        });

        // Style for the PDF export buttons in the header: bordered, subtle background, themed
        // colours.
        Styles.Add(new Style(x => x.OfType<Button>().Class("doc"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "SurfaceSubtle"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "BorderStrong"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                ResourceSetter(TemplatedControl.ForegroundProperty, "TextPrimary"),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(InputElement.CursorProperty, hand),
            },
        });

        // Style for buttons carrying the row class: accent-soft background, accent text, smaller
        // semibold type.
        Styles.Add(new Style(x => x.OfType<Button>().Class("row"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "AccentSoftBg"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "BorderSubtle"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                ResourceSetter(TemplatedControl.ForegroundProperty, "AccentText"),
                new Setter(TemplatedControl.FontSizeProperty, 11.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(InputElement.CursorProperty, hand),
            },
        });
    }

    /// <summary>
    /// Row 0 of the root grid. The title and subtitle fill the star column, and the mode switch and
    /// export buttons sit in the auto column on the right. The subtitle is trimmed with an ellipsis
    /// rather than wrapped, so the header keeps a fixed height.
    /// </summary>
    private Control CreateHeader()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetRow(header, 0);

        var titles = new StackPanel { Spacing = 2 };
        Grid.SetColumn(titles, 0);

        var title = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold };
        title.Bind(TextBlock.TextProperty, Bound("Title"));
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimary");
        titles.Children.Add(title);

        var subtitle = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        subtitle.Bind(TextBlock.TextProperty, Bound("Subtitle"));
        BindResource(subtitle, TextBlock.ForegroundProperty, "TextSecondary");
        titles.Children.Add(subtitle);

        header.Children.Add(titles);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 1);

        var modeSwitch = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(3) };
        BindResource(modeSwitch, Border.BackgroundProperty, "SurfaceSubtle");
        // Hiding the wrapping Border hides both mode buttons at once whenever CanReview is false.
        modeSwitch.Bind(IsVisibleProperty, Bound("CanReview"));

        var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Each mode button sends its mode string ("count" or "review") as the parameter of
        // SetModeCommand. Its active highlight follows the matching IsCountingMode or IsReviewMode
        // flag.
        modes.Children.Add(CreateModeButton("InventoryCount.Content_Comptage", "count", "IsCountingMode"));
        modes.Children.Add(CreateModeButton("InventoryCount.Content_Revue_des_ecarts", "review", "IsReviewMode"));
        modeSwitch.Child = modes;
        actions.Children.Add(modeSwitch);

        // The count-sheet export has no visibility binding and is always shown. The variance
        // report below appears only when CanReview is true.
        var countSheet = new Button();
        countSheet.Bind(ContentControl.ContentProperty, Tr("Inventories.Header_Fiche_de_comptage_PDF"));
        countSheet.Bind(Button.CommandProperty, Bound("ExportSheetCommand"));
        countSheet.Classes.Add("doc");
        actions.Children.Add(countSheet);

        var varianceReport = new Button();
        varianceReport.Bind(ContentControl.ContentProperty, Tr("Inventories.Header_Rapport_d_ecarts_PDF"));
        varianceReport.Bind(Button.CommandProperty, Bound("ExportReportCommand"));
        varianceReport.Bind(IsVisibleProperty, Bound("CanReview"));
        varianceReport.Classes.Add("doc");
        actions.Children.Add(varianceReport);

        header.Children.Add(actions);
        return header;
    }

    /// <summary>
    /// Row 1: the scan input card, hidden entirely whenever ShowCountingInputs is false. Pressing
    /// Enter in the box and clicking the save button both run ScanCommand. The message line under
    /// them shows ScanMessage, coloured by ScanIsError.
    /// </summary>
    private Control CreateScanCard(NameScope nameScope)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetRow(card, 1);
        BindResource(card, Border.BackgroundProperty, "SurfaceCard");
        BindResource(card, Border.BorderBrushProperty, "BorderSubtle");
        card.Bind(IsVisibleProperty, Bound("ShowCountingInputs"));

        var content = new StackPanel { Spacing = 8 };

        var scanRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        TxtScan = new TextBox
        {
            Name = "TxtScan",
            Height = 46,
            FontSize = 16,
            CornerRadius = new CornerRadius(8),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Registered under the same string as its Name, so lookups through the window's name scope
        // return this box.
        nameScope.Register("TxtScan", TxtScan);
        Grid.SetColumn(TxtScan, 0);
        // Two-way, so typed text flows into ScanText and any change the view model makes to
        // ScanText shows in the box.
        TxtScan.Bind(TextBox.TextProperty, Bound("ScanText", BindingMode.TwoWay));
        TxtScan.Bind(TextBox.PlaceholderTextProperty, Tr("InventoryCount.PlaceholderText_Lire_un_code_barres_ou_un_numero"));

        // Enter runs ScanCommand, the same command as the save button, so scanning and typing
        // Enter need no mouse.
        var enterBinding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // TxtScan is the binding source. A KeyBinding is not a control in the visual tree, so it
        // has no DataContext of its own and the command path is read through TxtScan's.
        enterBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.ScanCommand") { Source = TxtScan });
        TxtScan.KeyBindings.Add(enterBinding);
        scanRow.Children.Add(TxtScan);

        // The save button matches the scan box's 46 px height so the two line up in the row. Its
        // 10 px left margin is the only gap between them.
        var saveScan = new Button
        {
            Margin = new Thickness(10, 0, 0, 0),
            Height = 46,
            FontWeight = FontWeight.Bold,
            Padding = new Thickness(18, 0),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(saveScan, 1);
        saveScan.Bind(ContentControl.ContentProperty, Tr("InventoryCount.Content_Enregistrer_la_lecture"));
        saveScan.Bind(Button.CommandProperty, Bound("ScanCommand"));
        BindResource(saveScan, TemplatedControl.BackgroundProperty, "AccentPrimary");
        BindResource(saveScan, TemplatedControl.ForegroundProperty, "TextOnAccent");
        scanRow.Children.Add(saveScan);

        content.Children.Add(scanRow);

        var scanMessage = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        scanMessage.Bind(TextBlock.TextProperty, Bound("ScanMessage"));
        scanMessage.Classes.Add("scan");
        // Adds or removes the error class as ScanIsError changes. That switches the message
        // between the SuccessFg and WarningFg styles set up in AddStyles.
        scanMessage.BindClass("error", Bound("ScanIsError"), null!);
        content.Children.Add(scanMessage);

        card.Child = content;
        return card;
    }

    /// <summary>
    /// Row 2 stacks three parts: the progress bar with its text, the four review-only summary
    /// cards, and the filter controls.
    /// </summary>
    private Control CreateProgressAndFilters()
    {
        var section = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 10) };
        Grid.SetRow(section, 2);

        var progressRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        // With the range fixed at 0 to 100, Progression is read as a percentage: a value of 42.5
        // fills 42.5% of the bar, and values outside the range are clamped by RangeBase. The text
        // beside it comes from ProgressionDisplay, not from this value.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(progress, 0);
        progress.Bind(RangeBase.ValueProperty, Bound("Progression"));
        BindResource(progress, TemplatedControl.ForegroundProperty, "AccentText");
        progressRow.Children.Add(progress);

        var progressText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(progressText, 1);
        progressText.Bind(TextBlock.TextProperty, Bound("ProgressionDisplay"));
        BindResource(progressText, TextBlock.ForegroundProperty, "TextSecondary");
        progressRow.Children.Add(progressText);

        section.Children.Add(progressRow);

        var summary = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
        // The summary cards exist only in review mode. During counting the row collapses and takes
        // no height.
        summary.Bind(IsVisibleProperty, Bound("IsReviewMode"));
        // The outer cards have zero margin on their outer edge, so the cards line up with the
        // edges of the filters and lines card. The inner margins of 3 and 6 px separate the equal
        // star columns.
        summary.Children.Add(CreateSummaryCard(0, new Thickness(0, 0, 6, 0), "InventoryCount.Text_Produits_comptes", "ProduitsComptesDisplay", "TextPrimary"));
        summary.Children.Add(CreateSummaryCard(1, new Thickness(3, 0, 3, 0), "InventoryCount.Text_Ecarts_positifs_valeur", "EcartsPositifsDisplay", "SuccessFg"));
        summary.Children.Add(CreateSummaryCard(2, new Thickness(3, 0, 3, 0), "InventoryCount.Text_Ecarts_negatifs_valeur", "EcartsNegatifsDisplay", "DangerFg"));
        summary.Children.Add(CreateSummaryCard(3, new Thickness(6, 0, 0, 0), "InventoryCount.Text_Ecart_net", "EcartNetDisplay", "AccentText"));
        section.Children.Add(summary);

        // A WrapPanel lets the search box, status list and checkboxes flow onto a second line when
        // the window is too narrow to fit them side by side. The 6 px bottom margins keep wrapped
        // lines apart.
        var filters = new WrapPanel();

        var search = new TextBox
        {
            Width = 260,
            Height = 34,
            Margin = new Thickness(0, 0, 10, 6),
            CornerRadius = new CornerRadius(6),
        };
        search.Bind(TextBox.TextProperty, Bound("Search", BindingMode.TwoWay));
        search.Bind(TextBox.PlaceholderTextProperty, Tr("InventoryCount.PlaceholderText_Rechercher_un_produit_une_refere"));
        filters.Children.Add(search);

        var filterChoice = new ComboBox { Width = 180, Margin = new Thickness(0, 0, 14, 6) };
        filterChoice.Bind(ItemsControl.ItemsSourceProperty, Bound("StatusOptions"));
        // The status filter is bound by index, not by item, so SelectedStatusIndex must line up
        // with the order of StatusOptions.
        filterChoice.Bind(SelectingItemsControl.SelectedIndexProperty, Bound("SelectedStatusIndex", BindingMode.TwoWay));
        filters.Children.Add(filterChoice);

        // The two variance filters show only in review mode. The theoretical-stock toggle follows
        // its own CanRevealTheoretical flag and has no right margin because it is the last item.
        filters.Children.Add(CreateFilterCheckBox("EcartsSeulement", "InventoryCount.Content_Ecarts_seulement", "IsReviewMode", new Thickness(0, 0, 14, 6)));
        filters.Children.Add(CreateFilterCheckBox("AuDessusDuSeuil", "InventoryCount.Content_Ecarts_au_dessus_du_seuil", "IsReviewMode", new Thickness(0, 0, 14, 6)));
        filters.Children.Add(CreateFilterCheckBox("RevealTheoretical", "InventoryCount.Content_Afficher_le_stock_theorique_et_l", "CanRevealTheoretical", new Thickness(0, 0, 0, 6)));

        section.Children.Add(filters);
        return section;
    }

    /// <summary>
    /// Row 3, the only star row, so it grows with the window. It holds a header bar of column
    /// titles over a body cell. In that cell, the scrolling item list and the empty-state message
    /// swap places depending on IsEmpty.
    /// </summary>
    private Control CreateLinesCard()
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
        };
        Grid.SetRow(card, 3);
        BindResource(card, Border.BackgroundProperty, "SurfaceCard");
        BindResource(card, Border.BorderBrushProperty, "BorderSubtle");

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

        var headerBar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(10, 10, 0, 0),
            Padding = new Thickness(12, 8),
        };
        Grid.SetRow(headerBar, 0);
        BindResource(headerBar, Border.BackgroundProperty, "SurfaceSubtle");
        BindResource(headerBar, Border.BorderBrushProperty, "BorderSubtle");

        // Three columns are fixed (110 + 80 + 65 = 255 px). The rest is split 2.2 : 1.3 : 2.6. For
        // example, with 865 px inside the header padding, 610 px remain, or 100 px per star unit.
        // The product, counted-quantity and value columns then get 220, 130 and 260 px.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("2.2*,110,80,1.3*,65,2.6*") };
        columns.Children.Add(CreateColumnHeader(0, "Common.Header_Produit"));
        columns.Children.Add(CreateColumnHeader(1, "Common.Status"));
        columns.Children.Add(CreateColumnHeader(2, "InventoryCount.Text_Theorique"));
        columns.Children.Add(CreateColumnHeader(3, "InventoryCount.Text_Quantite_comptee"));
        columns.Children.Add(CreateColumnHeader(4, "Cash.Header_Ecart"));
        var valueHeader = CreateColumnHeader(5, "InventoryCount.Text_PUMP_valeur_de_l_ecart_et_commen");
        // Outside review mode only this header text is hidden. Its star column still keeps its
        // share of the width, because the column definitions do not change.
        valueHeader.Bind(IsVisibleProperty, Bound("IsReviewMode"));
        columns.Children.Add(valueHeader);
        headerBar.Child = columns;
        layout.Children.Add(headerBar);

        var body = new Panel();
        Grid.SetRow(body, 1);

        // Each line is built by BuildCountLineRow. Both template arguments are ignored, so the row
        // gets its data through the DataContext the ItemsControl gives each item container.
        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<InventoryLineItemViewModel>((_, _) => BuildCountLineRow()),
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, Bound("Lines"));

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = lines,
        };
        // The leading ! negates IsEmpty, so the scroller and the empty-state panel below always
        // take opposite visibility in the shared Panel cell.
        scroller.Bind(IsVisibleProperty, Bound("!IsEmpty"));
        body.Children.Add(scroller);

        var emptyState = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6,
        };
        emptyState.Bind(IsVisibleProperty, Bound("IsEmpty"));

        var emptyTitle = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        emptyTitle.Bind(TextBlock.TextProperty, Tr("InventoryCount.Text_Aucun_produit_ne_correspond_a_ce"));
        BindResource(emptyTitle, TextBlock.ForegroundProperty, "TextSecondary");
        emptyState.Children.Add(emptyTitle);

        var emptyHint = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        emptyHint.Bind(TextBlock.TextProperty, Tr("InventoryCount.Text_Modifiez_la_recherche_ou_les_fil"));
        BindResource(emptyHint, TextBlock.ForegroundProperty, "TextSecondary");
        emptyState.Children.Add(emptyHint);

        body.Children.Add(emptyState);
        layout.Children.Add(body);

        card.Child = layout;
        return card;
    }

    /// <summary>
    /// Row 4: PageInfo text on the left; previous button, current page number and next button on
    /// the right. Each arrow button's enabled state comes from its own CanGo flag, not from the
    /// command alone.
    /// </summary>
    private Control CreatePager()
    {
        var pager = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 8, 0, 0),
        };
        Grid.SetRow(pager, 4);

        var pageInfo = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(pageInfo, 0);
        pageInfo.Bind(TextBlock.TextProperty, Bound("PageInfo"));
        BindResource(pageInfo, TextBlock.ForegroundProperty, "TextSecondary");
        pager.Children.Add(pageInfo);

        var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Grid.SetColumn(navigation, 1);

        navigation.Children.Add(CreatePagerButton("Customers.Content_Item", "PreviousPageCommand", "CanGoPrevious"));

        // The current-page badge uses fixed brushes rather than theme resources, matching the
        // fixed fill of the active mode button.
        var currentPage = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF0066FF),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4),
        };
        var currentPageText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.Bold,
            FontSize = 11.5,
        };
        currentPageText.Bind(TextBlock.TextProperty, Bound("CurrentPage"));
        currentPage.Child = currentPageText;
        navigation.Children.Add(currentPage);

        navigation.Children.Add(CreatePagerButton("Customers.Content_Item_2", "NextPageCommand", "CanGoNext"));

        pager.Children.Add(navigation);
        return pager;
    }

    /// <summary>
    /// Row 5 in three columns: cancel on the left, the error message stretching across the middle,
    /// and validate and close on the right. The error column is star-sized and wraps, so a long
    /// message grows the footer's height instead of pushing the buttons out.
    /// </summary>
    private Control CreateFooter()
    {
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
        };
        Grid.SetRow(footer, 5);

        var cancel = new Button
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 10),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        Grid.SetColumn(cancel, 0);
        cancel.Bind(ContentControl.ContentProperty, Tr("Inventories.Header_Annuler_l_inventaire"));
        cancel.Bind(Button.CommandProperty, Bound("CancelInventoryCommand"));
        // Cancel appears only when CanCancel is true and is drawn with the danger colours from the
        // theme.
        cancel.Bind(IsVisibleProperty, Bound("CanCancel"));
        BindResource(cancel, TemplatedControl.BackgroundProperty, "SurfaceCard");
        BindResource(cancel, TemplatedControl.ForegroundProperty, "DangerFg");
        BindResource(cancel, TemplatedControl.BorderBrushProperty, "DangerBorder");
        footer.Children.Add(cancel);

        var error = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0),
        };
        Grid.SetColumn(error, 1);
        error.Bind(TextBlock.TextProperty, Bound("ErrorMessage"));
        BindResource(error, TextBlock.ForegroundProperty, "DangerFg");
        footer.Children.Add(error);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(actions, 2);

        var validate = new Button
        {
            FontWeight = FontWeight.Bold,
            Padding = new Thickness(20, 10),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        validate.Bind(ContentControl.ContentProperty, Tr("InventoryCount.Content_Valider_l_inventaire"));
        validate.Bind(Button.CommandProperty, Bound("ValidateInventoryCommand"));
        // Validate is shown only when CanValidate is true and is disabled while IsBusy is true.
        // This keeps it from being pressed again while an operation is running.
        validate.Bind(IsVisibleProperty, Bound("CanValidate"));
        validate.Bind(IsEnabledProperty, Bound("!IsBusy"));
        BindResource(validate, TemplatedControl.BackgroundProperty, "SuccessSolidBg");
        BindResource(validate, TemplatedControl.ForegroundProperty, "TextOnAccent");
        actions.Children.Add(validate);

        var close = new Button
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 10),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        close.Bind(ContentControl.ContentProperty, Tr("Common.Close"));
        close.Bind(Button.CommandProperty, Bound("CloseCommand"));
        BindResource(close, TemplatedControl.BackgroundProperty, "SurfaceCard");
        BindResource(close, TemplatedControl.ForegroundProperty, "TextSecondary");
        BindResource(close, TemplatedControl.BorderBrushProperty, "BorderStrong");
        actions.Children.Add(close);

        footer.Children.Add(actions);
        return footer;
    }

    /// <summary>
    /// Builds one segment of the count/review switch. All segments share SetModeCommand and differ
    /// only in the mode string sent as parameter and the flag that toggles their active class.
    /// </summary>
    private static Button CreateModeButton(string contentKey, string mode, string activePath)
    {
        var button = new Button { CommandParameter = mode };
        button.Bind(ContentControl.ContentProperty, Tr(contentKey));
        button.Bind(Button.CommandProperty, Bound("SetModeCommand"));
        button.Classes.Add("mode");
        button.BindClass("active", Bound(activePath), null!);
        return button;
    }

    /// <summary>
    /// Builds one summary tile: a localized label above a bold value bound to valuePath. The
    /// value's colour comes from valueBrushKey, so each tile can signal its meaning, such as
    /// SuccessFg for positive variances or DangerFg for negative ones.
    /// </summary>
    private static Border CreateSummaryCard(int column, Thickness margin, string labelKey, string valuePath, string valueBrushKey)
    {
        var card = new Border
        {
            Margin = margin,
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        Grid.SetColumn(card, column);
        BindResource(card, Border.BackgroundProperty, "SurfaceCard");
        BindResource(card, Border.BorderBrushProperty, "BorderSubtle");

        var content = new StackPanel { Spacing = 2 };

        var label = new TextBlock { FontSize = 11.5 };
        label.Bind(TextBlock.TextProperty, Tr(labelKey));
        BindResource(label, TextBlock.ForegroundProperty, "TextSecondary");
        content.Children.Add(label);

        var value = new TextBlock { FontSize = 16, FontWeight = FontWeight.Bold };
        value.Bind(TextBlock.TextProperty, Bound(valuePath));
        BindResource(value, TextBlock.ForegroundProperty, valueBrushKey);
        content.Children.Add(value);

        card.Child = content;
        return card;
    }

    /// <summary>
    /// Builds a filter checkbox whose checked state is bound two-way to checkedPath. Its visibility
    /// follows visiblePath, so each filter can depend on a different view-model flag.
    /// </summary>
    private static CheckBox CreateFilterCheckBox(string checkedPath, string contentKey, string visiblePath, Thickness margin)
    {
        var checkBox = new CheckBox { Margin = margin, FontSize = 12 };
        checkBox.Bind(ToggleButton.IsCheckedProperty, Bound(checkedPath, BindingMode.TwoWay));
        checkBox.Bind(ContentControl.ContentProperty, Tr(contentKey));
        checkBox.Bind(IsVisibleProperty, Bound(visiblePath));
        return checkBox;
    }

    /// <summary>
    /// Places a localized column title in the given column of the header grid and tags it with the
    /// col class for its styling.
    /// </summary>
    private static TextBlock CreateColumnHeader(int column, string textKey)
    {
        var header = new TextBlock();
        Grid.SetColumn(header, column);
        header.Bind(TextBlock.TextProperty, Tr(textKey));
        header.Classes.Add("col");
        return header;
    }

    /// <summary>
    /// Builds a page-navigation button. Its enabled state comes from enabledPath in addition to the
    /// command bound at commandPath.
    /// </summary>
    private static Button CreatePagerButton(string contentKey, string commandPath, string enabledPath)
    {
        var button = new Button
        {
            Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(4),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Bind(Button.CommandProperty, Bound(commandPath));
        button.Bind(IsEnabledProperty, Bound(enabledPath));
        button.Bind(ContentControl.ContentProperty, Tr(contentKey));
        BindResource(button, TemplatedControl.BackgroundProperty, "SurfaceSubtle");
        BindResource(button, TemplatedControl.ForegroundProperty, "TextSecondary");
        return button;
    }

    /// <summary>
    /// Hands the key to TrExtension and uses the binding it provides as the displayed text. No
    /// service provider is passed in.
    /// </summary>
    private static BindingBase Tr(string key) => new TrExtension(key).ProvideValue(null!);

    /// <summary>
    /// The path is resolved against the control's DataContext. BindingMode.Default leaves the
    /// direction to the target property; callers pass TwoWay explicitly for inputs such as the scan
    /// box, search box and checkboxes.
    /// </summary>
    private static Binding Bound(string path, BindingMode mode = BindingMode.Default) => new(path) { Mode = mode };

    /// <summary>
    /// Binds to the resource observable rather than reading the resource once, so the control picks
    /// up a new value if the resource changes, for example on a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// A DynamicResourceExtension inside a style setter keeps the styled value following the
    /// resource, just as BindResource does for single controls.
    /// </summary>
    private static Setter ResourceSetter(AvaloniaProperty property, string key) =>
        new(property, new DynamicResourceExtension(key));
}
