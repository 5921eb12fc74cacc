/*
 * Code-behind for a settings view that sends named button clicks to duplicate-resolution actions
 * on the bound SettingsViewModel, and moves focus to a grid on Enter in two selectors. Both
 * actions do nothing unless DataContext is a SettingsViewModel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();

        // One handler on the view catches Click events bubbling from any descendant button,
        // matches them by Name, and marks matches handled; other buttons pass through.
        AddHandler(Avalonia.Controls.Button.ClickEvent, (sender, args) =>
        {
            if (args.Source is not Avalonia.Controls.Button b) return;
            if (b.Name == "BtnDupKeepA") { ResoudreDoublonEnPage(gardeA: true); args.Handled = true; return; }
            if (b.Name == "BtnDupKeepB") { ResoudreDoublonEnPage(gardeA: false); args.Handled = true; return; }
            if (b.Name == "BtnDupPickA") { ChoisirDoublonViaVM(gardeA: true); args.Handled = true; return; }
            if (b.Name == "BtnDupPickB") { ChoisirDoublonViaVM(gardeA: false); args.Handled = true; return; }
        });

        // Tunnel routing lets the view see keys before the selector does; a selector missing from
        // the markup is skipped.
        AncienSelect?.AddHandler(InputElement.KeyDownEvent, OnSelectKeyDown, RoutingStrategies.Tunnel);
        NouveauSelect?.AddHandler(InputElement.KeyDownEvent, OnSelectKeyDown, RoutingStrategies.Tunnel);
    }

    private void ResoudreDoublonEnPage(bool gardeA)
    {
        if (DataContext is not SettingsViewModel vm) return;
        var hors = vm.HorsResultats;
        if (hors.Count == 0) return;
        // Only the first entry is resolved per click.
        var modele = hors[0];
        var a = (modele.JsonA ?? "").Trim();
        var b = (modele.JsonB ?? "").Trim();
        // Both sides must hold non-blank text, or nothing happens.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return;
        vm.ResoudreDoublonEnPage(modele, a, b, gardeA ? "A" : "B", isFolderA: true);
    }

    private void ChoisirDoublonViaVM(bool gardeA)
    {
        if (DataContext is not SettingsViewModel vm) return;
        var n = vm.ResoudreDoublonsSelectionnes(gardeA);
        Avalonia.Input.KeyboardNavigation.SetTabOnceActiveElement(this, null);
    }

    private void OnSelectKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Enter coming from a TextBox is left alone.
        if (e.Key == Avalonia.Input.Key.Enter && sender is not TextBox)
        {
            var dg = this.FindControl<DataGrid>("PagePickerGrid");
            dg?.Focus();
            // Selects the grid's first row after focus moves.
            dg?.SelectedIndex = 0;
            e.Handled = true;
        }
    }

    public void BindDuplicateRoute(OrganisationViewModel route, SettingsViewModel dupVm)
    {
        return;
    }
}
