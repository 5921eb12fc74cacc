/*
 * Builds in code the visual tree for one device row: an icon on the left, name, badges and
 * subtitle in the middle, and a remove button on the right. Every text, flag and visibility comes
 * from bindings to the row's data context (DisplayName, RoleName, SubtitleLine, IsCurrentDevice,
 * IsDeleted, CanRemove, IsMobile). Colours are dynamic resource lookups. Icon geometry and
 * translated labels are resolved once, at build time, through the passed service provider. The
 * remove command is taken from the nearest enclosing ItemsControl's data context rather than from
 * the row.
 */
#pragma warning disable 1591

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SettingsView : UserControl
    {
        private static class DeviceRowTemplate
        {
            /// <summary>
            /// Each call creates a new, independent tree. The services argument is needed only for
            /// the static-resource and translation lookups done in the helpers and for the button
            /// label.
            /// </summary>
            public static object Build(IServiceProvider services)
            {
                // Column 0 holds the icon, column 1 stretches to take the details, and column 2
                // holds the button. The Auto columns shrink to their content, so long names and
                // subtitles wrap in the middle column instead of pushing the button out.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
                };

                // Only the bottom edge gets a border, so stacked rows are separated by a single
                // line rather than doubled lines.
                var root = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(14, 10),
                    Child = grid
                };
                // A dynamic resource binding lets the border colour follow resource changes after
                // the row is built.
                root[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSubtle");

                // Device kind icon
                var iconPanel = new Panel();
                // Both icons share one Panel and overlap. Their visibility bindings are IsMobile
                // and its negation, so for a boolean IsMobile only one of them shows.
                iconPanel.Children.Add(CreateDeviceIcon(services, "IconMonitor", false));
                iconPanel.Children.Add(CreateDeviceIcon(services, "IconSmartphone", true));

                var iconHost = new Border
                {
                    Width = 34,
                    Height = 34,
                    CornerRadius = new CornerRadius(8),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = iconPanel
                };
                iconHost[!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceSubtle");
                Grid.SetColumn(iconHost, 0);
                grid.Children.Add(iconHost);

                // Name, badges and subtitle
                var details = new StackPanel
                {
                    Margin = new Thickness(12, 0, 12, 0),
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(details, 1);
                grid.Children.Add(details);

                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };
                details.Children.Add(header);

                var nameText = new TextBlock
                {
                    FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                nameText[!TextBlock.TextProperty] = new Binding("DisplayName");
                nameText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary");
                header.Children.Add(nameText);

                var roleText = new TextBlock();
                roleText[!TextBlock.TextProperty] = new Binding("RoleName");

                var roleBadge = new Border { Child = roleText };
                roleBadge.Classes.Add("role-badge");
                // The badge is hidden when RoleName is null or empty, so no empty pill appears for
                // devices without a role.
                roleBadge[!Visual.IsVisibleProperty] = new Binding("RoleName")
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                };
                header.Children.Add(roleBadge);

                // The two status badges differ only in label key, colour keys and the boolean
                // property that shows them: IsCurrentDevice for the green one, IsDeleted for the
                // red one.
                header.Children.Add(CreateStatusBadge(services, "Settings.Cloud_ThisStation", "SuccessBg", "SuccessFg", "IsCurrentDevice"));
                header.Children.Add(CreateStatusBadge(services, "Settings.Cloud_Revoked", "DangerBg", "DangerFg", "IsDeleted"));

                var subtitleText = new TextBlock
                {
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap
                };
                subtitleText[!TextBlock.TextProperty] = new Binding("SubtitleLine");
                subtitleText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary");
                details.Children.Add(subtitleText);

                // Remove action
                var removeButton = new Button
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(10, 5),
                    FontSize = 11.5
                };
                Grid.SetColumn(removeButton, 2);
                removeButton.Classes.Add("danger-outline");
                removeButton[!ContentControl.ContentProperty] = new TrExtension("AddProduct.Content_Retirer").ProvideValue(services);
                removeButton[!Visual.IsVisibleProperty] = new Binding("CanRemove");
                // The row's data context is the device item, which does not carry the command.
                // Searching upward for an ItemsControl and reading its DataContext reaches the
                // list's view model, which exposes RevokeComputerCommand.
                removeButton[!Button.CommandProperty] = new Binding($"DataContext.{nameof(CloudSettingsViewModel.RevokeComputerCommand)}")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                };
                // A path-less binding passes the row's own data context as the command parameter,
                // which tells the shared command which device the click refers to.
                removeButton[!Button.CommandParameterProperty] = new Binding();
                grid.Children.Add(removeButton);

                return root;
            }

            private static Path CreateDeviceIcon(IServiceProvider services, string iconKey, bool showOnMobile)
            {
                // The geometry is resolved once, when the row is built. Because of the `as` cast,
                // a resource that is not a Geometry leaves Data null and the icon draws nothing.
                var icon = new Path
                {
                    Data = new StaticResourceExtension(iconKey).ProvideValue(services) as Geometry,
                    Width = 16,
                    Height = 16,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                icon[!Shape.FillProperty] = new DynamicResourceExtension("IconMuted");
                // showOnMobile picks between the path IsMobile and the negated path !IsMobile,
                // which makes the two icons from Build mutually exclusive.
                icon[!Visual.IsVisibleProperty] = new Binding(showOnMobile ? "IsMobile" : "!IsMobile");
                return icon;
            }

            /// <summary>
            /// Produces a rounded pill whose text, colours and visibility are all chosen by the
            /// caller's keys and property path. This lets Build make both status badges from one
            /// definition.
            /// </summary>
            private static Border CreateStatusBadge(IServiceProvider services, string textKey, string backgroundKey, string foregroundKey, string visibilityPath)
            {
                var label = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold
                };
                label[!TextBlock.TextProperty] = new TrExtension(textKey).ProvideValue(services);
                label[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(foregroundKey);

                var badge = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 2, 8, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = label
                };
                badge[!Border.BackgroundProperty] = new DynamicResourceExtension(backgroundKey);
                // The badge is shown only while the property at visibilityPath is true.
                badge[!Visual.IsVisibleProperty] = new Binding(visibilityPath);
                return badge;
            }
        }
    }
}

#pragma warning restore 1591
