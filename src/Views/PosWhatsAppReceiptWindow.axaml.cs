/*
 * Prefills a sale's receipt text and a phone number for the user to edit, then passes both to
 * WhatsAppReceiptService.OpenWhatsApp; the dialog result is true only if that call does not throw.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.Views;

public partial class PosWhatsAppReceiptWindow : Window
{
    public PosWhatsAppReceiptWindow() : this(new Sale(), null)
    {
    }

    public PosWhatsAppReceiptWindow(Sale sale, string? customerPhone, decimal? pointsEarned = null, decimal? pointsBalance = null)
    {
        InitializeComponent();
        // A phone passed by the caller is used first, then the sale customer's telephone, and an
        // empty string if both are null.
        TxtPhone.Text = customerPhone ?? sale.Customer?.Telephone ?? string.Empty;
        TxtMessage.Text = WhatsAppReceiptService.BuildReceiptMessage(sale, null, pointsEarned, pointsBalance, null);
        // Focus is set once the window has loaded.
        Loaded += (_, _) => TxtPhone.Focus();
    }

    private void OnSendClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            WhatsAppReceiptService.OpenWhatsApp(TxtPhone.Text, TxtMessage.Text ?? string.Empty);
            Close(true);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PosWhatsAppReceiptWindow.OnSendClick");
            // Failures are logged and reported to the caller as false instead of being rethrown.
            Close(false);
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
