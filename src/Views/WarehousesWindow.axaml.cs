/*
 * Hosts warehouse and transfer management for a WarehousesViewModel, which becomes the data
 * context and is loaded asynchronously once the window raises Opened. A nested static class builds
 * two item templates in code. One shows an item's Name and Details as two stacked lines of text.
 * The other renders an item as a button that calls the view model's PickSuggestionCommand with
 * that item. Secondary text colours come from the theme resources TextSecondary and TextMuted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class WarehousesWindow : Window
    {
        /// <summary>Ouvre la gestion des entrepôts et des transferts sur ce view model, chargé à l'ouverture.</summary>
        public WarehousesWindow(WarehousesViewModel viewModel) : this()
        {
            DataContext = viewModel;
            // Loading starts on Opened rather than in the constructor, so data is fetched after
            // the window is shown.
            Opened += async (_, _) => await viewModel.LoadAsync();
        }

        private static class ItemTemplates
        {
            /// <summary>
            /// Both templates accept any data type and ignore their arguments, building a fresh
            /// control tree for each item; the bindings then resolve against that item as
            /// DataContext.
            /// </summary>
            public static readonly IDataTemplate WarehouseSummaryTemplate =
                new FuncDataTemplate<object>((_, _) => BuildWarehouseSummary());

            public static readonly IDataTemplate SuggestionTemplate =
                new FuncDataTemplate<object>((_, _) => BuildSuggestionButton());

            public static Control BuildWarehouseSummary()
            {
                var panel = new StackPanel
                {
                    Spacing = 2d,
                    Margin = new Thickness(4d, 4d, 4d, 4d)
                };

                var title = new TextBlock();
                panel.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Name"));
                title.FontWeight = FontWeight.SemiBold;

                var details = new TextBlock();
                panel.Children.Add(details);
                details.Bind(TextBlock.TextProperty, new Binding("Details"));
                details.FontSize = 11d;
                // A resource observable, unlike a one-time lookup, lets the colour follow the
                // resource once the control sits in a tree that provides it.
                details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("TextSecondary"));

                return panel;
            }

            public static Control BuildSuggestionButton()
            {
                var button = new Button();
                button.Classes.Add("suggestion");
                // The button's DataContext is the suggestion item, so this binding climbs to the
                // enclosing WarehousesWindow and reads its DataContext to reach the command.
                button.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(WarehousesViewModel.PickSuggestionCommand))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(WarehousesWindow)
                    }
                });
                // An empty path binds the suggestion item itself as the command parameter.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var grid = new Grid();
                button.Content = grid;
                // The star column gives the label all remaining width, so it trims with an
                // ellipsis, while the auto column keeps the hint at its natural size.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                };

                var label = new TextBlock();
                grid.Children.Add(label);
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.FontSize = 12.5;
                label.TextTrimming = TextTrimming.CharacterEllipsis;

                var hint = new TextBlock();
                grid.Children.Add(hint);
                Grid.SetColumn(hint, 1);
                hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
                hint.FontSize = 11d;
                hint.Bind(TextBlock.ForegroundProperty, hint.GetResourceObservable("TextMuted"));
                hint.Margin = new Thickness(12d, 0d, 0d, 0d);

                return button;
            }
        }
    }
}
