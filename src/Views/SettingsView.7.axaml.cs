/*
 * Builds, in code, two pieces of the settings view's item templates: a row with a wrapped title
 * and description beside two import buttons, and a small rounded badge with a text label. Each
 * Build method creates a fresh control tree on every call, so rows share nothing but resources and
 * bindings. Text and badge values bind through InpcBinding to the item that becomes the control's
 * data context. The two button commands go through ImportViewModelBinding to the
 * DataImportViewModel held by the nearest enclosing ItemsControl, so they resolve only when the
 * row sits inside such a list. Brushes come from named resources rather than fixed colours.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SettingsView : UserControl
    {
        private partial class XamlClosure_62
        {
            public static object Build_12(IServiceProvider serviceProvider)
            {
                // Thickness takes left, top, right, bottom, so only the top edge is drawn: a
                // 1-pixel separator above each row, with 10 pixels of vertical padding.
                Border border = new Border();
                // Binding to the resource observable instead of reading the brush once lets the
                // border follow resource changes such as a theme switch; the same holds for every
                // GetResourceObservable binding below.
                border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtle"));
                border.BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0);
                border.Padding = new Thickness(0.0, 10.0, 0.0, 10.0);

                Grid grid = new Grid();
                // The Auto column is sized to the buttons first and the star column takes what is
                // left, so the text is what shrinks; e.g. a 500-wide row with 220 of buttons
                // leaves 280, of which the text gets 268 after its 12 right margin.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                };
                border.Child = grid;

                StackPanel textPanel = new StackPanel();
                // Each child needs its column set; without it both panels would overlap in column
                // 0.
                Grid.SetColumn(textPanel, 0);
                textPanel.VerticalAlignment = VerticalAlignment.Center;
                textPanel.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
                textPanel.Spacing = 1.0;
                grid.Children.Add(textPanel);

                TextBlock titleText = new TextBlock();
                titleText.Bind(TextBlock.TextProperty, InpcBinding(CompiledAvaloniaXaml.XamlIlHelpers.blhs()));
                titleText.FontSize = 13.0;
                titleText.FontWeight = FontWeight.SemiBold;
                titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("TextPrimary"));
                textPanel.Children.Add(titleText);

                TextBlock descriptionText = new TextBlock();
                descriptionText.Bind(TextBlock.TextProperty, InpcBinding(CompiledAvaloniaXaml.XamlIlHelpers.bske()));
                descriptionText.FontSize = 11.5;
                descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("TextSecondary"));
                // Wrapping lets a long description make the row taller instead of running into the
                // button column.
                descriptionText.TextWrapping = TextWrapping.Wrap;
                textPanel.Children.Add(descriptionText);

                StackPanel buttonPanel = new StackPanel();
                Grid.SetColumn(buttonPanel, 1);
                buttonPanel.Orientation = Orientation.Horizontal;
                buttonPanel.Spacing = 8.0;
                buttonPanel.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(buttonPanel);

                Button templateButton = new Button();
                templateButton.Bind(ContentControl.ContentProperty, new TrExtension("ImportWizard.Content_Telecharger_le_modele").ProvideValue(serviceProvider));
                // The command is looked up on the list's view model rather than on the row's item,
                // while the parameter on the next line comes from the item, so one shared command
                // receives a value from this row.
                templateButton.Bind(Button.CommandProperty, ImportViewModelBinding(CompiledAvaloniaXaml.XamlIlHelpers.bskg()));
                templateButton.Bind(Button.CommandParameterProperty, InpcBinding(CompiledAvaloniaXaml.XamlIlHelpers.bskj()));
                templateButton.Bind(Button.BackgroundProperty, templateButton.GetResourceObservable("SurfaceSubtle"));
                templateButton.Bind(Button.ForegroundProperty, templateButton.GetResourceObservable("TextPrimary"));
                templateButton.Bind(Button.BorderBrushProperty, templateButton.GetResourceObservable("BorderStrong"));
                templateButton.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
                templateButton.FontSize = 12.0;
                templateButton.FontWeight = FontWeight.SemiBold;
                templateButton.Padding = new Thickness(12.0, 7.0, 12.0, 7.0);
                templateButton.CornerRadius = new CornerRadius(8.0);
                templateButton.Cursor = new Cursor(StandardCursorType.Hand);
                buttonPanel.Children.Add(templateButton);

                Button importButton = new Button();
                importButton.Bind(ContentControl.ContentProperty, new TrExtension("Settings.Content_Importer").ProvideValue(serviceProvider));
                // Same ancestor lookup as the template button but a different command property;
                // both buttons pass the same parameter property.
                importButton.Bind(Button.CommandProperty, ImportViewModelBinding(CompiledAvaloniaXaml.XamlIlHelpers.bskl()));
                importButton.Bind(Button.CommandParameterProperty, InpcBinding(CompiledAvaloniaXaml.XamlIlHelpers.bskj()));
                importButton.Bind(Button.BackgroundProperty, importButton.GetResourceObservable("AccentPrimary"));
                importButton.Bind(Button.ForegroundProperty, importButton.GetResourceObservable("TextOnAccent"));
                importButton.FontSize = 12.0;
                importButton.FontWeight = FontWeight.Bold;
                importButton.Padding = new Thickness(14.0, 7.0, 14.0, 7.0);
                importButton.CornerRadius = new CornerRadius(8.0);
                importButton.Cursor = new Cursor(StandardCursorType.Hand);
                buttonPanel.Children.Add(importButton);

                return border;
            }

            public static object Build_13(IServiceProvider serviceProvider)
            {
                Border border = new Border();
                // No background or brush is set on this border; besides size, its only appearance
                // input is the ThemeTone.BadgeProperty value bound from the item.
                border.Bind(ThemeTone.BadgeProperty, InpcBinding(CompiledAvaloniaXaml.XamlIlHelpers.blff()));
                border.CornerRadius = new CornerRadius(10.0);
                border.Padding = new Thickness(8.0, 2.0, 8.0, 2.0);
                // Left and centre alignment keep the badge sized to its text instead of stretching
                // across its container.
                border.HorizontalAlignment = HorizontalAlignment.Left;
                border.VerticalAlignment = VerticalAlignment.Center;
                border.Margin = new Thickness(8.0, 0.0, 8.0, 0.0);

                TextBlock textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, InpcBinding(CompiledAvaloniaXaml.XamlIlHelpers.blfh()));
                textBlock.FontSize = 11.0;
                textBlock.FontWeight = FontWeight.SemiBold;
                border.Child = textBlock;

                return border;
            }

            /// <summary>
            /// Builds a one-step path evaluated against the control's own DataContext, read through
            /// an INotifyPropertyChanged accessor so the target updates when the item raises
            /// PropertyChanged for that property.
            /// </summary>
            private static CompiledBinding InpcBinding(IPropertyInfo property)
            {
                return new CompiledBinding(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            private static CompiledBinding ImportViewModelBinding(IPropertyInfo property)
            {
                // Level 0 selects the nearest ItemsControl ancestor. Its DataContext is read as an
                // Avalonia property and cast to DataImportViewModel before the requested property
                // is read, so replacing the list's DataContext re-targets both commands.
                return new CompiledBinding(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(ItemsControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<DataImportViewModel>()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }
        }
    }
}
