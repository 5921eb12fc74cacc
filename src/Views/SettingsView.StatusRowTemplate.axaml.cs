/*
 * Builds the visual tree for one status row in code: a rounded card whose three-column grid holds
 * a code badge, a stack of title, description and warning text, and a status badge. Every shown
 * value comes from a binding by property name (Code, Title, Description, Warning, Status, Tone),
 * so the tree shows no text until a data context carrying those properties reaches it. Colours
 * come from named resources rather than fixed brushes, and both badges share the same Tone
 * binding.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SettingsView : UserControl
    {
        private partial class StatusRowTemplateBuilders
        {
            /// <summary>
            /// Each call creates a new set of controls, none shared between calls, and hands back
            /// only the outer border as the root.
            /// </summary>
            public static object BuildStatusRow(global::System.IServiceProvider serviceProvider)
            {
                Border border = new Border
                {
                    BorderThickness = new Avalonia.Thickness(1, 1, 1, 1),
                    CornerRadius = new Avalonia.CornerRadius(8.0, 8.0, 8.0, 8.0),
                    Padding = new Avalonia.Thickness(12, 10, 12, 10),
                    Margin = new Avalonia.Thickness(0, 0, 0, 6)
                };
                // A resource observable resolves the key from the control's place in the tree and
                // pushes a new brush whenever that resource changes, so the card follows theme
                // switches without rebuilding.
                border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceSubtle"));
                border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtle"));

                Grid grid = new Grid();
                ColumnDefinitions columns = new ColumnDefinitions();
                // Auto, Star, Auto means the badges take only their content width and the text
                // stack gets the rest; for a 400-wide row the padding and borders leave 374, so
                // with a 40-wide code badge plus its 10 right margin and a 60-wide status badge
                // the middle column gets 264.
                columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
                columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
                grid.ColumnDefinitions = columns;
                border.Child = grid;

                Border codeBadge = new Border
                {
                    CornerRadius = new Avalonia.CornerRadius(6.0, 6.0, 6.0, 6.0),
                    Padding = new Avalonia.Thickness(6, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 0, 10, 0)
                };
                Grid.SetColumn(codeBadge, 0);
                // The same Tone value feeds the status badge's attached property below, so both
                // badges switch together.
                codeBadge.Bind(ThemeTone.BadgeProperty, new Binding("Tone"));
                TextBlock codeText = new TextBlock
                {
                    FontWeight = FontWeight.Bold,
                    FontSize = 12.0
                };
                // A binding with no explicit source resolves against the inherited DataContext, so
                // the row's item must expose Code.
                codeText.Bind(TextBlock.TextProperty, new Binding("Code"));
                codeBadge.Child = codeText;
                grid.Children.Add(codeBadge);

                StackPanel stackPanel = new StackPanel
                {
                    Spacing = 2.0
                };
                Grid.SetColumn(stackPanel, 1);
                grid.Children.Add(stackPanel);

                TextBlock titleText = new TextBlock
                {
                    FontSize = 12.0,
                    FontWeight = FontWeight.Bold
                };
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("TextPrimary"));
                stackPanel.Children.Add(titleText);

                TextBlock descriptionText = new TextBlock
                {
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap
                };
                descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
                descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("TextSecondary"));
                stackPanel.Children.Add(descriptionText);

                TextBlock warningText = new TextBlock
                {
                    FontSize = 11.0,
                    FontWeight = FontWeight.Medium,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(0, 2, 0, 0)
                };
                warningText.Bind(TextBlock.TextProperty, new Binding("Warning"));
                warningText.Bind(TextBlock.ForegroundProperty, warningText.GetResourceObservable("WarningFg"));
                // Visibility reuses the Warning path through IsNotNullOrEmpty, so a null or empty
                // warning hides the block, and a hidden control takes no layout space, which also
                // drops its 2-pixel top margin.
                warningText.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("Warning")
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                });
                stackPanel.Children.Add(warningText);

                Border statusBadge = new Border
                {
                    CornerRadius = new Avalonia.CornerRadius(10.0, 10.0, 10.0, 10.0),
                    Padding = new Avalonia.Thickness(8, 2, 8, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // No margin is needed here because the Star column absorbs all slack, pushing this
                // badge to the right edge of the padding.
                Grid.SetColumn(statusBadge, 2);
                statusBadge.Bind(ThemeTone.BadgeProperty, new Binding("Tone"));
                TextBlock statusText = new TextBlock
                {
                    FontSize = 10.5,
                    FontWeight = FontWeight.Bold
                };
                statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
                statusBadge.Child = statusText;
                grid.Children.Add(statusBadge);

                return border;
            }
        }
    }
}
