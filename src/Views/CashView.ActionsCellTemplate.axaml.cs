/*
 * Builds the row-level actions cell for the cash view: a horizontal StackPanel holding four
 * buttons, added left to right as detail, Z report, X report and 80 mm ticket. Every button finds
 * its command on the DataContext of the nearest enclosing UserControl and passes its own
 * DataContext, which is the row item, as the command parameter. Labels and tooltips come from
 * TrExtension keys resolved through the IServiceProvider passed to Build. Brushes are bound as
 * resource observables rather than copied once. Visibility of the two report buttons is driven by
 * a flag on the row item.
 */
using System;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;
// --- DÉFINITION DES VUES ---

public partial class CashView : UserControl {
    private partial class ActionsCellTemplate
    {
        /// <summary>
        /// Each call creates a new panel and new buttons, so each cell that uses this template gets
        /// its own controls. The services argument is only forwarded to TrExtension.ProvideValue.
        /// </summary>
        public static object Build(IServiceProvider services)
        {
// The 4-pixel horizontal and 2-pixel vertical margins are the only padding between the buttons and
// the cell edges.
var stack = new Avalonia.Controls.StackPanel {
    Orientation = Avalonia.Layout.Orientation.Horizontal,
    Spacing = 4,
    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
    Margin = new Avalonia.Thickness(4, 2, 4, 2)
};

var BtnDetail = new Avalonia.Controls.Button();
stack.Children.Add(BtnDetail);
BtnDetail.Bind(Avalonia.Controls.ContentControl.ContentProperty, new Mon_Gestionnaire_Pro.Common.TrExtension("Cash.Content_Detail").ProvideValue(services));
// Inside a cell the button's DataContext is the row item, so the binding climbs to the first
// UserControl ancestor and reads DataContext.ShowDetailCommand from that ancestor instead.
BtnDetail[!Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding { Path = "DataContext.ShowDetailCommand", RelativeSource = new global::Avalonia.Data.RelativeSource { Mode = global::Avalonia.Data.RelativeSourceMode.FindAncestor, AncestorType = typeof(global::Avalonia.Controls.UserControl) } };
// A Binding with no path binds to the button's own DataContext, so the command receives the row
// item the cell is showing.
BtnDetail[!Avalonia.Controls.Button.CommandParameterProperty] = new global::Avalonia.Data.Binding();
// GetResourceObservable follows the resource, so the brush updates when the SurfaceSubtle resource
// is replaced, for example when the theme changes.
BtnDetail.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, BtnDetail.GetResourceObservable("SurfaceSubtle"));
BtnDetail.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, BtnDetail.GetResourceObservable("TextPrimary"));
BtnDetail.FontWeight = Avalonia.Media.FontWeight.SemiBold;
BtnDetail.FontSize = 11d;
BtnDetail.Padding = new Avalonia.Thickness(7d, 4d, 7d, 4d);
BtnDetail.CornerRadius = new Avalonia.CornerRadius(4d, 4d, 4d, 4d);

var BtnZShort = new Avalonia.Controls.Button();
stack.Children.Add(BtnZShort);
BtnZShort.Bind(Avalonia.Controls.ContentControl.ContentProperty, new Mon_Gestionnaire_Pro.Common.TrExtension("Cash.Content_Rapport_Z_Short").ProvideValue(services));
// This binding has no RelativeSource, so IsClosedXZReportEnabled is read from the row item, not
// from the view's DataContext.
BtnZShort[!Avalonia.Visual.IsVisibleProperty] = new global::Avalonia.Data.Binding { Path = "IsClosedXZReportEnabled" };
// CloseDayCommand receives the row item through the empty binding on the next line, the same as
// the other buttons.
BtnZShort[!Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding { Path = "DataContext.CloseDayCommand", RelativeSource = new global::Avalonia.Data.RelativeSource { Mode = global::Avalonia.Data.RelativeSourceMode.FindAncestor, AncestorType = typeof(global::Avalonia.Controls.UserControl) } };
BtnZShort[!Avalonia.Controls.Button.CommandParameterProperty] = new global::Avalonia.Data.Binding();
BtnZShort.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, BtnZShort.GetResourceObservable("AccentSoftBg"));
BtnZShort.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, BtnZShort.GetResourceObservable("AccentText"));
BtnZShort.FontWeight = Avalonia.Media.FontWeight.SemiBold;
BtnZShort.FontSize = 11d;
BtnZShort.Padding = new Avalonia.Thickness(8d, 4d, 8d, 4d);
BtnZShort.CornerRadius = new Avalonia.CornerRadius(4d, 4d, 4d, 4d);

var BtnXReport = new Avalonia.Controls.Button();
stack.Children.Add(BtnXReport);
BtnXReport.Bind(Avalonia.Controls.ContentControl.ContentProperty, new Mon_Gestionnaire_Pro.Common.TrExtension("Cash.Content_Rapport_X").ProvideValue(services));
// Bound to the same row flag as the Z button, so the X and Z buttons are always shown or hidden
// together.
BtnXReport[!Avalonia.Visual.IsVisibleProperty] = new global::Avalonia.Data.Binding { Path = "IsClosedXZReportEnabled" };
BtnXReport[!Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding { Path = "DataContext.PrintXReportCommand", RelativeSource = new global::Avalonia.Data.RelativeSource { Mode = global::Avalonia.Data.RelativeSourceMode.FindAncestor, AncestorType = typeof(global::Avalonia.Controls.UserControl) } };
BtnXReport[!Avalonia.Controls.Button.CommandParameterProperty] = new global::Avalonia.Data.Binding();
BtnXReport.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, BtnXReport.GetResourceObservable("InfoBg"));
BtnXReport.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, BtnXReport.GetResourceObservable("InfoFg"));
BtnXReport.FontWeight = Avalonia.Media.FontWeight.SemiBold;
BtnXReport.FontSize = 11d;
BtnXReport.Padding = new Avalonia.Thickness(8d, 4d, 8d, 4d);
BtnXReport.CornerRadius = new Avalonia.CornerRadius(4d, 4d, 4d, 4d);
// The tooltip key is resolved the same way as the content key, through the services passed to
// Build.
BtnXReport.Bind(Avalonia.Controls.ToolTip.TipProperty, new Mon_Gestionnaire_Pro.Common.TrExtension("Cash.Tip_Rapport_X").ProvideValue(services));

var BtnTicket80 = new Avalonia.Controls.Button();
stack.Children.Add(BtnTicket80);
BtnTicket80.Bind(Avalonia.Controls.ContentControl.ContentProperty, new Mon_Gestionnaire_Pro.Common.TrExtension("Cash.Content_Ticket_80mm").ProvideValue(services));
BtnTicket80[!Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding { Path = "DataContext.OpenReceipt80CommandCommand", RelativeSource = new global::Avalonia.Data.RelativeSource { Mode = global::Avalonia.Data.RelativeSourceMode.FindAncestor, AncestorType = typeof(global::Avalonia.Controls.UserControl) } };
BtnTicket80[!Avalonia.Controls.Button.CommandParameterProperty] = new global::Avalonia.Data.Binding();
BtnTicket80.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, BtnTicket80.GetResourceObservable("SurfaceSubtle"));
BtnTicket80.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, BtnTicket80.GetResourceObservable("TextSecondary"));
// This is the only button in the cell with a border brush, and the only one with an explicit
// 1-pixel border thickness.
BtnTicket80.Bind(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, BtnTicket80.GetResourceObservable("BorderStrong"));
BtnTicket80.BorderThickness = new Avalonia.Thickness(1d, 1d, 1d, 1d);
BtnTicket80.FontWeight = Avalonia.Media.FontWeight.SemiBold;
BtnTicket80.FontSize = 11d;
BtnTicket80.Padding = new Avalonia.Thickness(7d, 4d, 7d, 4d);
BtnTicket80.CornerRadius = new Avalonia.CornerRadius(4d, 4d, 4d, 4d);
BtnTicket80.Bind(Avalonia.Controls.ToolTip.TipProperty, new Mon_Gestionnaire_Pro.Common.TrExtension("Cash.Tip_Ticket_80mm").ProvideValue(services));

// The order of the Children.Add calls above sets the on-screen order of the buttons.
return stack;
        }
    }
}
