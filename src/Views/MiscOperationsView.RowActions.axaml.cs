/*
 * Builds in code the horizontal strip of action buttons shown on each row of the view. Two buttons
 * take their commands from the enclosing UserControl's DataContext and pass the row's own data
 * context as the command parameter. A third button runs a click handler instead. Each button's
 * tooltip and icon fill come from markup extensions evaluated with the given service provider.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class MiscOperationsView : UserControl
{
    /// <summary>
    /// The service provider lets markup extensions resolve resources and tooltip values outside
    /// XAML. The returned panel inherits the row's DataContext, which every empty Binding() below
    /// reads.
    /// </summary>
    private Control BuildRowActions(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2d,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        // FindAncestor climbs to the nearest UserControl, so the command comes from the view's
        // DataContext rather than the row item. The empty Binding passes the row item itself as
        // the parameter.
        panel.Children.Add(new Button
        {
            Classes = { "icon" },
            [!ToolTip.TipProperty] = new TrExtension("MiscOperations.Tip_Voir").ProvideValue(serviceProvider),
            [!Button.CommandProperty] = new Binding("DataContext.CmdVoir")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            },
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new Path
            {
                Data = Geometry.Parse("M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17a5 5 0 110-10 5 5 0 010 10zm0-8a3 3 0 100 6 3 3 0 000-6z"),
                [!Shape.FillProperty] = new DynamicResourceExtension("IconMuted").ProvideValue(serviceProvider),
                Width = 15d,
                Height = 15d,
                Stretch = Stretch.Uniform,
            }
        });

        // Visibility follows CanModifierBrouillon on the row item, so rows where it is false show
        // no such button.
        panel.Children.Add(new Button
        {
            Classes = { "icon" },
            [!ToolTip.TipProperty] = new TrExtension("Common.Tip_Modifier_le_brouillon").ProvideValue(serviceProvider),
            [!IsVisibleProperty] = new Binding("CanModifierBrouillon"),
            [!Button.CommandProperty] = new Binding("DataContext.CmdModifier")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            },
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new Path
            {
                Data = Geometry.Parse("M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04a1 1 0 000-1.41l-2.34-2.34a1 1 0 00-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z"),
                [!Shape.FillProperty] = new DynamicResourceExtension("AccentText").ProvideValue(serviceProvider),
                Width = 14d,
                Height = 14d,
                Stretch = Stretch.Uniform,
            }
        });

        var moreButton = new Button
        {
            Classes = { "icon" },
            [!ToolTip.TipProperty] = new TrExtension("MiscOperations.Tip_Plus_d_actions").ProvideValue(serviceProvider),
        };
        panel.Children.Add(moreButton);
        // This button has no command; clicks go to OnMoreActionsClick for both Direct and Bubble
        // routing, and Tag is bound to the row item.
        moreButton.AddHandler(Button.ClickEvent, OnMoreActionsClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        moreButton[!TagProperty] = new Binding();
        moreButton.Content = new Path
        {
            Data = new StaticResourceExtension("IconMoreHoriz").ProvideValue(serviceProvider) as Geometry,
            [!Shape.FillProperty] = new DynamicResourceExtension("IconMuted").ProvideValue(serviceProvider),
            Width = 15d,
            Height = 15d,
            Stretch = Stretch.Uniform,
        };

        return panel;
    }
}
