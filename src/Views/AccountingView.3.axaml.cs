/*
 * Builds in code the card that shows one accounting entry: a header row with an expand toggle, the
 * journal, piece number and status, the entry number, the balance and the action buttons, followed
 * by a details section that lists the entry lines when expanded. Plain binding paths such as
 * IsExpanded and CurrentEcriture.* resolve against the data context the card receives, while the
 * commands come from the enclosing UserControl's view model through ViewModelBinding, with
 * CurrentEcriture passed as the parameter. Brushes come from BindResource and visible text from
 * Translate. Build_4 hands the same serviceProvider down to every translation and to the line
 * template.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class AccountingView : UserControl
    {
        private partial class XamlClosure_5
        {
            /// <summary>
            /// Returns a new, unshared control tree on each call, so each entry gets its own
            /// controls and bindings; the serviceProvider must be able to serve TrExtension, since
            /// every translated label depends on it.
            /// </summary>
            public static object Build_4(IServiceProvider serviceProvider)
            {
                // The 4-pixel top and bottom margins space consecutive cards apart; the background
                // and border brush are attached just below rather than set here.
                var root = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(0, 4, 0, 4),
                    BorderThickness = new Thickness(1)
                };
                BindResource(root, Border.BackgroundProperty, "SurfaceCard");
                BindResource(root, Border.BorderBrushProperty, "BorderSubtle");

                // The vertical body stacks the header above the details, so the details appear
                // directly under the header when they become visible.
                var body = new StackPanel();
                root.Child = body;

                // Entry header
                var header = new Border
                {
                    Padding = new Thickness(14, 10, 14, 10),
                    CornerRadius = new CornerRadius(8)
                };
                BindResource(header, Border.BackgroundProperty, "SurfaceSubtle");
                body.Children.Add(header);

                // Eight columns: 0 toggle, 1 journal at a fixed 96 pixels, 2 piece number, 3
                // status badge, 4 entry number and piece (the only star column, which takes or
                // gives up leftover width), 5 balance, 6 balance badge, 7 actions. Any column
                // added or removed shifts every Grid.SetColumn index below.
                var headerGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,96,Auto,Auto,*,Auto,Auto,Auto")
                };
                header.Child = headerGrid;

                var expandToggle = new ToggleButton
                {
                    Content = "▶",
                    FontSize = 10,
                    Padding = new Thickness(4, 2, 4, 2),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(expandToggle, 0);
                // TwoWay lets a click write IsExpanded back to the bound item; the details border
                // is bound to the same property, so the toggle and the details visibility stay in
                // step.
                expandToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
                headerGrid.Children.Add(expandToggle);

                var journalPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(journalPanel, 1);
                headerGrid.Children.Add(journalPanel);

                // Unlike the brushes, the geometry is read only once, when the card is built. If
                // Application.Current is null or the resource is not a Geometry, the as-cast
                // leaves Data null and the icon draws nothing.
                var lockIcon = new Path
                {
                    Data = Application.Current?.FindResource("IconLock") as Geometry,
                    Width = 11,
                    Height = 11,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                BindResource(lockIcon, Shape.FillProperty, "IconMuted");
                lockIcon.Bind(ToolTip.TipProperty, Translate("Common.Tip_Periode_verrouillee", serviceProvider));
                // The lock shows only while the entry is view-only; the same flag, negated,
                // disables the reverse button further down.
                lockIcon.Bind(Visual.IsVisibleProperty, new Binding("CurrentEcriture.IsViewOnly"));
                journalPanel.Children.Add(lockIcon);

                var journalName = new TextBlock
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                journalName.Bind(TextBlock.TextProperty, new Binding("CurrentEcriture.CurrentJournalName"));
                BindResource(journalName, TextBlock.ForegroundProperty, "TextSecondary");
                journalPanel.Children.Add(journalName);

                // This sits in an Auto column, so MinWidth sets a floor on the column width that
                // keeps the following columns at the same position across cards whose piece
                // numbers have different lengths.
                var pieceNumber = new TextBlock
                {
                    MinWidth = 156,
                    Margin = new Thickness(0, 0, 10, 0),
                    TextWrapping = TextWrapping.NoWrap,
                    FontSize = 12.5,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(pieceNumber, 2);
                pieceNumber.Bind(TextBlock.TextProperty, new Binding("CurrentEcriture.CurrentPieceNumber"));
                // The tooltip repeats the piece number so the full value stays readable from the
                // tooltip as well.
                pieceNumber.Bind(ToolTip.TipProperty, new Binding("CurrentEcriture.CurrentPieceNumber"));
                BindResource(pieceNumber, TextBlock.ForegroundProperty, "TextPrimary");
                headerGrid.Children.Add(pieceNumber);

                var statusBadge = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2),
                    MinWidth = 34,
                    Margin = new Thickness(0, 0, 10, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(statusBadge, 3);
                // Both the status badge and the balance badge take their look from the
                // ThemeTone.BadgeProperty attached property, driven by a tone value on the entry
                // instead of a fixed brush.
                statusBadge.Bind(ThemeTone.BadgeProperty, new Binding("CurrentEcriture.CurrentPieceStatusTone"));
                headerGrid.Children.Add(statusBadge);

                var statusText = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                statusText.Bind(TextBlock.TextProperty, new Binding("CurrentEcriture.CurrentPieceStatus"));
                statusBadge.Child = statusText;

                var entryPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                Grid.SetColumn(entryPanel, 4);
                headerGrid.Children.Add(entryPanel);

                // Ellipsis trimming matters here because this text lives in the star column, which
                // is the one that shrinks when the card is narrow.
                var entryNumber = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 12.5,
                    FontWeight = FontWeight.Medium
                };
                entryNumber.Bind(TextBlock.TextProperty, new Binding("CurrentEcriture.Numero"));
                entryNumber.Bind(ToolTip.TipProperty, new Binding("CurrentEcriture.Numero"));
                BindResource(entryNumber, TextBlock.ForegroundProperty, "TextPrimary");
                entryPanel.Children.Add(entryNumber);

                var entryPiece = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 11
                };
                // StringFormat wraps the raw value, so a PieceNumero of "P-12" displays as "Pièce
                // : P-12"; the tooltip uses the same format so both read identically.
                entryPiece.Bind(TextBlock.TextProperty, new Binding("CurrentEcriture.PieceNumero") { StringFormat = "Pièce : {0}" });
                entryPiece.Bind(ToolTip.TipProperty, new Binding("CurrentEcriture.PieceNumero") { StringFormat = "Pièce : {0}" });
                BindResource(entryPiece, TextBlock.ForegroundProperty, "TextMuted");
                entryPanel.Children.Add(entryPiece);

                var balance = new TextBlock
                {
                    MinWidth = 112,
                    TextWrapping = TextWrapping.NoWrap,
                    FontSize = 13,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                Grid.SetColumn(balance, 5);
                // The balance is shown exactly as the property returns it; no StringFormat is
                // applied here, so any number formatting has to come from CurrentPieceBalance
                // itself.
                balance.Bind(TextBlock.TextProperty, new Binding("CurrentEcriture.CurrentPieceBalance"));
                BindResource(balance, TextBlock.ForegroundProperty, "TextPrimary");
                headerGrid.Children.Add(balance);

                var balanceBadge = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 3, 8, 3),
                    MinWidth = 116,
                    Margin = new Thickness(0, 0, 10, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(balanceBadge, 6);
                balanceBadge.Bind(ThemeTone.BadgeProperty, new Binding("CurrentEcriture.CurrentPieceBalanceTone"));
                // The badge tooltip repeats the balance status shown inside it.
                balanceBadge.Bind(ToolTip.TipProperty, new Binding("CurrentEcriture.CurrentPieceBalanceStatus"));
                headerGrid.Children.Add(balanceBadge);

                var balanceStatus = new TextBlock
                {
                    TextWrapping = TextWrapping.NoWrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 10.5,
                    FontWeight = FontWeight.SemiBold
                };
                balanceStatus.Bind(TextBlock.TextProperty, new Binding("CurrentEcriture.CurrentPieceBalanceStatus"));
                balanceBadge.Child = balanceStatus;

                var actionsPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(actionsPanel, 7);
                headerGrid.Children.Add(actionsPanel);

                // The reverse button's command is found on the view model and receives
                // CurrentEcriture as its parameter, so the command itself decides which entry to
                // reverse.
                var reverseButton = new Button
                {
                    FontSize = 11,
                    Padding = new Thickness(8, 4, 8, 4),
                    CornerRadius = new CornerRadius(4)
                };
                reverseButton.Bind(ContentControl.ContentProperty, Translate("Accounting.Content_Annuler_Contre_passer", serviceProvider));
                reverseButton.Bind(Button.CommandProperty, ViewModelBinding(nameof(AccountingViewModel.ReverseCurrentEntryCommand)));
                reverseButton.Bind(Button.CommandParameterProperty, new Binding("CurrentEcriture"));
                BindResource(reverseButton, TemplatedControl.BackgroundProperty, "DangerBg");
                BindResource(reverseButton, TemplatedControl.ForegroundProperty, "DangerFg");
                // The leading "!" negates the bound boolean: the button is enabled only when
                // IsViewOnly is false, and just below it is visible only when IsReversal is false.
                reverseButton.Bind(InputElement.IsEnabledProperty, new Binding("!CurrentEcriture.IsViewOnly"));
                reverseButton.Bind(Visual.IsVisibleProperty, new Binding("!CurrentEcriture.IsReversal"));
                reverseButton.Bind(ToolTip.TipProperty, Translate("Accounting.Tip_Creer_une_ecriture_inverse_pour", serviceProvider));
                actionsPanel.Children.Add(reverseButton);

                var reversedBadge = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 3, 6, 3)
                };
                BindResource(reversedBadge, Border.BackgroundProperty, "SurfaceSubtle");
                // Bound to IsReversal without negation, so with a boolean value exactly one of the
                // reverse button and this badge is visible at a time.
                reversedBadge.Bind(Visual.IsVisibleProperty, new Binding("CurrentEcriture.IsReversal"));
                actionsPanel.Children.Add(reversedBadge);

                var reversedText = new TextBlock
                {
                    FontSize = 10.5,
                    FontWeight = FontWeight.Bold
                };
                reversedText.Bind(TextBlock.TextProperty, Translate("Common.Text_Contre_passee", serviceProvider));
                BindResource(reversedText, TextBlock.ForegroundProperty, "TextSecondary");
                reversedBadge.Child = reversedText;

                // The print button has no visibility or enablement binding, so it shows for every
                // entry, reversed or view-only included.
                var printButton = new Button
                {
                    FontSize = 11,
                    Padding = new Thickness(8, 4, 8, 4),
                    CornerRadius = new CornerRadius(4)
                };
                printButton.Bind(ContentControl.ContentProperty, Translate("Accounting.Content_Imprimer_piece", serviceProvider));
                printButton.Bind(Button.CommandProperty, ViewModelBinding(nameof(AccountingViewModel.PrintPieceCommand)));
                printButton.Bind(Button.CommandParameterProperty, new Binding("CurrentEcriture"));
                BindResource(printButton, TemplatedControl.BackgroundProperty, "SurfaceSubtle");
                BindResource(printButton, TemplatedControl.ForegroundProperty, "TextSecondary");
                printButton.Bind(ToolTip.TipProperty, Translate("Accounting.Tip_Imprimer_la_piece_comptable_PDF", serviceProvider));
                actionsPanel.Children.Add(printButton);

                // Entry lines, shown when expanded
                var details = new Border
                {
                    Padding = new Thickness(20, 10, 20, 12),
                    BorderThickness = new Thickness(0, 1, 0, 0)
                };
                // Shares IsExpanded with the toggle; when collapsed, the lines below stay in the
                // tree but take no space.
                details.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
                BindResource(details, Border.BackgroundProperty, "SurfaceCard");
                BindResource(details, Border.BorderBrushProperty, "BorderSubtle");
                body.Children.Add(details);

                var detailsPanel = new StackPanel { Spacing = 4 };
                details.Child = detailsPanel;

                var columnsHeader = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 0, 0, 5),
                    Margin = new Thickness(0, 0, 0, 2)
                };
                BindResource(columnsHeader, Border.BorderBrushProperty, "BorderSubtle");
                detailsPanel.Children.Add(columnsHeader);

                // Six fixed or star widths for the column headers: account 85, label star, third
                // party 190, debit 130, credit 130, last column 86. Rows built by the line
                // template line up under these headers only if they use the same widths.
                var columnsGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("85,*,190,130,130,86")
                };
                columnsHeader.Child = columnsGrid;

                // CreateColumnHeader applies the shared header style; callers then adjust margin
                // or alignment on the returned TextBlock before adding it.
                columnsGrid.Children.Add(CreateColumnHeader("Common.Header_Compte", 0, serviceProvider));

                var labelHeader = CreateColumnHeader("CloseFiscalYearWizard.Header_Intitule_du_compte", 1, serviceProvider);
                labelHeader.Margin = new Thickness(0, 0, 8, 0);
                columnsGrid.Children.Add(labelHeader);

                var thirdPartyHeader = CreateColumnHeader("Common.Header_Tiers", 2, serviceProvider);
                thirdPartyHeader.Margin = new Thickness(0, 0, 8, 0);
                columnsGrid.Children.Add(thirdPartyHeader);

                var debitHeader = CreateColumnHeader("Common.Header_Debit", 3, serviceProvider);
                // Debit and credit headers are right-aligned with a 12-pixel right margin so they
                // sit over right-aligned amounts.
                debitHeader.HorizontalAlignment = HorizontalAlignment.Right;
                debitHeader.Margin = new Thickness(0, 0, 12, 0);
                columnsGrid.Children.Add(debitHeader);

                var creditHeader = CreateColumnHeader("Common.Header_Credit", 4, serviceProvider);
                creditHeader.HorizontalAlignment = HorizontalAlignment.Right;
                creditHeader.Margin = new Thickness(0, 0, 12, 0);
                columnsGrid.Children.Add(creditHeader);

                var emptyHeader = new TextBlock { Text = "" };
                Grid.SetColumn(emptyHeader, 5);
                columnsGrid.Children.Add(emptyHeader);

                // The template ignores both its item and namescope arguments and builds a fresh
                // control per item through Build_5; the ItemsControl sets each generated control's
                // data context to its JournalLine, and only items of that type match this
                // template.
                var lines = new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<JournalLine>((_, _) => (Control)Build_5(serviceProvider))
                };
                // If CurrentLines is null or empty, the control shows no rows but the column
                // headers still appear while expanded.
                lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("CurrentEcriture.CurrentLines"));
                detailsPanel.Children.Add(lines);

                return root;
            }

            /// <summary>
            /// Places a translated, theme-coloured header label in the given grid column and
            /// returns it unattached, so the caller decides its parent.
            /// </summary>
            private static TextBlock CreateColumnHeader(string key, int column, IServiceProvider serviceProvider)
            {
                var headerText = new TextBlock
                {
                    FontSize = 10.5,
                    FontWeight = FontWeight.SemiBold
                };
                Grid.SetColumn(headerText, column);
                headerText.Bind(TextBlock.TextProperty, Translate(key, serviceProvider));
                BindResource(headerText, TextBlock.ForegroundProperty, "TextSecondary");
                return headerText;
            }

            /// <summary>
            /// Builds a new TrExtension for the key and returns the binding it provides, so each
            /// control receives its own binding instance rather than a shared one.
            /// </summary>
            private static BindingBase Translate(string key, IServiceProvider serviceProvider)
            {
                return new TrExtension(key).ProvideValue(serviceProvider);
            }

            /// <summary>
            /// Climbs to the nearest UserControl ancestor and binds to a property of its
            /// DataContext, e.g. "DataContext.PrintPieceCommand", so buttons inside a card reach
            /// commands on the view model even though the card's own data context is the entry
            /// item. The binding resolves only once the control is attached under such an ancestor;
            /// until then the command stays unset.
            /// </summary>
            private static Binding ViewModelBinding(string propertyName)
            {
                return new Binding("DataContext." + propertyName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                };
            }

            /// <summary>
            /// Binds the property to the resource's observable rather than copying the current
            /// value, so a brush updates when the resource it resolves to changes, for example when
            /// the theme switches.
            /// </summary>
            private static void BindResource(Control control, AvaloniaProperty property, string key)
            {
                control.Bind(property, control.GetResourceObservable(key));
            }
        }
    }
}
