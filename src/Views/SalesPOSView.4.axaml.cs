/*
 * Sets up the point-of-sale view once it joins the visual tree. It reads the licence state into
 * bindable styled properties and wires the Enter key to discount validation in the view model.
 * XAML bindings can react to the licence flags through those styled properties. Two static
 * builders create label and TVA-line controls in code, and each binds to properties of whatever
 * item becomes its DataContext.
 */
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Modules.Sales.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SalesPOSView : UserControl
{
    /// <summary>
    /// Each styled property below defaults to false until set. The licence check in the constructor
    /// sets IsLicenseTrial and CanSaveAsTicket.
    /// </summary>
    public static readonly StyledProperty<bool> IsCaissierLockedProperty =
        AvaloniaProperty.Register<SalesPOSView, bool>(nameof(IsCaissierLocked));

    public bool IsCaissierLocked
    {
        get => GetValue(IsCaissierLockedProperty);
        set => SetValue(IsCaissierLockedProperty, value);
    }

    public static readonly StyledProperty<bool> IsLicenseTrialProperty =
        AvaloniaProperty.Register<SalesPOSView, bool>(nameof(IsLicenseTrial));

    public bool IsLicenseTrial
    {
        get => GetValue(IsLicenseTrialProperty);
        set => SetValue(IsLicenseTrialProperty, value);
    }

    public static readonly StyledProperty<bool> CanSaveAsTicketProperty =
        AvaloniaProperty.Register<SalesPOSView, bool>(nameof(CanSaveAsTicket));

    public bool CanSaveAsTicket
    {
        get => GetValue(CanSaveAsTicketProperty);
        set => SetValue(CanSaveAsTicketProperty, value);
    }

    public static readonly StyledProperty<bool> IsMalKioskPaymentEnabledProperty =
        AvaloniaProperty.Register<SalesPOSView, bool>(nameof(IsMalKioskPaymentEnabled));

    public bool IsMalKioskPaymentEnabled
    {
        get => GetValue(IsMalKioskPaymentEnabledProperty);
        set => SetValue(IsMalKioskPaymentEnabledProperty, value);
    }

    public SalesPOSView()
    {
        // DataContext and App.Services are read only when the view is attached. If the DataContext
        // is not a POSViewModel at that moment, Enter gets no discount handling.
        this.AttachedToVisualTree += (s, e) => {
            if (DataContext is POSViewModel vm)
            {
                this.KeyDown += (sender, k) => {
                    if (k.Key == Key.Enter)
                    {
                        // Enter validates a discount only while one of the two discount boxes has
                        // focus and the command allows it. Marking the event handled stops it from
                        // routing further up the tree.
                        if ((this.FindControl<TextBox>("RemiseAmountTextBox")?.IsFocused == true ||
                             this.FindControl<TextBox>("RemisePercentTextBox")?.IsFocused == true) &&
                            vm.ValiderRemiseCommand.CanExecute(null))
                        {
                            vm.ValiderRemiseCommand.Execute(null);
                            k.Handled = true;
                        }
                    }
                };
            }

            if (App.Services != null)
            {
                // If no LicenseService is resolved, the licence flags and the watermark keep their
                // defaults.
                var license = App.Services.GetService(typeof(LicenseService)) as LicenseService;
                if (license != null)
                {
                    bool isTrial = license.IsTrial;
                    IsLicenseTrial = isTrial;
                    // A full licence can always save as a ticket. A trial licence can do so only
                    // when the SV:TICKET module is active, so a trial without that module gives
                    // false.
                    CanSaveAsTicket = !isTrial || license.IsModuleActif("SV:TICKET");

                    if (this.FindControl<TextBlock>("TrialWatermarkTextBlock") is { } watermark)
                    {
                        watermark.IsVisible = isTrial;
                    }


                }
            }
        };
    }

    private static Control BuildLibelleItem()
    {
        var textBlock = new TextBlock();
        // Libelle resolves against the DataContext the item inherits, such as a list entry.
        textBlock.Bind(TextBlock.TextProperty, new Binding("Libelle"));
        return textBlock;
    }

    private static Control BuildTvaLine()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var tauxTextBlock = new TextBlock { FontSize = 12 };
        grid.Children.Add(tauxTextBlock);
        // G29 prints the rate without trailing zeros, so a rate of 18.00 shows as "TVA (18 %)".
        tauxTextBlock.Bind(TextBlock.TextProperty, new Binding("Taux") { StringFormat = "TVA ({0:G29} %)" });
        // The resource observable keeps the colour in step with later changes to the TextSecondary
        // resource.
        tauxTextBlock.Bind(TextBlock.ForegroundProperty, tauxTextBlock.GetResourceObservable("TextSecondary"));

        var montantTextBlock = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        grid.Children.Add(montantTextBlock);
        Grid.SetColumn(montantTextBlock, 1);
        // N0 rounds to whole units with culture group separators, so 1234567.4 displays as
        // "1,234,567 FCFA" under an English culture.
        montantTextBlock.Bind(TextBlock.TextProperty, new Binding("Montant") { StringFormat = "{0:N0} FCFA" });
        montantTextBlock.Bind(TextBlock.ForegroundProperty, montantTextBlock.GetResourceObservable("TextPrimary"));

        return grid;
    }
}
