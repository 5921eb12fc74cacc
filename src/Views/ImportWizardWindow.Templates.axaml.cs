/*
 * Builds, in code instead of markup, the controls the import wizard uses as item templates: a
 * column mapping row, a hint line, a status badge and a summary line. Each builder returns a new
 * control whose texts come from bindings, so one builder serves every item and the values resolve
 * against whatever data context that item gets. Colors are bound to theme resources through
 * BindResource instead of being set as fixed brushes. The builders keep no state between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class ImportWizardWindow
    {
        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // Binding to the resource observable instead of doing a single lookup lets the
            // property follow later changes to the resource under key, for example a theme switch.
            control.Bind(property, control.GetResourceObservable(key));
        }

        // Ligne du mapping : colonne source, champ cible, apercu et alerte
        private static Control BuildMappingRowTemplate()
        {
            // Only the bottom edge is 1 thick, so each row is separated from the next by a single
            // line.
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 7, 0, 7)
            };
            BindResource(row, Border.BorderBrushProperty, "BorderSubtle");

            // Star widths split the row 1.1 : 1.2 : 1.3, so a 360 px row gives 110 px to the
            // source column, 120 to the target and 130 to the preview.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.1*,1.2*,1.3*")
            };
            row.Child = grid;

            var sourcePanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(sourcePanel, 0);
            grid.Children.Add(sourcePanel);

            // Wrapping lets a long source header take several lines instead of widening column 0.
            var header = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            header.Bind(TextBlock.TextProperty, new Binding("Header"));
            BindResource(header, TextBlock.ForegroundProperty, "TextPrimary");
            sourcePanel.Children.Add(header);

            var sample = new TextBlock
            {
                FontSize = 10.5
            };
            sample.Bind(TextBlock.TextProperty, new Binding("SampleSummary"));
            // Unlike the header, sample gets no brush here: its look comes from styles that match
            // the hint class.
            sample.Classes.Add("hint");
            sourcePanel.Children.Add(sample);

            var targetCombo = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 34,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(targetCombo, 1);
            targetCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("TargetOptions"));
            // TwoWay writes the user's choice back to SelectedTargetIndex, which is a position in
            // TargetOptions, so both properties must refer to the same list order.
            targetCombo.Bind(ComboBox.SelectedIndexProperty, new Binding("SelectedTargetIndex") { Mode = BindingMode.TwoWay });
            grid.Children.Add(targetCombo);

            var previewPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0)
            };
            Grid.SetColumn(previewPanel, 2);
            grid.Children.Add(previewPanel);

            // The ellipsis keeps long preview values on one line inside column 2.
            var preview = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            preview.Bind(TextBlock.TextProperty, new Binding("PreviewText"));
            BindResource(preview, TextBlock.ForegroundProperty, "TextSecondary");
            previewPanel.Children.Add(preview);

            var missingWarning = new TextBlock
            {
                Text = Tr.T("ImportWizard.Text_Colonne_obligatoire_non_associee"),
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold
            };
            BindResource(missingWarning, TextBlock.ForegroundProperty, "DangerFg");
            // The warning shows under the preview only while IsRequiredMissing is true.
            missingWarning.Bind(Visual.IsVisibleProperty, new Binding("IsRequiredMissing"));
            previewPanel.Children.Add(missingWarning);

            return row;
        }

        // Ligne de texte simple (l'element lui-meme)
        private static Control BuildHintLineTemplate()
        {
            var text = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            // The "." path binds to the data context itself, so each item is shown as its own
            // text.
            text.Bind(TextBlock.TextProperty, new Binding("."));
            BindResource(text, TextBlock.ForegroundProperty, "AccentSoftFg");
            return text;
        }

        // Pastille de statut
        private static Control BuildBadgeTemplate()
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            // The badge look is chosen by the BadgeTone value through ThemeTone.BadgeProperty; the
            // label sets no foreground of its own.
            badge.Bind(ThemeTone.BadgeProperty, new Binding("BadgeTone"));

            var label = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            label.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
            badge.Child = label;

            return badge;
        }

        // Ligne du recapitulatif
        private static Control BuildSummaryLineTemplate()
        {
            var text = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 6, 10, 6)
            };
            // Only the Message property of each summary item is shown.
            text.Bind(TextBlock.TextProperty, new Binding("Message"));
            BindResource(text, TextBlock.ForegroundProperty, "TextPrimary");
            return text;
        }
    }
}
