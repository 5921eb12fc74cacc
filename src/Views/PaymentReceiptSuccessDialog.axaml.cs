/*
 * Shows a finished payment receipt's customer, formatted amount, payment mode, settled sale count
 * and new balance, and offers close and print buttons. Printing is handed to the caller-assigned
 * PrintReceiptAsync callback, and any exception it throws is logged rather than rethrown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using System;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

public partial class PaymentReceiptSuccessDialog : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, which is why the print handler checks
    /// it.
    /// </summary>
    private readonly PaymentReceiptModel _receipt = null!;

    /// <summary>
    /// If unset when Print is clicked, the click does nothing.
    /// </summary>
    public Func<PaymentReceiptModel, Task>? PrintReceiptAsync { get; set; }

    public PaymentReceiptSuccessDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so the named controls exist before their
    /// texts are set.
    /// </summary>
    public PaymentReceiptSuccessDialog(PaymentReceiptModel receipt) : this()
    {
        _receipt = receipt;
        CustomerNameText.Text = receipt.Customer.Nom;
        AmountPaidText.Text = AppConfig.FormatAmount(receipt.MontantTotal);
        // For example, mode "Cash" with reference "A12" shows "Cash (Réf: A12)", while a blank or
        // whitespace reference shows only "Cash".
        PaymentModeText.Text = string.IsNullOrWhiteSpace(receipt.Reference) 
            ? receipt.Mode 
            : $"{receipt.Mode} (Réf: {receipt.Reference})";
        SettledSalesCountText.Text = $"{receipt.SettledSales.Count} vente(s)";
        NewBalanceText.Text = AppConfig.FormatAmount(receipt.NouveauSolde);

        CloseButton.Click += (_, _) => Close();

        PrintReceiptButton.Click += async (_, _) =>
        {
            // The handler is an async lambda with nothing awaiting it, so this catch is the only
            // place a failed print is handled.
            try
            {
                if (PrintReceiptAsync != null && _receipt != null)
                {
                    await PrintReceiptAsync(_receipt);
                }
            }
            catch (Exception ex)
            {
                Mon_Gestionnaire_Pro.Services.LoggerService.LogException(ex, "PaymentReceiptSuccessDialog.PrintReceipt");
            }
        };
    }
}
