/*
 * Builds the right-click action menu for a row of the miscellaneous operations grid, along with
 * the cell controls that grid draws in code. Each menu item runs a view-model command and passes
 * it the clicked row. The cell builders bind by name to the row's data context (IsSelected,
 * StatusGlyph, StatusForeground, StatusBackground, StatusTooltip, StatusText, Title, Subtitle), so
 * the row object must expose those members. The page-select button instead reads its command from
 * the nearest UserControl's data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.MiscOperations;

namespace Mon_Gestionnaire_Pro.Views;

public partial class MiscOperationsView : UserControl
{
    // ================================================================
    // Menu contextuel d'une ligne du DataGrid Divers
    // ================================================================
    private void OpenMiscActionMenu(Control target, MiscOperationRow row)
    {
        // A new flyout is built on each call, so items are never shared between rows.
        var menu = new Avalonia.Controls.MenuFlyout();
        // Each item captures the row through its action, and clicking runs that action; every item
        // below uses the default enabled value.
        void AddItem(string header, Action action, bool enabled = true)
        {
            var item = new Avalonia.Controls.MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        // Execute receives the row directly, so any check on whether the action applies must live
        // inside the command.
        AddItem("👁  Afficher", () => _vm.ViewCommand.Execute(row));
        AddItem("✏️  Modifier", () => _vm.EditCommand.Execute(row));
        AddItem("📄  Dupliquer", () => _vm.DuplicateCommand.Execute(row));
        AddItem("🖨  Imprimer le bon", () => _vm.PrintVoucherCommand.Execute(row));
        AddItem("⛔  Annuler l'opération", () => _vm.CancelOperationCommand.Execute(row));
        AddItem("🗑  Supprimer le brouillon", () => _vm.DeleteDraftCommand.Execute(row));

        // The flyout opens anchored to the control passed in as the target.
        menu.ShowAt(target);
    }

    // ================================================================
    // Modèles de cellules de la grille Divers
    // ================================================================
    private static Control BuildSelectPageButton(IServiceProvider serviceProvider)
    {
        var button = new Button
        {
            Content = "☐",
            Padding = new Thickness(2, 2, 2, 2),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The tooltip text comes from the translation markup extension, which needs the supplied
        // service provider to resolve; that is why this builder takes one.
        button.Bind(ToolTip.TipProperty,
            new TrExtension("MiscOperations.Tip_Selectionner_la_page").ProvideValue(serviceProvider));
        // Instead of the button's own data context, the binding walks up to the nearest
        // UserControl ancestor and reads SelectPageCommand from that control's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectPageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        return button;
    }

    private static Control BuildSelectionCheckBox()
    {
        var checkBox = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Two-way, so ticking the box writes back to the row's IsSelected, and changes to
        // IsSelected update the box.
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        return checkBox;
    }

    private static Control BuildStatusCell()
    {
        var badgeText = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("StatusGlyph"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("StatusForeground"));

        // A 22 by 22 border with a corner radius of 11, half the side, draws the badge as a
        // circle.
        var badge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11, 11, 11, 11),
            Child = badgeText,
        };
        // Background and tooltip come from the row, so each status can colour and explain its own
        // badge.
        badge.Bind(Border.BackgroundProperty, new Binding("StatusBackground"));
        badge.Bind(ToolTip.TipProperty, new Binding("StatusTooltip"));

        var label = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        // The colour follows the TextSecondary resource as an observable, so a theme change
        // updates it without rebuilding the cell.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondary"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0),
        };
        panel.Children.Add(badge);
        panel.Children.Add(label);
        return panel;
    }

    private static Control BuildTitleCell()
    {
        // Title and subtitle are both cut with an ellipsis when the column is too narrow, keeping
        // the cell at two lines.
        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // TextPrimary sets the title apart from the TextSecondary subtitle below it.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));

        var subtitle = new TextBlock
        {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("TextSecondary"));

        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0),
            Spacing = 1,
        };
        panel.Children.Add(title);
        panel.Children.Add(subtitle);
        return panel;
    }
}
