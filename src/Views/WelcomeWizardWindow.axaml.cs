/*
 * Builds in code the item visuals for the welcome wizard's lists instead of declaring them in
 * markup. The constructor loads the window's markup, then gives the step list a wrapping
 * horizontal panel and gives the step list, the date-format combo box and both action lists an
 * item template. Each template factory ignores its arguments and returns a fresh control tree for
 * every item. That tree binds its properties against the item it is shown for, and it takes
 * colours from theme resources where it does not bind them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class WelcomeWizardWindow : Window
{
    public WelcomeWizardWindow()
    {
        // This call must come first: it creates the named controls such as StepsList, and the
        // template assignments below need them to exist.
        InitializeComponent();
        // Les pastilles d'étape, les formats de date et les conseils prennent les gabarits ci-dessous.
        StepsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ItemTemplates.BuildStepsPanel());
        StepsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => ItemTemplates.BuildStepItem());
        DateFormatComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => ItemTemplates.BuildDateFormatItem());
        AdvisedActionsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => ItemTemplates.BuildNoteItem());
        FinalActionsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => ItemTemplates.BuildNoteItem());
    }

    private static class ItemTemplates
    {
        public static Control BuildStepsPanel()
        {
            var panel = new WrapPanel();
            // The orientation is set at template priority, so a local value set later on the panel
            // takes precedence over it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static Control BuildStepItem()
        {
            var root = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d,
                Margin = new Thickness(0d, 0d, 16d, 4d)
            };

            // The corner radius of 12 is half of the 24 width and height, so the badge draws as a
            // circle.
            var badge = new Border
            {
                Width = 24d,
                Height = 24d,
                CornerRadius = new CornerRadius(12d, 12d, 12d, 12d)
            };
            // Step items must expose Background, Number, Foreground, Title and TitleColor, because
            // these bindings read those paths from the item.
            badge.Bind(Border.BackgroundProperty, new Binding("Background"));

            var number = new TextBlock
            {
                FontSize = 11.5d,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            number.Bind(TextBlock.TextProperty, new Binding("Number"));
            number.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
            badge.Child = number;
            root.Children.Add(badge);

            var title = new TextBlock
            {
                FontSize = 12.5d,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.ForegroundProperty, new Binding("TitleColor"));
            root.Children.Add(title);

            return root;
        }

        public static Control BuildDateFormatItem()
        {
            var text = new TextBlock();
            // The binding has no path, so the converter gets the whole date-format item and turns
            // it into the label that is shown.
            text.Bind(TextBlock.TextProperty, new Binding { Converter = Converters.DateFormatLabel });
            return text;
        }

        public static Control BuildDiskItem()
        {
            var root = new StackPanel
            {
                Spacing = 3d,
                Margin = new Thickness(4d, 6d, 4d, 6d)
            };

            var manufacturer = new TextBlock
            {
                FontSize = 14d,
                FontWeight = FontWeight.Bold
            };
            manufacturer.Bind(TextBlock.TextProperty, new Binding("NexusDiskManufacturer"));
            // The colour follows the TextPrimary resource as an observable, so the brush updates
            // when that resource changes.
            manufacturer.Bind(TextBlock.ForegroundProperty, manufacturer.GetResourceObservable("TextPrimary"));
            root.Children.Add(manufacturer);

            var serial = new TextBlock
            {
                FontSize = 12d,
                TextWrapping = TextWrapping.Wrap
            };
            serial.Bind(TextBlock.TextProperty, new Binding("NexusDiskSerial"));
            serial.Bind(TextBlock.ForegroundProperty, serial.GetResourceObservable("TextSecondary"));
            root.Children.Add(serial);

            return root;
        }

        public static Control BuildNoteItem()
        {
            // The 7-pixel bottom margin spaces out consecutive notes, and wrapping keeps long
            // notes inside the list's width.
            var text = new TextBlock
            {
                FontSize = 13d,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0d, 0d, 0d, 7d)
            };
            // This empty binding shows the item itself as the text, so each note item is displayed
            // as it stands.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));
            return text;
        }
    }
}
