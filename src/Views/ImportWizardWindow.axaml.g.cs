namespace Mon_Gestionnaire_Pro.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Data.Core;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    using CompiledAvaloniaXaml;
    using Mon_Gestionnaire_Pro.ViewModels;

    partial class ImportWizardWindow : global::Avalonia.Controls.Window {

        private partial class XamlClosure_30 {

            public static CompiledAvaloniaXaml.XamlIlContext.Context<ImportWizardWindow> CreateContext(IServiceProvider serviceProvider)
            {
                var context = new CompiledAvaloniaXaml.XamlIlContext.Context<ImportWizardWindow>(serviceProvider, new object[] { CompiledAvaloniaXaml.fts.fvt.Singleton }, "avares://Mon Gestionnaire Pro/Views/ImportWizardWindow.axaml");
                if (serviceProvider != null)
                {
                    object rootProvider = serviceProvider.GetService(typeof(IRootObjectProvider));
                    if (rootProvider != null)
                    {
                        context.RootObject = (ImportWizardWindow)((IRootObjectProvider)rootProvider).RootObject;
                    }
                }
                return context;
            }

            private static CompiledBindingPath PathTo(IPropertyInfo property)
            {
                return new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
            }

            private static void BindTo(AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension binding, IServiceProvider provider)
            {
                target.Bind(property, binding.ProvideValue(provider));
            }

            public static object Build_1(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            public static object Build_2(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 7d,
                    Margin = new Thickness(0d, 0d, 18d, 4d)
                };

                var badge = new Border
                {
                    Width = 24d,
                    Height = 24d,
                    CornerRadius = new CornerRadius(12d, 12d, 12d, 12d)
                };
                panel.Children.Add(badge);
                BindTo(badge, Border.BackgroundProperty, new CompiledBindingExtension(PathTo(XamlIlHelpers.bksa())), context);

                var badgeText = new TextBlock
                {
                    FontSize = 11.5d,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.Child = badgeText;
                BindTo(badgeText, TextBlock.TextProperty, new CompiledBindingExtension(PathTo(XamlIlHelpers.bksc())), context);
                BindTo(badgeText, TextBlock.ForegroundProperty, new CompiledBindingExtension(PathTo(XamlIlHelpers.bkse())), context);

                var title = new TextBlock
                {
                    FontSize = 12.5d,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(title);
                BindTo(title, TextBlock.TextProperty, new CompiledBindingExtension(PathTo(XamlIlHelpers.bksg())), context);
                BindTo(title, TextBlock.ForegroundProperty, new CompiledBindingExtension(PathTo(XamlIlHelpers.bksi())), context);

                return panel;
            }

            public static object Build_3(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                var card = new Button();
                card.Classes.Add("type-card");
                card.BindClass("selected", new CompiledBindingExtension(PathTo(XamlIlHelpers.blha())).ProvideValue(context), null);
                card.Margin = new Thickness(0d, 0d, 0d, 8d);

                var commandPath = new CompiledBindingPathBuilder()
                    .Ancestor(typeof(Window), 0)
                    .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<ImportWizardViewModel>()
                    .Property(XamlIlHelpers.blhc(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                BindTo(card, Button.CommandProperty, new CompiledBindingExtension(commandPath), context);
                BindTo(card, Button.CommandParameterProperty, new CompiledBindingExtension(), context);

                var grid = new Grid();
                card.Content = grid;
                var columns = new ColumnDefinitions();
                columns.Capacity = 2;
                columns.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
                columns.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
                grid.ColumnDefinitions = columns;

                var radio = new RadioButton();
                grid.Children.Add(radio);
                Grid.SetColumn(radio, 0);
                BindTo(radio, ToggleButton.IsCheckedProperty, new CompiledBindingExtension(PathTo(XamlIlHelpers.blha())) { Mode = BindingMode.OneWay }, context);
                radio.IsHitTestVisible = false;
                radio.Focusable = false;
                radio.VerticalAlignment = VerticalAlignment.Top;
                radio.Margin = new Thickness(0d, -4d, 6d, 0d);

                var texts = new StackPanel();
                grid.Children.Add(texts);
                Grid.SetColumn(texts, 1);
                texts.Spacing = 3d;

                var title = new TextBlock();
                texts.Children.Add(title);
                BindTo(title, TextBlock.TextProperty, new CompiledBindingExtension(PathTo(XamlIlHelpers.blhe())), context);
                title.FontSize = 13.5d;
                title.FontWeight = FontWeight.Bold;
                title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));

                var description = new TextBlock();
                texts.Children.Add(description);
                BindTo(description, TextBlock.TextProperty, new CompiledBindingExtension(PathTo(XamlIlHelpers.blhg())), context);
                description.FontSize = 12d;
                description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextSecondary"));
                description.TextWrapping = TextWrapping.Wrap;

                var columnsHint = new TextBlock();
                texts.Children.Add(columnsHint);
                BindTo(columnsHint, TextBlock.TextProperty, new CompiledBindingExtension(PathTo(XamlIlHelpers.blhi())) { StringFormat = "Colonnes : {0}" }, context);
                columnsHint.Classes.Add("hint");
                columnsHint.FontSize = 11d;

                return card;
            }
        }
    }
}
