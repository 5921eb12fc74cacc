/*
 * Builds in code the button for one category pill in the cash-mode point-of-sale window, with
 * icon, badge and label bound to the category item set as its data context. BuildCategoryPill
 * stacks thirteen icon paths and a count badge in one shared slot and lets the item's boolean
 * flags decide which of them show. Clicking runs the window view model's SelectCategoryCommand
 * with the category Name. CreateCategoryIcon looks up each geometry by resource key and binds its
 * visibility to one flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CashModePOSWindow
    {
        /// <summary>
        /// Loads the window's XAML; if the icon geometries are defined there, this must run before
        /// any pill is built so their resource lookups succeed.
        /// </summary>
        private void InitializeComponent()
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }

        // Category pill: icon stack, optional count badge and the category label.
        private Button BuildCategoryPill()
        {
            var button = new Button();
            button.Classes.Add("cat-pill");
            button.BindClass("selected", new Binding("IsSelected"), null);
            // The button's own DataContext is the category item, so the command binding climbs to
            // the nearest Window and uses that window's DataContext; it resolves only once the
            // button sits under a Window.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCategoryCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // The raw Name is both the command parameter and the tooltip, while the visible label
            // uses DisplayName.
            button.Bind(Button.CommandParameterProperty, new Binding("Name"));
            button.Bind(ToolTip.TipProperty, new Binding("Name"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Content = content;

            // A Panel overlays its children in one spot, so all icons and the badge share it; with
            // several flags true, later children draw on top, so the printer to box icons cover
            // the badge.
            var iconPanel = new Panel { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(iconPanel);

            iconPanel.Children.Add(CreateCategoryIcon("IconDashboard", 13, "ShowDashboardIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconLaptop", 14, "ShowLaptopIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconMonitor", 14, "ShowMonitorIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconKeyboard", 14, "ShowKeyboardIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconCamera", 14, "ShowCameraIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconSmartphone", 13, "ShowSmartphoneIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconBolt", 13, "ShowBoltIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconRestaurant", 13, "ShowRestaurantIcon"));

            // An 18 by 18 border with corner radius 9 renders as a circle.
            var badge = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9)
            };
            badge.Bind(Border.BackgroundProperty, new Binding("BadgeBrush"));
            badge.Bind(Visual.IsVisibleProperty, new Binding("ShowBadge"));
            iconPanel.Children.Add(badge);

            var badgeText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
            badge.Child = badgeText;

            iconPanel.Children.Add(CreateCategoryIcon("IconPrinter", 14, "ShowPrinterIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconHeadset", 13, "ShowHeadsetIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconGlobe", 13, "ShowGlobeIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconDroplet", 13, "ShowDropletIcon"));
            iconPanel.Children.Add(CreateCategoryIcon("IconBox3D", 13, "ShowBoxIcon"));

            // Names wider than 230 are cut with an ellipsis, and the full Name stays reachable
            // through the tooltip.
            var label = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 230,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            content.Children.Add(label);

            return button;
        }

        private Path CreateCategoryIcon(string resourceKey, double size, string visibilityPath)
        {
            // The as cast yields null when the key is missing or is not a Geometry, so the path
            // draws nothing instead of throwing.
            var icon = new Path
            {
                Data = this.FindResource(resourceKey) as Geometry,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform
            };
            // Visibility follows the named boolean on the item, for example ShowLaptopIcon for
            // IconLaptop.
            icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return icon;
        }
    }
}
