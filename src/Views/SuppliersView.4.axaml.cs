/*
 * Loads the view's markup, then gives both item lists one shared template that shows date, label
 * and detail beside a count badge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SuppliersView : UserControl
    {
        public SuppliersView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            ChipsHost = this.FindControl<ItemsControl>("ChipsHost");
            DueStripHost = this.FindControl<ItemsControl>("DueStripHost");

            var chipStyleTemplate = new FuncDataTemplate<object>((data, scope) =>
            {
                var btn = new Button
                {
                    [!Button.CommandProperty] = new Binding("$parent[ItemsControl].DataContext.SelectCommand"),
                    [!Button.CommandParameterProperty] = new Binding(),
                    Background = Avalonia.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    Padding = new Thickness(2, 5, 2, 5)
                };

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Date"),
                    FontSize = 11,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold
                });
                var label = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Label"),
                    FontSize = 10
                };
                label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondary"));
                stack.Children.Add(label);
                var detail = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Detail"),
                    FontSize = 10
                };
                detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextSecondary"));
                stack.Children.Add(detail);
                grid.Children.Add(stack);
                var badge = new Border
                {
                    [!Mon_Gestionnaire_Pro.Common.ThemeTone.BadgeProperty] = new Binding("Tone"),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(7, 3),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Count"),
                        FontSize = 9
                    }
                };
                Grid.SetColumn(badge, 1);
                grid.Children.Add(badge);
                btn.Content = grid;
                return btn;
            });

            if (ChipsHost != null)
                ChipsHost.ItemTemplate = chipStyleTemplate;
            if (DueStripHost != null)
                DueStripHost.ItemTemplate = chipStyleTemplate;
        }

        /// <summary>
        /// Stays null if the markup has no control of that name, and that list then keeps its
        /// default template.
        /// </summary>
        private ItemsControl? ChipsHost;
        private ItemsControl? DueStripHost;
    }
}
