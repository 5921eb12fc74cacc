using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>Fenêtre du Mode Caisse — POS plein écran optimisé ultra-rapide</summary>
public partial class CashModePOSWindow : Window
{
    public CashModePOSWindow()
    {
        InitializeComponent();
        ShowActivated = true;
        // Topmost stays on only until Opened, so the window first shows above the main window and
        // is released right after.
        Topmost = true;
        ZIndex = 900;            // au-dessus de la fenêtre principale
        Focusable = true;

        this.Opened  += (s, e) =>
        {
            Focus();            // focus clavier sur la fenêtre Mode Caisse
            Topmost = false;    // libérer après ouverture : TextBox natives fonctionnelles
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        // Drops the view model reference so bindings stop targeting it once the window is closed.
        DataContext = null;
        base.OnClosed(e);
    }
}
