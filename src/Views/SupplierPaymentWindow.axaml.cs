/*
 * Part of the supplier payment window, adding a helper that hides the window's error display.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierPaymentWindow : Window
{
    /// <summary>
    /// Only visibility changes, so any text already in TxtError stays in the control.
    /// </summary>
    private void HideError() => TxtError.IsVisible = false;
}
