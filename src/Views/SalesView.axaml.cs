/*
 * Builds the cell contents for the sales table in code: a status badge, a customer name with an
 * optional detail line, a right-aligned total, and payment badges. Each factory creates a new
 * control tree on every call, so no two cells share an instance. The bindings give only a path and
 * no source, so they resolve against the DataContext of whatever row the control is placed in.
 * Text colours come from the TextPrimary and TextSecondary resource lookups rather than fixed
 * brushes.
 */
using Avalonia.Controls;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Stateless factories; a caller that reuses one returned control in two cells would be placing
    /// the same visual in two parents, so call the method once per cell.
    /// </summary>
    private static class CellTemplates
    {
        public static Control StatusBadge()
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(6, 0, 6, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The badge tone comes from ThemeTone.BadgeProperty bound to the row's StatusTone, so
            // this border sets no Background of its own.
            border.Bind(ThemeTone.BadgeProperty, new Binding("StatusTone"));

            var text = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold
            };
            text.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
            border.Child = text;

            return border;
        }

        /// <summary>
        /// Stacks the customer name over a smaller second line, with a margin of 8 on each side.
        /// </summary>
        public static Control CustomerCell()
        {
            var panel = new StackPanel
            {
                Spacing = 1,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var name = new TextBlock { FontSize = 12 };
            name.Bind(TextBlock.TextProperty, new Binding("CustomerName"));
            // The foreground follows the resource observable, so the text recolours when the
            // TextPrimary resource changes, for example after a theme switch.
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimary"));
            panel.Children.Add(name);

            var detail = new TextBlock { FontSize = 10.5 };
            detail.Bind(TextBlock.TextProperty, new Binding("CustomerDetail"));
            detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextSecondary"));
            // The detail line is shown only while HasCustomerDetail is true, so a row without
            // detail shows just the name.
            detail.Bind(Visual.IsVisibleProperty, new Binding("HasCustomerDetail"));
            panel.Children.Add(detail);

            return panel;
        }

        /// <summary>
        /// The right margin of 12 is larger than the left margin of 8, so the right-aligned total
        /// stays clear of the column edge.
        /// </summary>
        public static Control TotalCell()
        {
            var text = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 12, 0)
            };
            text.Bind(TextBlock.TextProperty, new Binding("TotalDisplay"));
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextPrimary"));

            return text;
        }

        /// <summary>
        /// Lays out a payment badge followed by an optional extra badge side by side, with 5 units
        /// of spacing between them.
        /// </summary>
        public static Control PaymentBadges()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var paymentBadge = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            // As in the status badge, the colouring is driven by the bound PaymentTone through
            // ThemeTone.BadgeProperty.
            paymentBadge.Bind(ThemeTone.BadgeProperty, new Binding("PaymentTone"));
            var paymentText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            paymentText.Bind(TextBlock.TextProperty, new Binding("PaymentLabel"));
            paymentBadge.Child = paymentText;
            panel.Children.Add(paymentBadge);

            var extraBadge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            extraBadge.Bind(ThemeTone.BadgeProperty, new Binding("ExtraTone"));
            // The extra badge is hidden when HasExtra is false, so a row then shows only the
            // payment badge.
            extraBadge.Bind(Visual.IsVisibleProperty, new Binding("HasExtra"));
            var extraText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            extraText.Bind(TextBlock.TextProperty, new Binding("ExtraLabel"));
            extraBadge.Child = extraText;
            panel.Children.Add(extraBadge);

            return panel;
        }
    }
}
