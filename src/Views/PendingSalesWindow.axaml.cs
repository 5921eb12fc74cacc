/*
 * Avalonia window for pending sales that gives its view model a modal confirmation dialog and
 * closes with the sale the view model reports.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
namespace Mon_Gestionnaire_Pro.Views
{
    public partial class PendingSalesWindow : Window
    {
        public PendingSalesWindow() { InitializeComponent(); }

        public PendingSalesWindow(PendingSalesViewModel vm) : this()
        {
            DataContext = vm;
            vm.ConfirmAsync = async msg =>
            {
                var c = new ConfirmDialog(msg);
                // Owned by this window; the view model's await resumes when the dialog closes.
                return await c.ShowDialog<bool>(this);
            };
            // The sale becomes this window's dialog result for whoever awaited it.
            vm.RequestClose += sale => Close(sale);
        }
    }
}
