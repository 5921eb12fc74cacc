/*
 * Builds in code the visual tree for one item row: a title line, a subtitle line and an archive
 * badge stacked vertically in a single returned StackPanel. Every text and visibility binding uses
 * a string path with no explicit source, so values come from the DataContext of the element that
 * hosts the returned panel. Colours are pulled as resource observables rather than fixed brushes,
 * so they follow later changes to those resources. The only use of the service provider is to
 * resolve the localized archive label.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class MainWindow : Window
    {
        private partial class ItemTemplates
        {
            /// <summary>
            /// Returns a fresh panel on each call, so no controls are shared between rows; services
            /// is passed on only to the TrExtension for the archive label.
            /// </summary>
            public static object BuildItemRow(global::System.IServiceProvider services)
            {
                // Outer vertical stack: first the title line, then the subtitle line, then the
                // archive badge, in the order they are added below.
                var panel = new global::Avalonia.Controls.StackPanel { VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Spacing = 1, Margin = new global::Avalonia.Thickness(4, 2, 4, 2) };
                {
                    var layout = new global::Avalonia.Controls.StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
                    {
                        // The 14-unit left margin moves the arrow, and so the title beside it, to
                        // the right, marking a sub-item visually.
                        var control = new global::Avalonia.Controls.TextBlock { Text = "↳", Margin = new global::Avalonia.Thickness(14, 0, 0, 0) };
                        control.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, control.GetResourceObservable("TextMuted"));
                        // When IsSubItem is false the arrow collapses and the title starts at the
                        // row's left edge with no indent.
                        control.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("IsSubItem"));
                        layout.Children.Add(control);
                    }

                    {
                        var control = new global::Avalonia.Controls.TextBlock { FontWeight = global::Avalonia.Media.FontWeight.DemiBold, FontSize = 12.5 };
                        control.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("Title"));
                        control.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, control.GetResourceObservable("TextPrimary"));
                        layout.Children.Add(control);
                    }

                    {
                        // Badge pill placed after the title; vertical centring keeps it lined up
                        // with the title text in the horizontal stack.
                        var control = new global::Avalonia.Controls.Border { CornerRadius = new global::Avalonia.CornerRadius(4, 4, 4, 4), Padding = new global::Avalonia.Thickness(6, 0, 6, 0), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
                        control.Bind(global::Avalonia.Controls.Border.BackgroundProperty, control.GetResourceObservable("AccentSoftBg"));
                        // Hidden when HasBadge is false; BadgeText is still bound but not shown.
                        control.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("HasBadge"));
                        {
                            var child = new global::Avalonia.Controls.TextBlock { FontSize = 10, FontWeight = global::Avalonia.Media.FontWeight.DemiBold };
                            child.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("BadgeText"));
                            child.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, child.GetResourceObservable("AccentSoftFg"));
                            control.Child = child;
                        }

                        layout.Children.Add(control);
                    }

                    panel.Children.Add(layout);
                }

                {
                    // Subtitle line: Subtitle, then a bullet separator, then Detail.
                    var layout = new global::Avalonia.Controls.StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
                    // This visibility covers the whole line, so when HasSubtitle is false the
                    // Detail text is hidden too, even if it is non-empty.
                    layout.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("HasSubtitle"));
                    {
                        var control = new global::Avalonia.Controls.TextBlock { FontSize = 10.5 };
                        control.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("Subtitle"));
                        control.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, control.GetResourceObservable("TextSecondary"));
                        layout.Children.Add(control);
                    }

                    {
                        var control = new global::Avalonia.Controls.TextBlock { Text = "•", FontSize = 10 };
                        control.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, control.GetResourceObservable("TextMuted"));
                        // The bullet uses the same Detail test as the detail text, so the
                        // separator appears only when there is something after it; for Detail null
                        // or "" both are hidden and Subtitle stands alone.
                        control.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("Detail") { Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
                        layout.Children.Add(control);
                    }

                    {
                        var control = new global::Avalonia.Controls.TextBlock { FontSize = 10.5, FontWeight = global::Avalonia.Media.FontWeight.Medium };
                        control.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("Detail"));
                        control.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, control.GetResourceObservable("AccentText"));
                        // Visibility is bound separately from the text, so an empty Detail takes
                        // no space in the line.
                        control.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("Detail") { Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
                        layout.Children.Add(control);
                    }

                    panel.Children.Add(layout);
                }

                {
                    // Left alignment makes the archive badge only as wide as its label instead of
                    // stretching across the row.
                    var control = new global::Avalonia.Controls.Border { CornerRadius = new global::Avalonia.CornerRadius(4, 4, 4, 4), Padding = new global::Avalonia.Thickness(5, 0, 5, 0), HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left };
                    control.Bind(global::Avalonia.Controls.Border.BackgroundProperty, control.GetResourceObservable("NeutralBadgeBg"));
                    // Shown only for items whose IsArchived is true.
                    control.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("IsArchived"));
                    {
                        var child = new global::Avalonia.Controls.TextBlock { FontSize = 10, FontWeight = global::Avalonia.Media.FontWeight.DemiBold };
                        // The label text comes from the value TrExtension provides for the key
                        // Common.Text_Archive, not from a string stored on the item.
                        child.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Mon_Gestionnaire_Pro.Common.TrExtension("Common.Text_Archive")
                                         .ProvideValue(services));
                        child.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, child.GetResourceObservable("NeutralBadgeFg"));
                        control.Child = child;
                    }

                    panel.Children.Add(control);
                }

                // The caller receives the root panel as object; its DataContext is expected to
                // expose the bound properties.
                return panel;
            }
        }
    }
}
