/*
 * Builds the Avalonia row and cell templates for the go-live wizard window in code, along with two
 * value converters for its status text. Each template creates fresh controls and binds them to
 * properties of the row item it is shown for: Label, Hint, Value, Note, Name or Description.
 * Editing state and the edit/delete commands come instead from the DataContext of the nearest
 * ancestor Window, through WindowBinding, so every row follows one shared CanEdit flag. The
 * converters are one-way: they map a boolean to badge or delivered text, and their ConvertBack
 * leaves the source unchanged.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// 🚀 Assistant "Go-Live v8.9" — point de contrôle d'entrée en production.
    /// Récap aux données réelles avant de passer définitivement de la Démo à la Prod :
    /// bascule atomique des préférences + sauvegarde Pré-Prod immuable.
    /// </summary>
    public partial class GoLiveWizardWindow : Window
    {
        /// <summary>Modèles d'affichage des lignes de l'assistant.</summary>
        internal static class ItemTemplates
        {
            /// <summary>Liaison vers une propriété du GoLiveWizardViewModel de la fenêtre parente.</summary>
            private static Binding WindowBinding(string path) => new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            };

            /// <summary>Ligne de saisie : libellé, aide, valeur modifiable et remarque.</summary>
            public static IDataTemplate CreateInputRowTemplate() => new FuncDataTemplate<object>((_, _) =>
            {
                var grid = new Grid
                {
                    Margin = new Thickness(0, 5, 0, 5)
                };
                // Four columns: the label takes whatever width remains after the fixed 110, 220
                // and 180 pixel columns. In a 700 px wide grid, for example, the label gets 700 -
                // 510 = 190 px and wraps inside it.
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)));
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(220, GridUnitType.Pixel)));
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(180, GridUnitType.Pixel)));

                var label = new TextBlock
                {
                    FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(label, 0);
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                // Foreground comes from a resource observable rather than a fixed brush, so it
                // updates whenever the TextPrimary resource changes.
                label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextPrimary"));
                grid.Children.Add(label);

                var hint = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(hint, 1);
                hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
                hint.Classes.Add("hint");
                grid.Children.Add(hint);

                var input = new TextBox
                {
                    PlaceholderText = "0",
                    Height = 34,
                    HorizontalContentAlignment = HorizontalAlignment.Right,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    CornerRadius = new CornerRadius(6)
                };
                Grid.SetColumn(input, 2);
                // TwoWay makes typed text flow back to the item's Value; the placeholder "0" only
                // shows while the box is empty and is never written to the item.
                input.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
                // Enablement is read from the window's DataContext, not from the row item, so all
                // rows lock and unlock together. The same CanEdit flag hides the action buttons.
                input.Bind(InputElement.IsEnabledProperty, WindowBinding("CanEdit"));
                grid.Children.Add(input);

                var note = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                };
                Grid.SetColumn(note, 3);
                note.Bind(TextBlock.TextProperty, new Binding("Note"));
                note.Classes.Add("hint");
                grid.Children.Add(note);

                return grid;
            });

            /// <summary>Cellule texte affichant le nom.</summary>
            public static IDataTemplate CreateNameTemplate() => new FuncDataTemplate<object>((_, _) =>
            {
                var text = new TextBlock();
                // Binds to Name on the row item, so this cell only shows text for items that
                // expose such a property.
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            });

            /// <summary>Boutons Modifier / Supprimer, visibles seulement quand la saisie est possible.</summary>
            public static IDataTemplate CreateActionsTemplate() => new FuncDataTemplate<object>((_, _) =>
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                // The whole panel is hidden rather than each button being disabled, so rows show
                // no actions at all while CanEdit is false.
                panel.Bind(Visual.IsVisibleProperty, WindowBinding("CanEdit"));

                // The button caption is looked up once through Tr.L when the template builds the
                // control.
                var edit = new Button
                {
                    Content = Tr.L("Common.Edit")
                };
                edit.Classes.Add("link");
                // The command is resolved from the window's DataContext, because the row item
                // itself does not carry the command.
                edit.Bind(Button.CommandProperty, WindowBinding("EditCommand"));
                // An empty Binding passes the row item itself as the command parameter, which
                // tells the shared EditCommand which row to act on.
                edit.Bind(Button.CommandParameterProperty, new Binding());
                panel.Children.Add(edit);

                var delete = new Button
                {
                    Content = Tr.L("Common.Delete")
                };
                delete.Classes.Add("link");
                // Delete keeps the link style but takes its colour from the DangerFg resource,
                // which also updates live when that resource changes.
                delete.Bind(TemplatedControl.ForegroundProperty, delete.GetResourceObservable("DangerFg"));
                delete.Bind(Button.CommandProperty, WindowBinding("DeleteCommand"));
                // As with edit, the row item becomes the parameter of the shared DeleteCommand.
                delete.Bind(Button.CommandParameterProperty, new Binding());
                panel.Children.Add(delete);

                return panel;
            });

            /// <summary>Cellule texte affichant la description.</summary>
            public static IDataTemplate CreateDescriptionTemplate() => new FuncDataTemplate<object>((_, _) =>
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Description"));
                return text;
            });
        }
    }

    /// <summary>
    /// Badge "BLOQUANT"/"OK" selon IsBlocking.
    /// </summary>
    public class GoLiveSevLabelConverter : IValueConverter
    {
        /// <summary>
        /// The pattern value is true matches only a boxed boolean true. False, null or any other
        /// type all produce the OK badge.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? "● BLOQUANT" : "● OK";

        /// <summary>
        /// DoNothing tells the binding engine to skip the update, so the badge can never write back
        /// to IsBlocking.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }

    /// <summary>Texte "LIVRÉ DÉFINITIVEMENT" pour l'état final de la feuille de route.</summary>
    public class GoLiveDeliveredTextConverter : IValueConverter
    {
        /// <summary>
        /// True yields the localized delivered text. Any other value returns the converter
        /// parameter when it is a string, and null otherwise, which lets the caller's XAML supply
        /// the text for the not-yet-delivered state.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? Tr.L("GoLiveWizard.Delivered") : parameter as string;

        /// <summary>
        /// One-way only: the reverse direction leaves the bound source unchanged.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }
}
