/*
 * Code-behind for the sales document page: it creates the view model, sets it as the data context
 * and attaches helpers for period navigation and horizontal wheel scrolling of the quotation area.
 * Wheel events over the month catcher are counted and debounced, so a burst of notches moves the
 * selected month one step in the burst's net direction after 200 ms without a new notch. The
 * nested template helper builds each document row's action bar in code. It binds each button's
 * command to the grid's view model and its parameter and visibility flags to the row item, with
 * labels coming from the translation markup extension.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>Page des devis et bons de commande client.</summary>
public partial class SalesView : UserControl
{
    private readonly SalesViewModel _viewModel;
    private readonly PeriodNavigationController _periodNavigationController;
    private readonly StorageHorizontalWheelScrollBridge _quotationScrollBridge;
    /// <summary>
    /// Net count of wheel notches not yet applied: negative leans toward earlier months, positive
    /// toward later ones, and it is reset to zero once applied.
    /// </summary>
    private int _activeMonthWheelSteps;
    /// <summary>
    /// Source for the pending debounce delay; each new wheel event cancels it and replaces it with
    /// a fresh one.
    /// </summary>
    private CancellationTokenSource? _monthWheelCts;

    public SalesView()
    {
        // Must run first, because QuotationHorizontalScroll, passed to the scroll bridge below, is
        // a named control created by the loaded markup.
        InitializeComponent();
        _viewModel = new SalesViewModel();
        DataContext = _viewModel;
        _periodNavigationController = new PeriodNavigationController(this, _viewModel);
        _quotationScrollBridge = new StorageHorizontalWheelScrollBridge(this, QuotationHorizontalScroll);
    }

    /// <summary>
    /// Wheel handling for the quotation scroller is left entirely to the bridge.
    /// </summary>
    private void QuotationHorizontalScroll_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        _quotationScrollBridge.OnPointerWheelChanged(sender, e);
    }

    private void MonthWheelCatcher_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // A wheel-up notch (positive Y) counts as one step back; anything else, including a zero
        // delta, counts as one step forward.
        _activeMonthWheelSteps += e.Delta.Y > 0 ? -1 : 1;
        // Cancelling the previous token restarts the 200 ms wait, so only the last event of a
        // burst applies the steps; the started task is deliberately not awaited.
        _monthWheelCts?.Cancel();
        _monthWheelCts = new CancellationTokenSource();
        _ = ApplyMonthWheelStepsAsync(_monthWheelCts.Token);
        // Marks the event handled so it does not travel further up the visual tree.
        e.Handled = true;
    }

    private async Task ApplyMonthWheelStepsAsync(CancellationToken token)
    {
        try
        {
            // A cancel during the wait throws OperationCanceledException, which the first catch
            // absorbs.
            await Task.Delay(200, token);
            // Covers a cancellation that arrives after the delay finished but before this code
            // runs.
            if (token.IsCancellationRequested)
                return;

            // Reading and resetting together makes notches that arrive after this point start a
            // new count.
            var steps = _activeMonthWheelSteps;
            _activeMonthWheelSteps = 0;

            // Opposite notches can cancel out; one up and one down leave 0, and the month stays as
            // it is.
            if (steps == 0)
                return;

            // Only the sign matters: steps of -3 still move back a single month, so 1 becomes 12,
            // and +2 moves 12 to 1; only SelectedMonth changes here.
            if (steps < 0)
                _viewModel.SelectedMonth = _viewModel.SelectedMonth == 1 ? 12 : _viewModel.SelectedMonth - 1;
            else
                _viewModel.SelectedMonth = _viewModel.SelectedMonth == 12 ? 1 : _viewModel.SelectedMonth + 1;
        }
        catch (OperationCanceledException)
        {
            // Expected when another wheel event arrives
        }
        catch (Exception ex)
        {
            _viewModel.ErrorMessage = Services.TrService.Get("OpenAnotherDocumentTip");
        }
    }

    private partial class DocumentRowTemplates
    {
        /// <summary>Barre d'actions affichée sur chaque ligne de document.</summary>
        public static object BuildDocumentActions(IServiceProvider serviceProvider)
        {
            // Horizontal strip with buttons in a fixed order: detail, edit, PDF, convert to
            // invoice, validate draft, then the overflow button.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Margin = new Thickness(6, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var detailButton = CreateActionButton(serviceProvider, "SurfaceSubtle", "TextSecondary", FontWeight.Medium,
                new Thickness(8, 4, 8, 4), "Sales.Tip_Voir_le_detail_du_document", "Expenses.Header_Detail");
            // The command comes from the DataGrid's data context, while the path-less Binding
            // passes the row's own data item as the parameter.
            detailButton.Bind(Button.CommandProperty, ViewModelBinding("OpenDocumentDetailsCommand"));
            detailButton.Bind(Button.CommandParameterProperty, new Binding());
            panel.Children.Add(detailButton);

            var editButton = CreateActionButton(serviceProvider, "WarningBg", "WarningFg", FontWeight.SemiBold,
                new Thickness(8, 4, 8, 4), "Sales.Tip_Modifier_le_document", "Sales.Action_Modifier");
            editButton.Bind(Button.CommandProperty, ViewModelBinding("EditDocumentCommand"));
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            // Edit shows only when the row's CanEdit is true and is disabled while the view
            // model's IsNotBusy is false.
            editButton.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
            editButton.Bind(InputElement.IsEnabledProperty, ViewModelBinding("IsNotBusy"));
            panel.Children.Add(editButton);

            var pdfButton = CreateActionButton(serviceProvider, "AccentSoftBg", "AccentText", FontWeight.SemiBold,
                new Thickness(8, 4, 8, 4), "Sales.Tip_Generer_le_document_PDF", "Sales.Text_PDF");
            pdfButton.Bind(Button.CommandProperty, ViewModelBinding("GenerateDocumentPdfCommand"));
            pdfButton.Bind(Button.CommandParameterProperty, new Binding());
            panel.Children.Add(pdfButton);

            var invoiceButton = CreateActionButton(serviceProvider, "AccentPrimary", "TextOnAccent", FontWeight.SemiBold,
                new Thickness(9, 4, 9, 4), "Sales.Tip_Convertir_en_facture", "Sales.Action_Convertir_en_facture");
            invoiceButton.Bind(Button.CommandProperty, ViewModelBinding("ConvertToInvoiceCommand"));
            invoiceButton.Bind(Button.CommandParameterProperty, new Binding());
            invoiceButton.Bind(Visual.IsVisibleProperty, new Binding("CanConvertToInvoice"));
            panel.Children.Add(invoiceButton);

            // The null tip key leaves this button without a tooltip.
            var validateButton = CreateActionButton(serviceProvider, "SuccessBg", "SuccessFg", FontWeight.SemiBold,
                new Thickness(9, 4, 9, 4), null, "Sales.Action_Valider_le_brouillon");
            validateButton.Bind(Button.CommandProperty, ViewModelBinding("ValidateDraftCommand"));
            validateButton.Bind(Button.CommandParameterProperty, new Binding());
            validateButton.Bind(Visual.IsVisibleProperty, new Binding("CanValidateDraft"));
            panel.Children.Add(validateButton);

            // The null text key leaves Content empty here; the dot glyph is set below, after the
            // menu is attached.
            var moreButton = CreateActionButton(serviceProvider, "SurfaceSubtle", "TextSecondary", FontWeight.Bold,
                new Thickness(7, 4, 7, 4), "Sales.Tip_Plus_d_actions_document", null);
            // Only the overflow button gets a themed border, tracked through a resource observable
            // like the colors.
            moreButton.Bind(TemplatedControl.BorderBrushProperty, moreButton.GetResourceObservable("BorderStrong"));
            moreButton.BorderThickness = new Thickness(1);

            // Each entry is hidden by its own row flag, so the menu can show any subset of its
            // five actions, or none.
            var moreMenu = new MenuFlyout { Placement = PlacementMode.Bottom };
            moreMenu.Items.Add(CreateMenuItem(serviceProvider, "Sales.Action_Convertir_en_proforma", "ConvertToProformaCommand", "CanConvertToProforma"));
            moreMenu.Items.Add(CreateMenuItem(serviceProvider, "Sales.Action_Convertir_en_BL", "ConvertToDeliveryNoteCommand", "CanConvertToDeliveryNote"));
            moreMenu.Items.Add(CreateMenuItem(serviceProvider, "Sales.Action_Marquer_comme_accepte", "MarkAsAcceptedCommand", "CanMarkAsAccepted"));
            moreMenu.Items.Add(CreateMenuItem(serviceProvider, "Sales.Action_Refuser_ou_annuler", "RefuseOrCancelCommand", "CanRefuseOrCancel"));
            moreMenu.Items.Add(CreateMenuItem(serviceProvider, "Sales.Action_Supprimer_le_brouillon", "DeleteDraftCommand", "CanDeleteDraft"));
            moreButton.Flyout = moreMenu;

            moreButton.Content = new TextBlock
            {
                Text = "•••",
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(moreButton);

            return panel;
        }

        /// <summary>
        /// Background and foreground follow theme resource keys through resource observables, so
        /// they update when those resources change. The tooltip and text are attached only for
        /// non-null keys.
        /// </summary>
        private static Button CreateActionButton(IServiceProvider serviceProvider, string backgroundKey, string foregroundKey,
            FontWeight fontWeight, Thickness padding, string? tipKey, string? textKey)
        {
            var button = new Button
            {
                FontSize = 11,
                FontWeight = fontWeight,
                Padding = padding,
                CornerRadius = new CornerRadius(6),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            button.Bind(TemplatedControl.BackgroundProperty, button.GetResourceObservable(backgroundKey));
            button.Bind(TemplatedControl.ForegroundProperty, button.GetResourceObservable(foregroundKey));

            if (tipKey != null)
                button.Bind(ToolTip.TipProperty, Tr(serviceProvider, tipKey));

            if (textKey != null)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, Tr(serviceProvider, textKey));
                button.Content = text;
            }

            return button;
        }

        private static MenuItem CreateMenuItem(IServiceProvider serviceProvider, string headerKey, string commandName, string visibilityPath)
        {
            var item = new MenuItem();
            item.Bind(MenuItem.HeaderProperty, Tr(serviceProvider, headerKey));
            item.Bind(MenuItem.CommandProperty, ViewModelBinding(commandName));
            item.Bind(MenuItem.CommandParameterProperty, new Binding());
            item.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return item;
        }

        /// <summary>
        /// Resolves against the nearest DataGrid ancestor's DataContext instead of the row item,
        /// which is the implicit source of bindings without a RelativeSource.
        /// </summary>
        private static Binding ViewModelBinding(string propertyName) => new($"DataContext.{propertyName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        };

        /// <summary>
        /// Produces the binding the TrExtension markup extension would give in XAML, using the
        /// supplied service provider as its context.
        /// </summary>
        private static BindingBase Tr(IServiceProvider serviceProvider, string key) => new TrExtension(key).ProvideValue(serviceProvider);
    }
}
