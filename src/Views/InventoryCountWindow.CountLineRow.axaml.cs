/*
 * Builds in code the visual row for one inventory count line: a bordered six-column grid with
 * product, status badge, expected quantity, count entry or counted value, variance, and valuation
 * with review comment. Each cell binds either to the row's own data context, the count line, or
 * through FromWindow to the enclosing window's data context, which holds the mode flags and the
 * commands. RowButton wires each button to a window command and passes the line itself as the
 * parameter, so one command serves every row. Res ties brushes to named resources through an
 * observable, so they follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class InventoryCountWindow : Window
{
    /// <summary>
    /// Returns a fresh control tree on each call and sets no data context; its relative bindings
    /// resolve only once the row inherits a count line as its data context and sits under a Window.
    /// </summary>
    internal static Control BuildCountLineRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 7)
        };
        // Only the bottom edge has thickness, so stacked rows are separated by a single 1-pixel
        // line in the BorderSubtle colour.
        Res(row, Border.BorderBrushProperty, "BorderSubtle");

        // Status, expected quantity and variance get fixed widths of 110, 80 and 65; the three
        // star columns split what is left in the ratio 2.2 : 1.3 : 2.6. With 610 pixels left over,
        // the product gets 220, the count 130 and the valuation 260.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2.2*,110,80,1.3*,65,2.6*") };
        row.Child = grid;

        // Produit
        var product = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(product, 0);
        var name = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        Res(name, TextBlock.ForegroundProperty, "TextPrimary");
        product.Children.Add(name);
        var details = new TextBlock
        {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Res(details, TextBlock.ForegroundProperty, "TextSecondary");
        // Joins two line fields with a spaced middle dot, so Reference "A1" and Emplacement "R2"
        // read "A1  ·  R2".
        details.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0}  ·  {1}",
            Bindings = { new Binding("Reference"), new Binding("Emplacement") }
        });
        product.Children.Add(details);
        grid.Children.Add(product);

        // Statut
        var status = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 1);
        // The badge colours come from the line's StatutBg and StatutFg rather than from theme
        // resources, so each line decides its own colours for its status.
        status.Bind(Border.BackgroundProperty, new Binding("StatutBg"));
        var statusText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        statusText.Bind(TextBlock.TextProperty, new Binding("Statut"));
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatutFg"));
        status.Child = statusText;
        grid.Children.Add(status);

        // Quantité attendue
        var expected = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(expected, 2);
        expected.Bind(TextBlock.TextProperty, new Binding("TheoriqueDisplay"));
        Res(expected, TextBlock.ForegroundProperty, "TextSecondary");
        grid.Children.Add(expected);

        // Saisie du comptage
        var count = new Panel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(count, 3);

        var editor = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The window flag switches counting on or off; inside it, IsQuantity and IsSerial pick
        // which editor suits this line's kind.
        editor.Bind(Visual.IsVisibleProperty, FromWindow("ShowCountingInputs"));

        var entry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        entry.Bind(Visual.IsVisibleProperty, new Binding("IsQuantity"));
        var qty = new TextBox
        {
            Width = 78,
            Height = 32,
            FontSize = 13,
            CornerRadius = new CornerRadius(6),
            HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = Loc.T("CashModePOS.Text_Qte")
        };
        // TwoWay writes the typed text back to the line's QuantiteInput, where a window command
        // receiving the line as parameter can read it.
        qty.Bind(TextBox.TextProperty, new Binding("QuantiteInput") { Mode = BindingMode.TwoWay });
        var ok = RowButton("Common.Content_OK",
            "InventoryCount.Tip_Enregistrer_la_quantite_comptee", "SaveQuantityCommand");
        var enter = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // KeyBindings on the text box are not part of the visual tree and have no data context, so
        // the command is read from the OK button next to it, which reaches the window's command.
        enter.Bind(KeyBinding.CommandProperty, new Binding("Command") { Source = ok });
        // The row's own data context, the count line, is the parameter, so the window command
        // knows which line to submit.
        enter.Bind(KeyBinding.CommandParameterProperty, new Binding("DataContext") { Source = qty });
        qty.KeyBindings.Add(enter);
        entry.Children.Add(qty);
        entry.Children.Add(ok);
        var byLot = RowButton("InventoryCount.Content_Par_lot",
            "InventoryCount.Tip_Compter_lot_par_lot_ecarts_par_l", "CountLotsCommand");
        // This button sits inside the entry panel, so it can only appear when the line is both
        // IsQuantity and IsLots and the window shows counting inputs.
        byLot.Bind(Visual.IsVisibleProperty, new Binding("IsLots"));
        entry.Children.Add(byLot);
        editor.Children.Add(entry);

        var progress = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsSerial"));
        var soFar = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        // Serial-tracked lines show running progress text instead of a quantity box, and Finish
        // closes the count for that product.
        soFar.Bind(TextBlock.TextProperty, new Binding("SerialCountDisplay"));
        Res(soFar, TextBlock.ForegroundProperty, "TextSecondary");
        progress.Children.Add(soFar);
        progress.Children.Add(RowButton("Common.Finish",
            "InventoryCount.Tip_Terminer_le_comptage_de_ce_produ", "ConfirmSerialCommand"));
        editor.Children.Add(progress);
        count.Children.Add(editor);

        var counted = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.Bold };
        counted.Bind(TextBlock.TextProperty, new Binding("CompteDisplay"));
        Res(counted, TextBlock.ForegroundProperty, "TextPrimary");
        // Shows the counted value when the window is not in counting mode.
        counted.Bind(Visual.IsVisibleProperty, FromWindow("ShowCountingInputs", negate: true));
        count.Children.Add(counted);
        grid.Children.Add(count);

        // Écart
        var variance = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(variance, 4);
        variance.Bind(TextBlock.TextProperty, new Binding("EcartDisplay"));
        variance.Bind(TextBlock.ForegroundProperty, new Binding("EcartColor"));
        grid.Children.Add(variance);

        // Valorisation et commentaire
        var valuation = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(valuation, 5);
        // Hiding the panel leaves the star column's width reserved, because the grid sizes star
        // columns regardless of content.
        valuation.Bind(Visual.IsVisibleProperty, FromWindow("ShowTheoretical"));

        var pump = new TextBlock { FontSize = 11.5 };
        Res(pump, TextBlock.ForegroundProperty, "TextSecondary");
        // Yields text such as "PUMP 12.50  ·  valeur 125.00" from the two display fields.
        pump.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "PUMP {0}  ·  valeur {1}",
            Bindings = { new Binding("PumpDisplay"), new Binding("ValeurDisplay") }
        });
        valuation.Children.Add(pump);

        // The comment box takes all remaining width while the two buttons size to their content;
        // their left margins give a 6-pixel gap.
        var commentEditor = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        commentEditor.Bind(Visual.IsVisibleProperty, FromWindow("CanEditReview"));
        var comment = new TextBox
        {
            Height = 30,
            FontSize = 11.5,
            CornerRadius = new CornerRadius(6),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(comment, 0);
        comment.Bind(TextBox.TextProperty, new Binding("Commentaire") { Mode = BindingMode.TwoWay });
        comment.Bind(TextBox.PlaceholderTextProperty, new Binding("CommentHint"));
        commentEditor.Children.Add(comment);
        var note = RowButton("InventoryCount.Content_Noter",
            "InventoryCount.Tip_Enregistrer_le_commentaire", "SaveCommentCommand");
        note.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(note, 1);
        commentEditor.Children.Add(note);
        var recount = RowButton("InventoryCount.Content_Recompter",
            "InventoryCount.Tip_Remettre_la_ligne_a_A_recompter", "RecountCommand");
        recount.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(recount, 2);
        commentEditor.Children.Add(recount);
        valuation.Children.Add(commentEditor);

        var commentText = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        commentText.Bind(TextBlock.TextProperty, new Binding("Commentaire"));
        Res(commentText, TextBlock.ForegroundProperty, "TextSecondary");
        // When review editing is off, the same Commentaire is shown as wrapped read-only text in
        // place of the editor.
        commentText.Bind(Visual.IsVisibleProperty, FromWindow("CanEditReview", negate: true));
        valuation.Children.Add(commentText);
        grid.Children.Add(valuation);

        return row;
    }

    /// <summary>
    /// Label and tooltip are resolved through Loc.T when the row is built and assigned as plain
    /// strings, not bound. The empty Binding passes the button's data context, the count line, as
    /// the command parameter.
    /// </summary>
    private static Button RowButton(string contentKey, string tipKey, string command)
    {
        var button = new Button { Content = Loc.T(contentKey) };
        ToolTip.SetTip(button, Loc.T(tipKey));
        button.Bind(Button.CommandProperty, FromWindow(command));
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Classes.Add("row");
        return button;
    }

    /// <summary>
    /// Finds the nearest Window ancestor and reads path from its DataContext, letting row controls
    /// reach window-level flags and commands. With negate, BoolConverters.Not inverts the value, so
    /// FromWindow("ShowCountingInputs", negate: true) gives true when that flag is false.
    /// </summary>
    private static Binding FromWindow(string path, bool negate = false)
    {
        var binding = new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };
        if (negate) binding.Converter = BoolConverters.Not;
        return binding;
    }

    /// <summary>
    /// Binds the property to the resource observable for key, looked up from the target through its
    /// ancestors, so the value updates when that resource changes or becomes reachable after the
    /// control is attached.
    /// </summary>
    private static void Res(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
