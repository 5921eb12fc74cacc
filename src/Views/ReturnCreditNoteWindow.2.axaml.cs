/*
 * Builds in code the visual tree for one row of a return, made of a bordered five-column grid
 * showing the product, its quantities, a return quantity editor, a return condition picker and
 * amounts. Build is the entry point, and small helpers create and attach the panels, text blocks
 * and step buttons. Every brush goes through BindResource so colours follow the resource
 * dictionaries. Row values bind to the row's own DataContext, and the condition list binds to an
 * enclosing UserControl's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;
using System;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ReturnCreditNoteWindow : Window
{
    public ReturnCreditNoteWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
    }

    // Modèle d'une ligne de retour
    private static partial class ReturnLineTemplate
    {
        /// <summary>
        /// The serviceProvider is only passed down: translated labels use it to resolve their text,
        /// and the serial item template gets it too. A new tree is built on each call, so rows
        /// share no controls.
        /// </summary>
        public static Control Build(IServiceProvider serviceProvider)
        {
            // The bottom-only border draws a separator line under each row rather than a full box.
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 12, 14, 12)
            };
            BindResource(border, Border.BorderBrushProperty, "BorderSubtle");

            // The first column takes whatever width remains and the other four are fixed, so long
            // product names wrap or clip there while quantities and amounts stay aligned across
            // rows.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,110,130,130,120") };
            border.Child = grid;

            // Produit et numéros de série
            var productPanel = AddColumn(grid, 0, 4);
            var productName = AddText(productPanel, 13, "TextPrimary");
            productName.Bind(TextBlock.TextProperty, new Binding("ProductName"));
            productName.FontWeight = FontWeight.Bold;
            var reference = AddText(productPanel, 11, "TextSecondary");
            reference.Bind(TextBlock.TextProperty, new Binding("Reference") { StringFormat = "Réf : {0}" });

            // The serial picker is only visible when the line's HasSerialNumbers is true, and
            // otherwise it takes no space in the product column.
            var serialPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 6, 0, 0) };
            serialPanel.Bind(Visual.IsVisibleProperty, new Binding("HasSerialNumbers"));
            productPanel.Children.Add(serialPanel);
            var serialTitle = AddTrText(serialPanel, serviceProvider, "ReturnCreditNote.Text_Selectionner_les_numeros_de_seri", 11, "AccentText");
            serialTitle.FontWeight = FontWeight.SemiBold;
            // Each serial entry's control comes from BuildSerialItem, and the template is typed so
            // it only applies to ReturnSerialItemViewModel items.
            var serialList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<ReturnSerialItemViewModel>((_, _) => (Control)BuildSerialItem(serviceProvider))
            };
            serialList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SerialNumbers"));
            serialPanel.Children.Add(serialList);

            // Quantités vendues / retournées / restantes
            var quantitiesPanel = AddColumn(grid, 1, 2);
            var sold = AddText(quantitiesPanel, 11.5, "TextSecondary");
            sold.Bind(TextBlock.TextProperty, new Binding("SoldQuantity") { StringFormat = "Vendu : {0}" });
            var returned = AddText(quantitiesPanel, 11, "TextSecondary");
            returned.Bind(TextBlock.TextProperty, new Binding("ReturnedQuantity") { StringFormat = "Retourné : {0}" });
            var remaining = AddText(quantitiesPanel, 11, "AccentText");
            remaining.Bind(TextBlock.TextProperty, new Binding("RemainingQuantity") { StringFormat = "Reste : {0}" });
            remaining.FontWeight = FontWeight.Bold;

            // Quantité à retourner (sans numéros de série)
            var quantityPanel = AddColumn(grid, 2, 2);
            // The leading "!" negates the bound value. Because this panel and selectedPanel share
            // column 2 with opposite visibility, only one of them shows for any line.
            quantityPanel.Bind(Visual.IsVisibleProperty, new Binding("!HasSerialNumbers"));
            AddTrText(quantityPanel, serviceProvider, "ReturnCreditNote.Text_Qte_a_retourner", 11, "TextSecondary");
            var stepper = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            quantityPanel.Children.Add(stepper);
            AddStepButton(stepper, "-", "DecreaseQuantityCommand");
            var quantityBox = new AmountTextBox
            {
                Width = 60,
                TextAlignment = TextAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeight.Bold
            };
            // Quantity is typed here only for lines without serials, and QuantityDecimals controls
            // how many decimals the box accepts and shows.
            quantityBox.Bind(AmountTextBox.ValueProperty, new Binding("ReturnQuantity"));
            quantityBox.Bind(AmountTextBox.DecimalsProperty, new Binding("QuantityDecimals"));
            stepper.Children.Add(quantityBox);
            AddStepButton(stepper, "+", "IncreaseQuantityCommand");

            // Quantité sélectionnée (avec numéros de série)
            var selectedPanel = AddColumn(grid, 2, 2);
            selectedPanel.Bind(Visual.IsVisibleProperty, new Binding("HasSerialNumbers"));
            AddTrText(selectedPanel, serviceProvider, "ReturnCreditNote.Text_Qte_selectionnee", 11, "TextSecondary");
            var selectedQuantity = AddText(selectedPanel, 14, "AccentText");
            // With serials the quantity is display-only, since ReturnQuantity is driven by which
            // serial numbers are selected, not typed.
            selectedQuantity.Bind(TextBlock.TextProperty, new Binding("ReturnQuantity"));
            selectedQuantity.FontWeight = FontWeight.Bold;

            // État du retour
            var conditionPanel = AddColumn(grid, 3, 2);
            AddTrText(conditionPanel, serviceProvider, "ReturnCreditNote.Text_Etat_du_retour", 11, "TextSecondary");
            var conditionBox = new ComboBox
            {
                Width = 120,
                FontSize = 11.5,
                CornerRadius = new CornerRadius(6)
            };
            // The row's DataContext is the line itself, so the list of conditions is fetched from
            // the first ancestor UserControl's DataContext. If there is no such ancestor, the
            // combo box stays empty.
            conditionBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.ReturnConditions")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // The binding is two-way so that picking an entry writes the chosen condition back
            // into the line's Condition.
            conditionBox.Bind(ComboBox.SelectedItemProperty, new Binding("Condition") { Mode = BindingMode.TwoWay });
            conditionPanel.Children.Add(conditionBox);

            // Montants
            var amountPanel = AddColumn(grid, 4, 2);
            amountPanel.HorizontalAlignment = HorizontalAlignment.Right;
            var lineTotal = AddText(amountPanel, 13, "TextPrimary");
            lineTotal.Bind(TextBlock.TextProperty, new Binding("LineTotal"));
            lineTotal.FontWeight = FontWeight.Bold;
            lineTotal.HorizontalAlignment = HorizontalAlignment.Right;
            var unitPrice = AddText(amountPanel, 11, "TextSecondary");
            // The N0 format rounds to no decimals and adds group separators for the current
            // culture, so a unit price of 2500.6 shows as "2,501 / u" under an English culture.
            unitPrice.Bind(TextBlock.TextProperty, new Binding("UnitPrice") { StringFormat = "{0:N0} / u" });
            unitPrice.HorizontalAlignment = HorizontalAlignment.Right;

            return border;
        }

        /// <summary>
        /// The helper creates a vertically centred stack, places it in the given grid column and
        /// attaches it, so callers only fill it.
        /// </summary>
        private static StackPanel AddColumn(Grid grid, int column, double spacing)
        {
            var panel = new StackPanel { Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(panel, column);
            grid.Children.Add(panel);
            return panel;
        }

        /// <summary>
        /// Font size is fixed once, and the foreground is bound by resource key rather than
        /// assigned, so it can change later.
        /// </summary>
        private static TextBlock AddText(Panel parent, double fontSize, string foregroundKey)
        {
            var text = new TextBlock { FontSize = fontSize };
            BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
            parent.Children.Add(text);
            return text;
        }

        private static TextBlock AddTrText(Panel parent, IServiceProvider serviceProvider, string key, double fontSize, string foregroundKey)
        {
            var text = AddText(parent, fontSize, foregroundKey);
            // The translation extension is evaluated once here, and its result is used as a
            // binding source for Text, which lets the label follow a language change if that
            // result updates.
            text.Bind(TextBlock.TextProperty, new TrExtension(key).ProvideValue(serviceProvider));
            return text;
        }

        private static void AddStepButton(Panel parent, string content, string commandPath)
        {
            var button = new Button
            {
                Content = content,
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(4)
            };
            // The command is looked up by name on the row's DataContext, so "-" and "+" call
            // DecreaseQuantityCommand and IncreaseQuantityCommand on the line.
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            BindResource(button, Button.BackgroundProperty, "SurfaceSubtle");
            BindResource(button, Button.ForegroundProperty, "TextSecondary");
            parent.Children.Add(button);
        }

        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            // GetResourceObservable pushes the resource's current value and again whenever it
            // changes, for example after a theme switch. A missing key leaves the property unset
            // rather than throwing.
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
