/*
 * Builds, in code rather than markup, the card for one order line being received: a header with
 * product name, reference, three figures and a spinner for the quantity received now, then a
 * serial-number panel and a lot panel. Every value is a binding against the line object used as
 * DataContext, so the card keeps no state of its own and the same builder serves each line.
 * Colours go through Res and labels through Tr with a key. AddFigure builds the repeated
 * label-over-value columns of the header.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Dialogue de réception des articles sérialisés : une ligne par article
/// de la commande, avec quantité attendue, suivi (déjà reçu / reste) et
/// saisie du numéro de série reçu.
/// </summary>
public partial class ReceiveOrderWindow : Window
{
    /// <summary>
    /// Carte d'une ligne de la commande : en-tête chiffré, saisie des
    /// numéros de série et saisie des lots.
    /// </summary>
    private static Control BuildLineCard()
    {
        // Background and border brush come from resources just below, so only geometry is set
        // here; the bottom margin of 10 separates consecutive cards.
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 10),
        };
        Res(card, Border.BackgroundProperty, "SurfaceCard");
        Res(card, Border.BorderBrushProperty, "BorderSubtle");

        var body = new StackPanel { Spacing = 10 };
        card.Child = body;

        // En-tête : article, commandé, déjà reçu, reste, reçu maintenant
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,130") };
        // The product block takes all free width, the three figures size to their content, and the
        // received-now editor has a fixed width of 130, so the spinner is the same width on each
        // card.
        body.Children.Add(header);

        var product = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(product, 0);
        header.Children.Add(product);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("ProductName"));
        name.FontSize = 13;
        name.FontWeight = FontWeight.Bold;
        Res(name, TextBlock.ForegroundProperty, "TextPrimary");
        product.Children.Add(name);

        var referenceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        product.Children.Add(referenceRow);

        var reference = new TextBlock();
        // StringFormat prefixes the bound reference, so a reference of A12 shows as "Réf: A12".
        reference.Bind(TextBlock.TextProperty, new Binding("Reference") { StringFormat = "Réf: {0}" });
        reference.FontSize = 11;
        Res(reference, TextBlock.ForegroundProperty, "TextSecondary");
        referenceRow.Children.Add(reference);

        var serialRequired = new TextBlock();
        serialRequired.Bind(TextBlock.TextProperty, Tr("ReceiveOrder.Text_N_de_serie_requis"));
        serialRequired.FontSize = 10.5;
        Res(serialRequired, TextBlock.ForegroundProperty, "AccentPurpleFg");
        serialRequired.FontWeight = FontWeight.SemiBold;
        // The badge's visibility follows TracksSerialNumbers, while the serial entry panel below
        // follows a different property, NeedsSerialNumbers, so the badge can appear without the
        // input panel.
        serialRequired.Bind(Visual.IsVisibleProperty, new Binding("TracksSerialNumbers"));
        referenceRow.Children.Add(serialRequired);

        // Fills header columns 1 to 3; each call adds one label/value pair, and the remaining
        // quantity gets bolder accent styling.
        AddFigure(header, 1, "ReceiveOrder.Text_Commande", "QuantiteCommandee", FontWeight.SemiBold, "TextSecondary");
        AddFigure(header, 2, "ReceiveOrder.Text_Deja_recu", "QuantiteDejaRecue", FontWeight.SemiBold, "SuccessFg");
        AddFigure(header, 3, "ReceiveOrder.Text_Reste", "ResteARecevoir", FontWeight.Bold, "AccentText");

        var receivedNow = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(receivedNow, 4);
        header.Children.Add(receivedNow);

        var receivedNowLabel = new TextBlock();
        receivedNowLabel.Bind(TextBlock.TextProperty, Tr("ReceiveOrder.Text_Recu_maintenant"));
        receivedNowLabel.FontSize = 10.5;
        receivedNowLabel.FontWeight = FontWeight.SemiBold;
        Res(receivedNowLabel, TextBlock.ForegroundProperty, "TextSecondary");
        receivedNow.Children.Add(receivedNowLabel);

        var quantity = new NumericUpDown();
        // TwoWay, so the value entered here is written back to the line's QuantiteRecueMaintenant,
        // which the serial counter further down also displays.
        quantity.Bind(NumericUpDown.ValueProperty, new Binding("QuantiteRecueMaintenant") { Mode = BindingMode.TwoWay });
        quantity.Minimum = 0;
        // The upper bound follows ResteARecevoir, so with a remainder of 6 the spinner accepts 0
        // to 6 and cannot record more than is still due; the lower bound of 0 rules out negative
        // receipts.
        quantity.Bind(NumericUpDown.MaximumProperty, new Binding("ResteARecevoir"));
        // The display format is read from the line itself, so different lines can show their
        // quantities in different formats.
        quantity.Bind(NumericUpDown.FormatStringProperty, new Binding("QuantityFormat"));
        quantity.Height = 32;
        quantity.CornerRadius = new CornerRadius(6);
        quantity.FontSize = 12;
        receivedNow.Children.Add(quantity);

        // Numéros de série des articles reçus
        var serialPanel = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
        };
        Res(serialPanel, Border.BackgroundProperty, "AccentPurpleBg");
        Res(serialPanel, Border.BorderBrushProperty, "AccentPurpleBorder");
        // Shown only when the line reports NeedsSerialNumbers; a hidden panel takes no space in
        // the stack.
        serialPanel.Bind(Visual.IsVisibleProperty, new Binding("NeedsSerialNumbers"));
        body.Children.Add(serialPanel);

        var serialBody = new StackPanel { Spacing = 6 };
        serialPanel.Child = serialBody;

        var serialHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        serialBody.Children.Add(serialHeader);

        var serialTitle = new TextBlock();
        Grid.SetColumn(serialTitle, 0);
        serialTitle.Bind(TextBlock.TextProperty, Tr("ReceiveOrder.Text_Numeros_de_serie_des_articles_re"));
        serialTitle.FontSize = 11.5;
        serialTitle.FontWeight = FontWeight.Bold;
        serialTitle.Foreground = Brush.Parse("#6B21A8");
        serialHeader.Children.Add(serialTitle);

        var serialCount = new TextBlock();
        Grid.SetColumn(serialCount, 1);
        // Echoes the received-now quantity as the count of serials expected; with 3 in the spinner
        // it reads "3 numéro(s) attendu(s)".
        serialCount.Bind(TextBlock.TextProperty, new Binding("QuantiteRecueMaintenant") { StringFormat = "{0} numéro(s) attendu(s)" });
        serialCount.FontSize = 11;
        Res(serialCount, TextBlock.ForegroundProperty, "AccentPurpleFg");
        serialCount.FontWeight = FontWeight.SemiBold;
        serialHeader.Children.Add(serialCount);

        var serialInput = new TextBox();
        // AcceptsReturn lets the user type one serial per line, and the raw text is written back
        // unchanged to SerialNumbersInput; this card does no parsing of it.
        serialInput.Bind(TextBox.TextProperty, new Binding("SerialNumbersInput") { Mode = BindingMode.TwoWay });
        serialInput.Height = 70;
        serialInput.AcceptsReturn = true;
        serialInput.TextWrapping = TextWrapping.Wrap;
        serialInput.CornerRadius = new CornerRadius(6);
        serialInput.FontSize = 11.5;
        serialInput.Bind(TextBox.PlaceholderTextProperty, Tr("ReceiveOrder.PlaceholderText_Exemple_nSN_2025_001_nSN_2025_00"));
        serialBody.Children.Add(serialInput);

        var duplicatesHint = new TextBlock();
        duplicatesHint.Bind(TextBlock.TextProperty, Tr("ReceiveOrder.Text_Les_doublons_sont_strictement_re"));
        duplicatesHint.FontSize = 10;
        Res(duplicatesHint, TextBlock.ForegroundProperty, "AccentPurpleFg");
        serialBody.Children.Add(duplicatesHint);

        // Lots reçus (numéro et date de péremption)
        var lotPanel = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
        };
        Res(lotPanel, Border.BackgroundProperty, "WarningBg");
        Res(lotPanel, Border.BorderBrushProperty, "WarningBorder");
        // Same pattern as the serial panel: the lot block appears only when the line's NeedsLots
        // is true.
        lotPanel.Bind(Visual.IsVisibleProperty, new Binding("NeedsLots"));
        body.Children.Add(lotPanel);

        var lotGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        lotPanel.Child = lotGrid;

        var lotInfo = new StackPanel { Spacing = 2 };
        Grid.SetColumn(lotInfo, 0);
        lotGrid.Children.Add(lotInfo);

        var lotTitle = new TextBlock();
        lotTitle.Bind(TextBlock.TextProperty, Tr("ReceiveOrder.Text_Lots_recus_numero_et_date_de_per"));
        lotTitle.FontSize = 11.5;
        lotTitle.FontWeight = FontWeight.Bold;
        lotTitle.Foreground = Brush.Parse("#9A3412");
        lotInfo.Children.Add(lotTitle);

        var lotSummary = new TextBlock();
        lotSummary.Bind(TextBlock.TextProperty, new Binding("LotsSummary"));
        lotSummary.FontSize = 11;
        lotSummary.Foreground = Brush.Parse("#7C2D12");
        lotSummary.TextWrapping = TextWrapping.Wrap;
        lotInfo.Children.Add(lotSummary);

        var lotButton = new Button();
        Grid.SetColumn(lotButton, 1);
        lotButton.Bind(ContentControl.ContentProperty, Tr("ReceiveOrder.Content_Saisir_les_lots"));
        lotButton.Padding = new Thickness(12, 6, 12, 6);
        lotButton.VerticalAlignment = VerticalAlignment.Center;
        // The command is not on the line but on the DataContext of the nearest ItemsControl
        // ancestor, so the binding climbs the tree to read EditLotsCommand there; it only resolves
        // when the card is hosted inside an ItemsControl.
        lotButton.Bind(Button.CommandProperty, new Binding("DataContext.EditLotsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // A Binding with no path yields the card's own DataContext, so the command receives the
        // order line whose lots are to be entered.
        lotButton.Bind(Button.CommandParameterProperty, new Binding());
        lotGrid.Children.Add(lotButton);

        return card;
    }

    /// <summary>
    /// Adds a label-above-value pair into the given grid column; the label comes from a translation
    /// key, the value from a binding path on the line, and weight and brush key vary per figure.
    /// </summary>
    private static void AddFigure(Grid grid, int column, string labelKey, string valuePath, FontWeight valueWeight, string valueBrushKey)
    {
        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 14, 0),
            Spacing = 1,
        };
        // The horizontal margin of 14 on each side keeps adjacent Auto-width figures apart.
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, Tr(labelKey));
        label.FontSize = 10;
        Res(label, TextBlock.ForegroundProperty, "TextSecondary");
        panel.Children.Add(label);

        var value = new TextBlock();
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        value.FontSize = 12.5;
        value.FontWeight = valueWeight;
        Res(value, TextBlock.ForegroundProperty, valueBrushKey);
        panel.Children.Add(value);
    }

    /// <summary>
    /// Binds to the resource observable for the key instead of reading the resource once, so the
    /// brush follows later changes to the resource under that key, such as a theme switch; lookup
    /// starts from the control itself.
    /// </summary>
    private static void Res(Control control, AvaloniaProperty property, string key)
        => control.Bind(property, control.GetResourceObservable(key));

}
