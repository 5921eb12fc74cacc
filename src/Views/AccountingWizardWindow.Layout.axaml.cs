/*
 * Builds the accounting setup wizard's whole visual tree in code: a three-row grid with a header
 * card, a body card holding three overlaid step panels, an error line, and a footer with
 * navigation buttons. Each control that later code reads or changes is stored in a field and
 * registered by name in one NameScope. That scope is attached to the window and completed only
 * after every builder has run. All visible text is bound through translation keys via Tr, and
 * colors are bound to resource keys through BindResource, so both are resolved at run time rather
 * than fixed here. Only step 1 starts visible. The Prev, Next and Finish buttons are wired to
 * OnPrevClick, OnNextClick and OnFinishClick.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingWizardWindow : Window
{
    /// <summary>
    /// Opaque ARGB color (alpha byte 0xFF) applied directly to the three treasury account labels in
    /// step 2. It is a fixed brush rather than a resource lookup, so it does not change when the
    /// resource dictionary does.
    /// </summary>
    private static readonly IBrush TreasuryAccountBrush = new ImmutableSolidColorBrush(0xFF10B981);

    /// <summary>
    /// Each field is assigned by a builder method called from InitializeComponent. The null!
    /// initializer means the field is null until then, so no handler may touch it before
    /// InitializeComponent has run.
    /// </summary>
    private TextBlock TxtStepIndicator = null!;
    private StackPanel Step1Panel = null!;
    private StackPanel Step2Panel = null!;
    private StackPanel Step3Panel = null!;
    private TextBox TxtFiscalYearTitle = null!;
    private DatePicker DpFiscalYearStart = null!;
    private DatePicker DpFiscalYearEnd = null!;
    private CheckBox ChkPerformCatchup = null!;
    private DatePicker DpCatchupStart = null!;
    private TextBlock TxtError = null!;
    private Button BtnPrev = null!;
    private Button BtnNext = null!;
    private Button BtnFinish = null!;

    /// <summary>
    /// Order matters here. The header goes in row 0, the body in row 1, and TxtError is also placed
    /// in row 1, bottom-aligned over the body card. The footer goes in row 2. The name scope is
    /// attached and completed only after all builders have registered their controls, so every
    /// Named call must happen before scope.Complete. The window is fixed at 760 by 620 with
    /// resizing off, so the step layouts never reflow.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Bind(TitleProperty, Tr("AccountingWizard.Title"));
        Width = 760;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        BindResource(this, BackgroundProperty, "SurfaceBackground");

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(24)
        };
        Content = root;

        root.Children.Add(CreateHeader(scope));
        root.Children.Add(CreateBody(scope));

        TxtError = Named(scope, "TxtError", new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Text = "",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });
        Grid.SetRow(TxtError, 1);
        BindResource(TxtError, TextBlock.ForegroundProperty, "DangerFg");
        root.Children.Add(TxtError);

        root.Children.Add(CreateFooter(scope));

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Builds the top card as a grid of three columns: an icon badge at its natural size, the title
    /// and subtitle taking the remaining width, and the step indicator pill on the right.
    /// </summary>
    private Border CreateHeader(NameScope scope)
    {
        var header = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 16),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 2 8 #0A000000")
        };
        // Places the card in the first (Auto) row of the root grid, so its height follows its
        // content.
        Grid.SetRow(header, 0);
        BindResource(header, Border.BackgroundProperty, "SurfaceCard");
        BindResource(header, Border.BorderBrushProperty, "BorderSubtle");

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        header.Child = headerGrid;

        var iconBadge = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 16, 0)
        };
        Grid.SetColumn(iconBadge, 0);
        BindResource(iconBadge, Border.BackgroundProperty, "AccentSoftBg");
        // FindResource returns null, or a non-Geometry that the "as" cast turns into null, when
        // "IconScale" is not found. Data is then null and the badge shows no icon, without
        // throwing.
        var scaleIcon = new Avalonia.Controls.Shapes.Path
        {
            Data = this.FindResource("IconScale") as Geometry,
            Width = 22,
            Height = 22,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(scaleIcon, Avalonia.Controls.Shapes.Shape.FillProperty, "AccentText");
        iconBadge.Child = scaleIcon;
        headerGrid.Children.Add(iconBadge);

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
        Grid.SetColumn(titleStack, 1);
        // Title and subtitle use different sizes and resource brushes to mark their hierarchy. A
        // null weight keeps the TextBlock default.
        titleStack.Children.Add(CreateText("AccountingWizard.Text_Bienvenue_dans_la_Comptabilite_S", 17, FontWeight.Bold, "TextPrimary"));
        titleStack.Children.Add(CreateText("AccountingWizard.Text_Cet_assistant_configure_votre_pr", 12, null, "TextSecondary"));
        headerGrid.Children.Add(titleStack);

        var stepPill = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(12, 6, 12, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(stepPill, 2);
        BindResource(stepPill, Border.BackgroundProperty, "SurfaceSubtle");
        // Starts with the step-1 translation. It is registered by name and kept in a field so the
        // step text can be replaced as the user moves between steps.
        TxtStepIndicator = Named(scope, "TxtStepIndicator",
            CreateText("AccountingWizard.Text_Etape_1_sur_3", 11.5, FontWeight.Bold, "AccentText"));
        stepPill.Child = TxtStepIndicator;
        headerGrid.Children.Add(stepPill);

        return header;
    }

    /// <summary>
    /// Builds the middle card. All three step panels go into one Panel, so they share the same area
    /// and their IsVisible flags decide which one is seen.
    /// </summary>
    private Border CreateBody(NameScope scope)
    {
        var body = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(body, 1);
        BindResource(body, Border.BackgroundProperty, "SurfaceCard");
        BindResource(body, Border.BorderBrushProperty, "BorderSubtle");

        // A plain Panel stacks its children on top of each other instead of arranging them, which
        // makes showing one step a matter of toggling visibility.
        var steps = new Panel();
        body.Child = steps;

        // Panels are added in step order. Each builder also stores its panel in the matching
        // StepNPanel field.
        steps.Children.Add(CreateStep1(scope));
        steps.Children.Add(CreateStep2(scope));
        steps.Children.Add(CreateStep3(scope));

        return body;
    }

    /// <summary>
    /// Step 1 collects the fiscal year title and its start and end dates.
    /// </summary>
    private StackPanel CreateStep1(NameScope scope)
    {
        // The only step panel created visible. Steps 2 and 3 start hidden.
        Step1Panel = Named(scope, "Step1Panel", new StackPanel { Spacing = 16, IsVisible = true });

        var intro = new StackPanel { Spacing = 4 };
        intro.Children.Add(CreateText("AccountingWizard.Text_N_1_Definition_de_l_exercice_compt", 14, FontWeight.Bold, "TextPrimary"));
        intro.Children.Add(CreateText("AccountingWizard.Text_Toutes_vos_ecritures_seront_ratt", 12, null, "TextSecondary"));
        Step1Panel.Children.Add(intro);

        Step1Panel.Children.Add(CreateSeparator());

        var titleField = new StackPanel
        {
            Spacing = 6,
            MaxWidth = 480,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        titleField.Children.Add(CreateText("AccountingWizard.Text_Intitule_de_l_exercice", 12.5, FontWeight.SemiBold, "TextPrimary"));
        // The default title is a literal string, not a translation key, so it is the same in every
        // language until the user edits it.
        TxtFiscalYearTitle = Named(scope, "TxtFiscalYearTitle", new TextBox { Text = "Exercice 2026" });
        titleField.Children.Add(TxtFiscalYearTitle);
        Step1Panel.Children.Add(titleField);

        var datesGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        var startField = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 24, 0) };
        Grid.SetColumn(startField, 0);
        startField.Children.Add(CreateText("AccountingWizard.Text_Date_de_debut", 12.5, FontWeight.SemiBold, "TextPrimary"));
        // Neither date picker gets an initial date, so SelectedDate stays null until the user
        // picks one. Anything reading it must handle null.
        DpFiscalYearStart = Named(scope, "DpFiscalYearStart", new DatePicker());
        startField.Children.Add(DpFiscalYearStart);
        datesGrid.Children.Add(startField);

        var endField = new StackPanel { Spacing = 6 };
        Grid.SetColumn(endField, 1);
        endField.Children.Add(CreateText("AccountingWizard.Text_Date_de_fin", 12.5, FontWeight.SemiBold, "TextPrimary"));
        DpFiscalYearEnd = Named(scope, "DpFiscalYearEnd", new DatePicker());
        endField.Children.Add(DpFiscalYearEnd);
        datesGrid.Children.Add(endField);

        Step1Panel.Children.Add(datesGrid);

        // Informational box with success-colored styling. It holds no input.
        var compliance = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 10, 0, 0)
        };
        BindResource(compliance, Border.BackgroundProperty, "SuccessBg");
        BindResource(compliance, Border.BorderBrushProperty, "SuccessBorder");
        var complianceStack = new StackPanel { Spacing = 3 };
        complianceStack.Children.Add(CreateText("AccountingWizard.Text_Conforme_SYSCOHADA", 12, FontWeight.Bold, "SuccessFg"));
        complianceStack.Children.Add(CreateText("AccountingWizard.Text_L_exercice_sera_cree_avec_le_sta", 11.5, null, "SuccessFg"));
        compliance.Child = complianceStack;
        Step1Panel.Children.Add(compliance);

        return Step1Panel;
    }

    /// <summary>
    /// Step 2 is read-only. It lists nine business operations next to their default account labels
    /// and has no editable controls.
    /// </summary>
    private StackPanel CreateStep2(NameScope scope)
    {
        Step2Panel = Named(scope, "Step2Panel", new StackPanel { Spacing = 14, IsVisible = false });

        var intro = new StackPanel { Spacing = 4 };
        intro.Children.Add(CreateText("AccountingWizard.Text_N_2_Validation_de_la_correspondanc", 14, FontWeight.Bold, "TextPrimary"));
        intro.Children.Add(CreateText("AccountingWizard.Text_Voici_les_comptes_SYSCOHADA_revi", 12, null, "TextSecondary"));
        Step2Panel.Children.Add(intro);

        var mappingList = new StackPanel { Spacing = 8 };
        // The list sits inside a ScrollViewer with a fixed height of 260. The header row plus nine
        // mapping rows scroll inside it instead of enlarging the window.
        Step2Panel.Children.Add(new ScrollViewer { Height = 260, Content = mappingList });

        // The header row uses the same "*,*" columns as each mapping row, so the headings line up
        // with the operation and account columns below.
        var headerRow = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            BorderThickness = new Thickness(1)
        };
        BindResource(headerRow, Border.BackgroundProperty, "SurfaceSubtle");
        BindResource(headerRow, Border.BorderBrushProperty, "BorderSubtle");
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        headerGrid.Children.Add(CreateText("AccountingWizard.Text_Operation_metier", 11.5, FontWeight.Bold, "TextSecondary"));
        var accountHeader = CreateText("AccountingWizard.Text_Compte_SYSCOHADA_par_defaut", 11.5, FontWeight.Bold, "TextSecondary");
        Grid.SetColumn(accountHeader, 1);
        headerGrid.Children.Add(accountHeader);
        headerRow.Child = headerGrid;
        mappingList.Children.Add(headerRow);

        // The first six rows pass a null brush, so their account text takes the "AccentText"
        // resource. The last three pass TreasuryAccountBrush.
        mappingList.Children.Add(CreateMappingRow("AccountingWizard.Text_Ventes_de_marchandises_HT", "AccountingWizard.Text_N_7011_Ventes_de_marchandises", null));
        mappingList.Children.Add(CreateMappingRow("AccountingWizard.Text_Creances_clients_TTC", "AccountingWizard.Text_N_411_Clients", null));
        mappingList.Children.Add(CreateMappingRow("AccountingWizard.Text_TVA_facturee_sur_ventes_18", "AccountingWizard.Text_N_4431_TVA_facturee_sur_ventes", null));
        mappingList.Children.Add(CreateMappingRow("AccountingWizard.Text_Achats_de_marchandises_HT", "AccountingWizard.Text_N_6011_Achats_de_marchandises", null));
        mappingList.Children.Add(CreateMappingRow("AccountingWizard.Text_Dettes_fournisseurs_TTC", "AccountingWizard.Text_N_401_Fournisseurs", null));
        mappingList.Children.Add(CreateMappingRow("AccountingWizard.Text_TVA_recuperable_sur_achats", "AccountingWizard.Text_N_4452_TVA_recuperable_sur_achats", null));
        mappingList.Children.Add(CreateMappingRow("AccountingWizard.Text_Paiements_en_Especes_Caisse", "AccountingWizard.Text_N_571_Caisse", TreasuryAccountBrush));
        mappingList.Children.Add(CreateMappingRow("AccountingWizard.Text_Paiements_Mobile_Money_Wave_Oran", "AccountingWizard.Text_N_5212_Mobile_Money", TreasuryAccountBrush));
        mappingList.Children.Add(CreateMappingRow("AccountingWizard.Text_Paiements_Bancaires_Virement_Che", "AccountingWizard.Text_N_5211_Banque_principale", TreasuryAccountBrush));

        var note = CreateText("AccountingWizard.Text_Ces_correspondances_peuvent_etre", 11.5, null, "TextSecondary");
        // Set after CreateText because that helper has no style parameter.
        note.FontStyle = FontStyle.Italic;
        Step2Panel.Children.Add(note);

        return Step2Panel;
    }

    /// <summary>
    /// Step 3 asks whether to post past operations and from which date.
    /// </summary>
    private StackPanel CreateStep3(NameScope scope)
    {
        Step3Panel = Named(scope, "Step3Panel", new StackPanel { Spacing = 16, IsVisible = false });

        var intro = new StackPanel { Spacing = 4 };
        intro.Children.Add(CreateText("AccountingWizard.Text_N_3_Reprise_de_l_historique_Compta", 14, FontWeight.Bold, "TextPrimary"));
        intro.Children.Add(CreateText("AccountingWizard.Text_Souhaitez_vous_generer_immediate", 12, null, "TextSecondary"));
        Step3Panel.Children.Add(intro);

        Step3Panel.Children.Add(CreateSeparator());

        // Starts checked, so catch-up is on by default.
        ChkPerformCatchup = Named(scope, "ChkPerformCatchup", new CheckBox
        {
            IsChecked = true,
            FontWeight = FontWeight.SemiBold,
            FontSize = 13
        });
        ChkPerformCatchup.Bind(ContentControl.ContentProperty, Tr("AccountingWizard.Content_Oui_comptabiliser_automatiquemen"));
        Step3Panel.Children.Add(ChkPerformCatchup);

        var catchupOptions = new StackPanel { Spacing = 6, Margin = new Thickness(24, 0, 0, 0) };
        // Enables the options area only while the checkbox is true. IsChecked is a nullable bool,
        // so both unchecked (false) and indeterminate (null) give false and disable the start-date
        // picker.
        catchupOptions.Bind(IsEnabledProperty,
            ChkPerformCatchup.GetObservable(CheckBox.IsCheckedProperty, isChecked => isChecked == true));
        catchupOptions.Children.Add(CreateText("AccountingWizard.Text_Comptabiliser_les_operations_a_p", 12, null, "TextSecondary"));
        // Like the step-1 pickers, it starts with no date, so SelectedDate is null unless the user
        // sets one.
        DpCatchupStart = Named(scope, "DpCatchupStart", new DatePicker { HorizontalAlignment = HorizontalAlignment.Left });
        catchupOptions.Children.Add(DpCatchupStart);
        Step3Panel.Children.Add(catchupOptions);

        var info = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            BorderThickness = new Thickness(1)
        };
        BindResource(info, Border.BackgroundProperty, "AccentSoftBg");
        BindResource(info, Border.BorderBrushProperty, "BorderSubtle");

        var infoStack = new StackPanel { Spacing = 4 };
        var infoTitle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Loaded the same way as the header icon: a missing or non-Geometry "IconInfo" resource
        // yields a null Data and no visible icon.
        var infoIcon = new Avalonia.Controls.Shapes.Path
        {
            Data = this.FindResource("IconInfo") as Geometry,
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(infoIcon, Avalonia.Controls.Shapes.Shape.FillProperty, "AccentSoftFg");
        infoTitle.Children.Add(infoIcon);
        var infoHeading = CreateText("AccountingWizard.Text_Idempotence_garantie", 12, FontWeight.Bold, "AccentSoftFg");
        infoHeading.VerticalAlignment = VerticalAlignment.Center;
        infoTitle.Children.Add(infoHeading);
        infoStack.Children.Add(infoTitle);

        var infoText = CreateText("AccountingWizard.Text_Aucune_operation_ne_sera_jamais", 11.5, null, "AccentSoftFg");
        // Wrapping is turned on only for this longer paragraph. Other CreateText results keep the
        // default no-wrap setting.
        infoText.TextWrapping = TextWrapping.Wrap;
        infoStack.Children.Add(infoText);

        info.Child = infoStack;
        Step3Panel.Children.Add(info);

        return Step3Panel;
    }

    /// <summary>
    /// Footer grid columns are Auto, *, Auto, Auto. Prev sits on the left, the star column pushes
    /// Next and Finish to the right edge, and Next's right margin spaces it from Finish.
    /// </summary>
    private Border CreateFooter(NameScope scope)
    {
        var footer = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 16, 0, 0),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(footer, 2);
        BindResource(footer, Border.BackgroundProperty, "SurfaceCard");
        BindResource(footer, Border.BorderBrushProperty, "BorderSubtle");

        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        footer.Child = footerGrid;

        // Disabled at creation because the wizard opens on step 1, where there is nothing to go
        // back to.
        BtnPrev = Named(scope, "BtnPrev", new Button
        {
            Padding = new Thickness(16, 8, 16, 8),
            CornerRadius = new CornerRadius(6),
            IsEnabled = false
        });
        Grid.SetColumn(BtnPrev, 0);
        BtnPrev.Bind(ContentControl.ContentProperty, Tr("AccountingWizard.Content_Precedent"));
        BtnPrev.Click += OnPrevClick;
        BindResource(BtnPrev, Button.BackgroundProperty, "SurfaceSubtle");
        BindResource(BtnPrev, Button.ForegroundProperty, "TextSecondary");
        footerGrid.Children.Add(BtnPrev);

        BtnNext = Named(scope, "BtnNext", new Button
        {
            Padding = new Thickness(20, 8, 20, 8),
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 8, 0)
        });
        Grid.SetColumn(BtnNext, 2);
        BtnNext.Bind(ContentControl.ContentProperty, Tr("Common.Content_Suivant_2"));
        BtnNext.Click += OnNextClick;
        BtnNext.Classes.Add("accent");
        footerGrid.Children.Add(BtnNext);

        // Hidden at creation while Next is visible. The two occupy separate columns, so showing
        // Finish does not require removing Next.
        BtnFinish = Named(scope, "BtnFinish", new Button
        {
            Padding = new Thickness(20, 8, 20, 8),
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(6),
            IsVisible = false
        });
        Grid.SetColumn(BtnFinish, 3);
        BtnFinish.Bind(ContentControl.ContentProperty, Tr("AccountingWizard.Content_Terminer_la_configuration"));
        BtnFinish.Click += OnFinishClick;
        BtnFinish.Classes.Add("accent");
        footerGrid.Children.Add(BtnFinish);

        return footer;
    }

    /// <summary>
    /// Builds one two-column row with the operation on the left and the account on the right. When
    /// accountBrush is non-null, it is set as a fixed local foreground. When it is null, the
    /// foreground follows the "AccentText" resource.
    /// </summary>
    private static Border CreateMappingRow(string operationKey, string accountKey, IBrush? accountBrush)
    {
        var row = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            BorderThickness = new Thickness(1)
        };
        BindResource(row, Border.BackgroundProperty, "SurfaceCard");
        BindResource(row, Border.BorderBrushProperty, "BorderSubtle");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        grid.Children.Add(CreateText(operationKey, 12, null, "TextPrimary"));

        var account = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(account, 1);
        account.Bind(TextBlock.TextProperty, Tr(accountKey));
        // Only one source sets the foreground: either the given brush or the resource binding,
        // never both.
        if (accountBrush != null)
            account.Foreground = accountBrush;
        else
            BindResource(account, TextBlock.ForegroundProperty, "AccentText");
        grid.Children.Add(account);

        row.Child = grid;
        return row;
    }

    /// <summary>
    /// A 1-pixel line whose color follows the "SurfaceSubtle" resource.
    /// </summary>
    private static Separator CreateSeparator()
    {
        var separator = new Separator { Height = 1 };
        BindResource(separator, Separator.BackgroundProperty, "SurfaceSubtle");
        return separator;
    }

    /// <summary>
    /// Shared factory for translated labels. Text is bound to the translation key, and the color is
    /// bound to foregroundKey. FontWeight is applied only when a value is given, so null keeps the
    /// TextBlock default weight.
    /// </summary>
    private static TextBlock CreateText(string key, double fontSize, FontWeight? fontWeight, string foregroundKey)
    {
        var text = new TextBlock { FontSize = fontSize };
        text.Bind(TextBlock.TextProperty, Tr(key));
        if (fontWeight.HasValue)
            text.FontWeight = fontWeight.Value;
        BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        return text;
    }

    /// <summary>
    /// Builds the translation binding directly from TrExtension and passes no service provider. The
    /// returned binding is what Bind attaches to each Text or Content property.
    /// </summary>
    private static BindingBase Tr(string key) => new TrExtension(key).ProvideValue(null!);

    /// <summary>
    /// Binds the property to an observable of the resource found under resourceKey from the
    /// target's position in the tree. The value is resolved and updated by that observable rather
    /// than copied once here.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }

    /// <summary>
    /// Sets Name and registers the element in the scope, then returns it so the call can be
    /// assigned inline. Every name passed here must be unique within the scope, and registration
    /// must happen before the scope is completed.
    /// </summary>
    private static T Named<T>(NameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }
}
