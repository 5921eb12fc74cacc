/*
 * Builds a list row in code: a padded border holding a two-column header and three stacked text
 * lines, each bound to a property of the row's data context. Build_7 creates and arranges the
 * controls. BindProperty attaches one-property compiled bindings that refresh when the source
 * raises PropertyChanged. BindResource ties each foreground colour to a named resource so it
 * follows resource changes. The returned Border is the row's root element.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class WarehousesWindow : Window
{
    private partial class XamlClosure_88
    {
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var border = new Border();
            border.Classes.Add("line-row");
            border.Padding = new Thickness(14, 10, 14, 10);

            var stackPanel = new StackPanel();
            border.Child = stackPanel;
            stackPanel.Spacing = 3;

            var headerGrid = new Grid();
            stackPanel.Children.Add(headerGrid);
            // The "*" column gives the title all remaining width, while "Auto" sizes the side text
            // to its content, keeping it right-aligned beside the title.
            headerGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");

            var titleText = new TextBlock();
            headerGrid.Children.Add(titleText);
            BindProperty(titleText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.bvqc());
            titleText.FontSize = 12.5;
            titleText.FontWeight = FontWeight.SemiBold;
            BindResource(titleText, TextBlock.ForegroundProperty, "AccentPrimary");

            var sideText = new TextBlock();
            headerGrid.Children.Add(sideText);
            // Without this the side text would default to column 0 and overlap the title.
            Grid.SetColumn(sideText, 1);
            BindProperty(sideText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.bvqf());
            sideText.FontSize = 11;
            BindResource(sideText, TextBlock.ForegroundProperty, "TextMuted");

            var primaryText = new TextBlock();
            stackPanel.Children.Add(primaryText);
            BindProperty(primaryText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.bvqi());
            primaryText.FontSize = 12.0;
            BindResource(primaryText, TextBlock.ForegroundProperty, "TextPrimary");
            // Long values stay on a single line and end in an ellipsis instead of growing the
            // row's height.
            primaryText.TextTrimming = TextTrimming.CharacterEllipsis;

            var secondaryText = new TextBlock();
            stackPanel.Children.Add(secondaryText);
            BindProperty(secondaryText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.bvql());
            secondaryText.FontSize = 11;
            BindResource(secondaryText, TextBlock.ForegroundProperty, "TextSecondary");
            secondaryText.TextTrimming = TextTrimming.CharacterEllipsis;

            var noteText = new TextBlock();
            stackPanel.Children.Add(noteText);
            BindProperty(noteText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.bvqo());
            // Visibility has its own binding, so the note line can be hidden and give up its space
            // in the stack.
            BindProperty(noteText, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.bvqq());
            noteText.FontSize = 11.0;
            noteText.FontStyle = FontStyle.Italic;
            BindResource(noteText, TextBlock.ForegroundProperty, "TextMuted");
            // Unlike the lines above, the note wraps, so a long note makes the row taller.
            noteText.TextWrapping = TextWrapping.Wrap;

            return border;
        }

        private static void BindProperty(AvaloniaObject target, AvaloniaProperty property, IPropertyInfo propertyInfo)
        {
            // The path has a single property step read through the INotifyPropertyChanged
            // accessor.
            var path = new CompiledBindingPathBuilder()
                .Property(propertyInfo, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            target.Bind(property, new CompiledBinding(path));
        }

        private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
        {
            // The observable supplies the resource's current value and a new one whenever the
            // resource changes.
            target.Bind(property, target.GetResourceObservable(resourceKey));
        }
    }
}
