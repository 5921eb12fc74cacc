/*
 * Builds the customers grid's cell content in code rather than markup: three static templates, one
 * each for the customer, amount and status columns. Each template ignores its arguments and calls
 * a builder that returns a fresh control tree. The bound values come by path from the row item the
 * host assigns as the cell's DataContext. Theme colours are pulled from resources as observables.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CustomersView : UserControl
    {
        /// <summary>
        /// FuncDataTemplate&lt;object&gt; accepts any item. The lambda discards both the data and
        /// the name scope, so every realised cell gets its own new controls. Being static, these
        /// templates are shared across all CustomersView instances.
        /// </summary>
        private static readonly IDataTemplate CustomerCellTemplate =
            new FuncDataTemplate<object>((_, _) => BuildCustomerCell());

        private static readonly IDataTemplate AmountCellTemplate =
            new FuncDataTemplate<object>((_, _) => BuildAmountCell());

        private static readonly IDataTemplate StatusCellTemplate =
            new FuncDataTemplate<object>((_, _) => BuildStatusCell());

        // Avatar with initials, followed by the customer's name and a secondary line.
        private static Control BuildCustomerCell()
        {
            var initialsText = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            // The path has no explicit source, so it resolves against the inherited DataContext,
            // the row item. The same holds for every Binding in this file.
            initialsText.Bind(TextBlock.TextProperty, new Binding("Initials"));

            // A CornerRadius of 16 is half the 32-pixel size, which makes the border a circle.
            // ClipToBounds keeps the background and initials inside it.
            var avatar = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                ClipToBounds = true,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = initialsText
            };
            // The avatar colour is per row, taken from the item, not from the theme.
            avatar.Bind(Border.BackgroundProperty, new Binding("AvatarBrush"));

            var nameText = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = Avalonia.Media.FontWeight.Bold
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            // GetResourceObservable looks "TextPrimary" up from this control through its
            // ancestors. The foreground therefore follows resource changes such as a theme switch,
            // and resolves once the cell is attached.
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));

            var subtitleText = new TextBlock
            {
                FontSize = 10.5
            };
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            // Like the name, the subtitle gets its foreground from a theme resource,
            // "TextSecondary", instead of a fixed brush.
            subtitleText.Bind(TextBlock.ForegroundProperty, subtitleText.GetResourceObservable("TextSecondary"));

            var textStack = new StackPanel
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Spacing = 1
            };
            textStack.Children.Add(nameText);
            textStack.Children.Add(subtitleText);

            var panel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            panel.Children.Add(avatar);
            panel.Children.Add(textStack);
            return panel;
        }

        // Amount text whose colour comes from the row.
        private static Control BuildAmountCell()
        {
            var amountText = new TextBlock();
            amountText.Bind(TextBlock.TextProperty, new Binding("AmountText"));
            // Unlike the name and subtitle, the amount's foreground is a row property. Each item
            // decides its own colour.
            amountText.Bind(TextBlock.ForegroundProperty, new Binding("AmountBrush"));
            amountText.FontWeight = Avalonia.Media.FontWeight.Bold;
            amountText.FontSize = 12;
            amountText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            return amountText;
        }

        // Status badge tinted through the theme tone.
        private static Control BuildStatusCell()
        {
            var statusText = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));

            // Left alignment stops the badge from stretching across the column, so it stays as
            // wide as its text plus padding.
            var badge = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = statusText
            };
            // No Background is set on the badge. Its styling goes through the
            // ThemeTone.BadgeProperty attached property, bound to the row's StatusTone.
            badge.Bind(ThemeTone.BadgeProperty, new Binding("StatusTone"));
            return badge;
        }
    }
}
