/*
 * Builds in code the small controls used as row templates in the wizard's lists: edit and delete
 * actions, an item's text, a lone remove button and a label/value summary row. Each builder
 * receives the service provider so TrExtension can supply localized captions. Buttons reach
 * commands on the window's DataContext through an ancestor binding, while their command parameter
 * and the texts bind to the row's own item. Editing controls show or hide with CanEdit on the
 * window's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using System;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class GoLiveWizardWindow : Window
    {
        // Binding vers le DataContext (GoLiveWizardViewModel) de la fenêtre parente
        private static Binding WizardBinding(string path)
        {
            // Adding the "DataContext." prefix and searching up for the nearest Window lets a
            // control inside a list template reach the wizard's DataContext instead of its own
            // item.
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            };
        }

        // Actions Modifier / Supprimer d'une ligne
        private static Control BuildEntryActions(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // Binding visibility on the panel hides both buttons together when CanEdit is false.
            panel.Bind(Visual.IsVisibleProperty, WizardBinding("CanEdit"));

            var editButton = new Button();
            panel.Children.Add(editButton);
            editButton.Classes.Add("link");
            editButton.Bind(ContentControl.ContentProperty, new TrExtension("Common.Edit").ProvideValue(serviceProvider));
            editButton.Bind(Button.CommandProperty, WizardBinding("EditEntryCommand"));
            // An empty Binding passes the row's own DataContext, so the command receives the item
            // this row displays.
            editButton.Bind(Button.CommandParameterProperty, new Binding());

            var deleteButton = new Button();
            panel.Children.Add(deleteButton);
            deleteButton.Classes.Add("link");
            deleteButton.Bind(ContentControl.ContentProperty, new TrExtension("Common.Delete").ProvideValue(serviceProvider));
            // GetResourceObservable keeps the foreground tied to the DangerFg resource, so it
            // follows later changes to that resource.
            deleteButton.Bind(TemplatedControl.ForegroundProperty, deleteButton.GetResourceObservable("DangerFg"));
            deleteButton.Bind(Button.CommandProperty, WizardBinding("DeleteEntryCommand"));
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());

            return panel;
        }

        // Texte d'un élément
        private static Control BuildItemText(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            // DisplayText is read from the item bound to this row, not from the wizard.
            text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
            return text;
        }

        // Bouton Supprimer seul
        private static Control BuildRemoveButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("link");
            button.Bind(ContentControl.ContentProperty, new TrExtension("Common.Delete").ProvideValue(serviceProvider));
            button.Bind(TemplatedControl.ForegroundProperty, button.GetResourceObservable("DangerFg"));
            // With no wrapping panel, visibility is bound directly on the button.
            button.Bind(Visual.IsVisibleProperty, WizardBinding("CanEdit"));
            button.Bind(Button.CommandProperty, WizardBinding("RemoveEntryCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        // Ligne libellé / valeur du récapitulatif
        private static Control BuildSummaryRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var label = new TextBlock();
            grid.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.FontSize = 12;
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondary"));
            label.TextWrapping = TextWrapping.Wrap;

            var value = new TextBlock();
            grid.Children.Add(value);
            // The value goes in the Auto column; the label stays in column 0 by default.
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.FontSize = 12;
            value.FontWeight = FontWeight.SemiBold;
            value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("TextPrimary"));
            // The left margin keeps a 10-pixel gap between the label and the value.
            value.Margin = new Thickness(10, 0, 0, 0);

            return grid;
        }
    }
}
