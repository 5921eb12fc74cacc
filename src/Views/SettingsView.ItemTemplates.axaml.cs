/*
 * Defines two item templates as static fields: one renders each item as a flat, left-aligned
 * button showing its Name that sends the item to the enclosing UserControl's SelectItemCommand,
 * the other shows the item through the DateFormatLabel converter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SettingsView : UserControl
{
    public static readonly FuncDataTemplate<object> ItemButtonTemplate = new((_, _) =>
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 12,
            Padding = new Thickness(8, 6, 8, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // The command is looked up on the nearest UserControl ancestor's DataContext, because the
        // button's own DataContext is the item itself.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectItemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A binding with no path passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Binding to the resource observable updates the foreground whenever the TextPrimary
        // resource changes.
        button.Bind(Button.ForegroundProperty, button.GetResourceObservable("TextPrimary"));
        return button;
    });

    public static readonly FuncDataTemplate<object> DateFormatTemplate = new((_, _) =>
    {
        var text = new TextBlock();
        // With no path, the converter receives the whole item.
        text.Bind(TextBlock.TextProperty, new Binding { Converter = Converters.DateFormatLabel });
        return text;
    });
}
