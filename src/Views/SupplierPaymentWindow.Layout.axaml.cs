/*
 * Builds the whole supplier-payment window in code instead of loading markup. It sets the window's
 * title, icon, size and background, then puts a header, a scrollable body of four card sections
 * and a footer into a three-row grid. Controls that other code reaches are created through
 * Register, which stores them in fields and records them by name in one shared NameScope. That
 * scope is attached to the window and completed only after every section is built. Labels get
 * their text from translation keys through BindText, and colours come from theme resources through
 * BindResource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// "Régler un fournisseur" — supplier and settlement date, the supplier's open debts with an
/// optional amount to spread over them, how the supplier was paid, and a preview of the
/// accounting entry before validation.
/// </summary>
public partial class SupplierPaymentWindow : Window
{
    /// <summary>
    /// Each field below starts as null! and is assigned only when a section builder passes the
    /// control through Register. Reading any of them before InitializeComponent has run gives a
    /// null reference.
    /// </summary>
    private ComboBox CmbSupplier = null!;
    private DatePicker DpDate = null!;
    private TextBox TxtMontantADistribuer = null!;
    private ItemsControl IcDebts = null!;
    private Border BrdNoDebts = null!;
    private TextBlock TxtNoDebts = null!;
    private ComboBox CmbMode = null!;
    private StackPanel PnlOperateur = null!;
    private ComboBox CmbOperateur = null!;
    private StackPanel PnlCompte = null!;
    private TextBlock TxtCompteLabel = null!;
    private ComboBox CmbCompte = null!;
    private Border BrdCashInfo = null!;
    private TextBlock TxtCashInfo = null!;
    private StackPanel PnlReference = null!;
    private TextBox TxtReference = null!;
    private TextBox TxtNotes = null!;
    private ItemsControl IcPreview = null!;
    private TextBlock TxtTotal = null!;
    private TextBlock TxtError = null!;
    private Button BtnValidate = null!;

    /// <summary>
    /// The order of steps matters. Header, body and footer are built first, and every Register call
    /// puts a name into nameScope. The scope is then attached to the window and Complete is called.
    /// Registering a name after Complete throws an InvalidOperationException, so any named control
    /// added later must be built before these two final calls. The grid rows "Auto,*,Auto" give the
    /// header and footer their natural height, and the ScrollViewer in row 1 takes the rest. Only
    /// the body scrolls, so the validate and cancel buttons stay visible at the 600-pixel minimum
    /// height.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        BindText(this, TitleProperty, "Purchases.Text_Regler_un_fournisseur");
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Mon Gestionnaire Pro/Assets/icon.ico")));
        Width = 900;
        Height = 760;
        MinWidth = 780;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        BindResource(this, TemplatedControl.BackgroundProperty, "SurfaceBackground");

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(20)
        };

        var header = BuildHeader();
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = BuildBody(nameScope)
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        var footer = BuildFooter(nameScope);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The header takes no name scope and registers nothing, so none of its controls can be reached
    /// from outside once the method returns.
    /// </summary>
    private static StackPanel BuildHeader()
    {
        // The geometry is looked up on Application.Current. If there is no current application, or
        // the key is not a Geometry, Data is null and the path draws nothing. Its Uniform stretch
        // fits the shape inside 18 by 18.
        var icon = new Path
        {
            Data = Application.Current?.FindResource("IconCash") as Geometry,
            Fill = new ImmutableSolidColorBrush(0xFFFFFFFF),
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // This brush and the white icon fill are fixed ARGB values, not theme resources, so the
        // header badge does not change with the theme.
        var iconBox = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(10),
            Background = new ImmutableSolidColorBrush(0xFF0066FF),
            Child = icon
        };

        // The title uses the same translation key as the window's TitleProperty, so the two show
        // the same text.
        var title = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold };
        BindText(title, TextBlock.TextProperty, "Purchases.Text_Regler_un_fournisseur");
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimary");

        var subtitle = new TextBlock { FontSize = 12 };
        BindText(subtitle, TextBlock.TextProperty, "SupplierPayment.Text_Selectionnez_les_dettes_a_regler");
        BindResource(subtitle, TextBlock.ForegroundProperty, "TextSecondary");

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        titles.Children.Add(title);
        titles.Children.Add(subtitle);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(0, 0, 0, 14)
        };
        header.Children.Add(iconBox);
        header.Children.Add(titles);
        return header;
    }

    /// <summary>
    /// Sections stack top to bottom in the order they are added. Each one is wrapped by Card and
    /// gets its own border and padding, with 14 pixels of spacing between cards.
    /// </summary>
    private StackPanel BuildBody(INameScope nameScope)
    {
        var body = new StackPanel { Spacing = 14, Margin = new Thickness(0, 0, 6, 0) };
        body.Children.Add(Card(BuildSupplierSection(nameScope)));
        body.Children.Add(Card(BuildDebtsSection(nameScope)));
        body.Children.Add(Card(BuildModeSection(nameScope)));
        body.Children.Add(Card(BuildPreviewSection(nameScope)));
        return body;
    }

    /// <summary>
    /// The columns "*,16,Auto" give the supplier combo all the spare width and put a fixed 16-pixel
    /// gap in column 1. The date picker is sized to its content.
    /// </summary>
    private Grid BuildSupplierSection(INameScope nameScope)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,Auto") };

        CmbSupplier = Register(nameScope, new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 36,
            FontSize = 12.5,
            MaxDropDownHeight = 320
        }, "CmbSupplier");
        BindText(CmbSupplier, ComboBox.PlaceholderTextProperty, "SupplierPayment.PlaceholderText_Choisir_un_fournisseur_ayant_un");

        var supplierPanel = new StackPanel { Spacing = 4 };
        supplierPanel.Children.Add(FieldLabel("NewPurchaseOrder.Text_Fournisseur"));
        supplierPanel.Children.Add(CmbSupplier);
        AddToColumn(grid, supplierPanel, 0);

        DpDate = Register(nameScope, new DatePicker(), "DpDate");

        var datePanel = new StackPanel { Spacing = 4 };
        datePanel.Children.Add(FieldLabel("SupplierPayment.Text_Date_du_reglement"));
        datePanel.Children.Add(DpDate);
        AddToColumn(grid, datePanel, 2);

        return grid;
    }

    /// <summary>
    /// Builds the debt list area. A toolbar row holds the amount box and the auto-allocate button,
    /// then come the column headers, the templated list, and an empty-state box. All four are in
    /// one StackPanel, so they appear in that order.
    /// </summary>
    private StackPanel BuildDebtsSection(INameScope nameScope)
    {
        var panel = new StackPanel { Spacing = 10 };

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

        var title = SectionTitle("Common.Text_Dettes_ouvertes");
        title.VerticalAlignment = VerticalAlignment.Center;
        AddToColumn(top, title, 0);

        // The amount box only collects text; nothing here parses or checks it. Its fixed 170-pixel
        // width sits in an Auto column, so that column is 170 pixels plus the 8-pixel right
        // margin.
        TxtMontantADistribuer = Register(nameScope, new TextBox
        {
            Width = 170,
            Height = 32,
            FontSize = 12,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        }, "TxtMontantADistribuer");
        BindText(TxtMontantADistribuer, TextBox.PlaceholderTextProperty, "SupplierPayment.PlaceholderText_Montant_a_repartir_facultatif");
        AddToColumn(top, TxtMontantADistribuer, 1);

        // This button is neither registered nor kept in a field. Its only link to the rest of the
        // window is the Click handler attached below.
        var autoButton = new Button
        {
            BorderThickness = new Thickness(1),
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Padding = new Thickness(12, 7),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        BindText(autoButton, ContentControl.ContentProperty, "SupplierPayment.Content_Affecter_automatiquement");
        autoButton.Click += OnAutoAllocateClick;
        BindText(autoButton, ToolTip.TipProperty, "SupplierPayment.Tip_Affecte_le_montant_aux_echeances");
        BindResource(autoButton, TemplatedControl.BackgroundProperty, "AccentSoftBg");
        BindResource(autoButton, TemplatedControl.BorderBrushProperty, "BorderSubtle");
        BindResource(autoButton, TemplatedControl.ForegroundProperty, "AccentText");
        AddToColumn(top, autoButton, 2);

        panel.Children.Add(top);

        // The headers start at column 1. Column 0, 34 pixels wide, is left blank. These widths
        // apply only to this header grid, and each row from BuildInvoiceRow is a separate control
        // tree. To keep headers over their values, the rows need the same column sizes.
        var headers = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,*,110,120,120,150"),
            Margin = new Thickness(0, 2, 0, 0)
        };
        AddToColumn(headers, ColumnHeader("Common.Header_Piece"), 1);
        AddToColumn(headers, ColumnHeader("Common.Header_Echeance"), 2);
        AddToColumn(headers, ColumnHeader("Common.Status"), 3);
        AddToColumn(headers, ColumnHeader("Common.Header_Reste_du"), 4);
        AddToColumn(headers, ColumnHeader("SupplierPayment.Text_Montant_a_affecter"), 5);
        panel.Children.Add(headers);

        // Each DebtAllocationRow gets a fresh control tree from BuildInvoiceRow. The template
        // ignores both the parameter and the name scope it is given.
        IcDebts = Register(nameScope, new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DebtAllocationRow>((_, _) => BuildInvoiceRow())
        }, "IcDebts");
        panel.Children.Add(IcDebts);

        // The empty-state text is registered by name on its own, separately from its border, so
        // its message can be changed without touching the border.
        TxtNoDebts = Register(nameScope, new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        }, "TxtNoDebts");
        BindText(TxtNoDebts, TextBlock.TextProperty, "SupplierPayment.Text_Choisissez_un_fournisseur_pour_a");
        BindResource(TxtNoDebts, TextBlock.ForegroundProperty, "TextSecondary");

        // Nothing in this method hides BrdNoDebts. It starts visible, below the debts list, which
        // has no items yet.
        BrdNoDebts = Register(nameScope, new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = TxtNoDebts
        }, "BrdNoDebts");
        BindResource(BrdNoDebts, Border.BackgroundProperty, "SurfaceSubtle");
        BindResource(BrdNoDebts, Border.BorderBrushProperty, "BorderSubtle");
        panel.Children.Add(BrdNoDebts);

        return panel;
    }

    /// <summary>
    /// Builds the payment-mode area. Only the mode combo and the notes box start visible.
    /// PnlOperateur, PnlCompte and PnlReference are created with IsVisible false.
    /// </summary>
    private StackPanel BuildModeSection(INameScope nameScope)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(SectionTitle("Common.Header_Mode_de_reglement"));

        // "*,12,*,12,*" makes three equal columns at indexes 0, 2 and 4, with 12-pixel gaps. A
        // hidden panel keeps its star column, so the mode combo stays one third of the width even
        // when the other two panels are hidden.
        var modeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*") };

        CmbMode = Register(nameScope, new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 36,
            FontSize = 12.5
        }, "CmbMode");

        var modePanel = new StackPanel { Spacing = 4 };
        modePanel.Children.Add(FieldLabel("Expense.Text_Mode"));
        modePanel.Children.Add(CmbMode);
        AddToColumn(modeGrid, modePanel, 0);

        CmbOperateur = Register(nameScope, new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 36,
            FontSize = 12.5
        }, "CmbOperateur");

        PnlOperateur = Register(nameScope, new StackPanel { Spacing = 4, IsVisible = false }, "PnlOperateur");
        PnlOperateur.Children.Add(FieldLabel("Expense.Text_Operateur"));
        PnlOperateur.Children.Add(CmbOperateur);
        AddToColumn(modeGrid, PnlOperateur, 2);

        // The account label is registered by name on its own, separately from PnlCompte, so its
        // text can be set apart from the panel that holds it.
        TxtCompteLabel = Register(nameScope, FieldLabel("Expense.Text_Compte_de_tresorerie"), "TxtCompteLabel");

        CmbCompte = Register(nameScope, new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 36,
            FontSize = 12.5
        }, "CmbCompte");

        PnlCompte = Register(nameScope, new StackPanel { Spacing = 4, IsVisible = false }, "PnlCompte");
        PnlCompte.Children.Add(TxtCompteLabel);
        PnlCompte.Children.Add(CmbCompte);
        AddToColumn(modeGrid, PnlCompte, 4);

        panel.Children.Add(modeGrid);

        // TxtCashInfo starts with empty Text, and BrdCashInfo is not hidden here. Until its
        // content or visibility is changed, it shows as an empty box with the warning colours.
        TxtCashInfo = Register(nameScope, new TextBlock
        {
            Text = "",
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        }, "TxtCashInfo");
        BindResource(TxtCashInfo, TextBlock.ForegroundProperty, "WarningFg");

        BrdCashInfo = Register(nameScope, new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7),
            Child = TxtCashInfo
        }, "BrdCashInfo");
        BindResource(BrdCashInfo, Border.BackgroundProperty, "WarningBg");
        BindResource(BrdCashInfo, Border.BorderBrushProperty, "WarningBorder");
        panel.Children.Add(BrdCashInfo);

        // Reference and notes share a two-column grid. When PnlReference is hidden, column 0 stays
        // empty, and the notes keep the right half.
        var detailsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };

        TxtReference = Register(nameScope, new TextBox
        {
            Height = 34,
            FontSize = 12.5,
            VerticalContentAlignment = VerticalAlignment.Center
        }, "TxtReference");

        PnlReference = Register(nameScope, new StackPanel { Spacing = 4, IsVisible = false }, "PnlReference");
        PnlReference.Children.Add(FieldLabel("Expense.Text_Reference_de_transaction_de_vire"));
        PnlReference.Children.Add(TxtReference);
        AddToColumn(detailsGrid, PnlReference, 0);

        TxtNotes = Register(nameScope, new TextBox
        {
            Height = 34,
            FontSize = 12.5,
            VerticalContentAlignment = VerticalAlignment.Center
        }, "TxtNotes");

        var notesPanel = new StackPanel { Spacing = 4 };
        notesPanel.Children.Add(FieldLabel("Expense.Text_Notes_facultatif"));
        notesPanel.Children.Add(TxtNotes);
        AddToColumn(detailsGrid, notesPanel, 2);

        panel.Children.Add(detailsGrid);

        return panel;
    }

    /// <summary>
    /// Builds the read-only entry preview: a header grid above the IcPreview list.
    /// </summary>
    private StackPanel BuildPreviewSection(INameScope nameScope)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(SectionTitle("Expense.Text_Apercu_de_l_ecriture_comptable"));

        // Debit and credit have fixed 110-pixel columns and right-aligned headers, so amounts line
        // up on the right. Account and label split the rest of the width equally.
        var headers = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,110,110") };
        AddToColumn(headers, ColumnHeader("Common.Header_Compte"), 0);
        AddToColumn(headers, ColumnHeader("Common.Header_Libelle"), 1);

        var debitHeader = ColumnHeader("Common.Header_Debit");
        debitHeader.HorizontalAlignment = HorizontalAlignment.Right;
        AddToColumn(headers, debitHeader, 2);

        var creditHeader = ColumnHeader("Common.Header_Credit");
        creditHeader.HorizontalAlignment = HorizontalAlignment.Right;
        AddToColumn(headers, creditHeader, 3);

        panel.Children.Add(headers);

        // Each EntryPreviewLine is drawn by BuildPurchaseRow. This list only shows lines;
        // it takes no input.
        IcPreview = Register(nameScope, new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<EntryPreviewLine>((_, _) => BuildPurchaseRow())
        }, "IcPreview");
        panel.Children.Add(IcPreview);

        return panel;
    }

    /// <summary>
    /// The footer's "*,Auto" columns put the total and the error text on the left, filling the
    /// spare width. The buttons sit on the right at their natural size.
    /// </summary>
    private Grid BuildFooter(INameScope nameScope)
    {
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 14, 0, 0)
        };

        var totalLabel = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        BindText(totalLabel, TextBlock.TextProperty, "SupplierPayment.Text_Total_du_reglement");
        BindResource(totalLabel, TextBlock.ForegroundProperty, "TextSecondary");

        // TxtTotal is registered so the total can be updated. Its first text comes from a
        // translation key, not from a computed amount.
        TxtTotal = Register(nameScope, new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        }, "TxtTotal");
        BindText(TxtTotal, TextBlock.TextProperty, "Common.Text_N_0_FCFA");
        BindResource(TxtTotal, TextBlock.ForegroundProperty, "AccentText");

        var totalRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        totalRow.Children.Add(totalLabel);
        totalRow.Children.Add(TxtTotal);

        // TxtError starts hidden with empty Text. The error is shown only when both its text and
        // its visibility are set.
        TxtError = Register(nameScope, new TextBlock
        {
            Text = "",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        }, "TxtError");
        BindResource(TxtError, TextBlock.ForegroundProperty, "DangerFg");

        var summary = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        summary.Children.Add(totalRow);
        summary.Children.Add(TxtError);
        AddToColumn(footer, summary, 0);

        // The cancel button is not registered. It only raises OnCancelClick.
        var cancelButton = new Button
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 10),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        BindText(cancelButton, ContentControl.ContentProperty, "Common.Cancel");
        cancelButton.Click += OnCancelClick;
        BindResource(cancelButton, TemplatedControl.BackgroundProperty, "SurfaceCard");
        BindResource(cancelButton, TemplatedControl.ForegroundProperty, "TextSecondary");
        BindResource(cancelButton, TemplatedControl.BorderBrushProperty, "BorderStrong");

        // BtnValidate is registered and kept in a field, unlike cancel, so it can be reached after
        // construction. Its label text comes from a translation key only; no keyboard shortcut is
        // attached in this method.
        BtnValidate = Register(nameScope, new Button
        {
            FontWeight = FontWeight.Bold,
            Padding = new Thickness(22, 10),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand)
        }, "BtnValidate");
        BindText(BtnValidate, ContentControl.ContentProperty, "SupplierPayment.Content_Valider_le_reglement_F10");
        BtnValidate.Click += OnValidateClick;
        BindResource(BtnValidate, TemplatedControl.BackgroundProperty, "SuccessSolidBg");
        BindResource(BtnValidate, TemplatedControl.ForegroundProperty, "TextOnAccent");

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(BtnValidate);
        AddToColumn(footer, buttons, 1);

        return footer;
    }

    /// <summary>
    /// Wraps a section in a bordered, rounded, padded box whose background and border come from the
    /// theme. It is shared by the four body sections.
    /// </summary>
    private static Border Card(Control child)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Child = child
        };
        BindResource(card, Border.BackgroundProperty, "SurfaceCard");
        BindResource(card, Border.BorderBrushProperty, "BorderSubtle");
        return card;
    }

    /// <summary>
    /// Section titles, field labels and column headers differ only in font size (13.5, 11.5, 11),
    /// weight and colour key. Each of the three helpers builds a fresh TextBlock per call.
    /// </summary>
    private static TextBlock SectionTitle(string key)
    {
        var text = new TextBlock { FontSize = 13.5, FontWeight = FontWeight.Bold };
        BindText(text, TextBlock.TextProperty, key);
        BindResource(text, TextBlock.ForegroundProperty, "TextPrimary");
        return text;
    }

    /// <summary>
    /// Used above each input. TxtCompteLabel is also built here, and then registered so it can be
    /// found by name.
    /// </summary>
    private static TextBlock FieldLabel(string key)
    {
        var text = new TextBlock { FontSize = 11.5, FontWeight = FontWeight.SemiBold };
        BindText(text, TextBlock.TextProperty, key);
        BindResource(text, TextBlock.ForegroundProperty, "TextSecondary");
        return text;
    }

    /// <summary>
    /// The caller may change HorizontalAlignment after the call, as the debit and credit headers
    /// do.
    /// </summary>
    private static TextBlock ColumnHeader(string key)
    {
        var text = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        BindText(text, TextBlock.TextProperty, key);
        BindResource(text, TextBlock.ForegroundProperty, "TextSecondary");
        return text;
    }

    /// <summary>
    /// Sets Grid.Column before adding the control. The row is never set, so it stays at 0, which
    /// suits every grid here since each has a single row.
    /// </summary>
    private static void AddToColumn(Grid grid, Control control, int column)
    {
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    /// <summary>
    /// Gives the element the same Name it is registered under, so lookups by name and the control's
    /// own Name always match. Registering one name twice with two different controls makes
    /// NameScope throw an ArgumentException. The element is returned so the call can be assigned
    /// straight to a field.
    /// </summary>
    private static T Register<T>(INameScope nameScope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Builds a TrExtension for the key and binds whatever its ProvideValue returns to the
    /// property. A null service provider is passed, so this helper depends on ProvideValue not
    /// using that argument.
    /// </summary>
    private static void BindText(AvaloniaObject target, AvaloniaProperty property, string key)
        => target.Bind(property, new TrExtension(key).ProvideValue(null!));

    /// <summary>
    /// GetResourceObservable looks up the key from the element through its resource scopes and
    /// pushes a new value whenever the resolved resource changes. This is how theme colours set
    /// here follow theme switches without rebuilding the controls.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
