/*
 * Manages accounting settings in a window whose controls are enabled according to two permissions
 * of the current session user. The window also pre-fills default dates and starts loading its
 * data. The chart of accounts is loaded once into a cached list. Each keystroke in the search box,
 * or each change of the class filter, re-filters that list in memory for the grid. Adding an
 * account opens a modal dialog built in code, which validates the input, rejects duplicate
 * numbers, saves through a short-lived AppDbContext, logs, and closes with true so the list is
 * reloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingSettingsWindow : Window
{
    /// <summary>
    /// Full account list ordered by Numero, replaced on each LoadAccountsAsync; FilterAccounts
    /// reads only this cache and never queries the database.
    /// </summary>
    private List<Account> _allAccounts = new();

    public AccountingSettingsWindow()
    {
        InitializeComponent();

        // Vérification des droits d'administration comptable
        var user = CurrentSession.CurrentUser;
        // With no signed-in user the flag is false, so every management control stays disabled.
        bool canManage = user != null && user.CanManageAccountingSettings;

        BtnAddAccount.IsEnabled = canManage;
        BtnSaveMappings.IsEnabled = canManage;
        BtnCreateFy.IsEnabled = canManage;
        TxtNewFyLibelle.IsEnabled = canManage;
        DpNewFyStart.IsEnabled = canManage;
        DpNewFyEnd.IsEnabled = canManage;

        // Sous-permissions de verrouillage et clôture
        bool canManageLocks = user != null && user.CanLockPeriods;
        // Locking and closing controls follow a separate permission, so a user may hold one set of
        // rights without the other.
        TabLocking.IsEnabled = canManageLocks;
        BtnSaveLock.IsEnabled = canManageLocks;
        DpLockDate.IsEnabled = canManageLocks;
        BtnClosePeriod.IsEnabled = canManageLocks;
        DpClosePeriodDate.IsEnabled = canManageLocks;
        TxtClosePeriodMotif.IsEnabled = canManageLocks;

        // Pré-remplir la date de clôture avec la veille
        DpClosePeriodDate.SelectedDate = new DateTimeOffset(DateTime.Today.AddDays(-1));

        // Events de filtrage du plan comptable
        TxtSearchAccount.KeyUp += (s, e) => FilterAccounts();
        CmbClassFilter.SelectionChanged += (s, e) => FilterAccounts();

        // Pré-remplir l'exercice suivant par défaut
        int nextYear = DateTime.Today.Year + 1;
        // Defaults describe the whole next calendar year, from 1 January to 31 December of
        // Today.Year + 1.
        TxtNewFyLibelle.Text = $"Exercice {nextYear}";
        DpNewFyStart.SelectedDate = new DateTimeOffset(new DateTime(nextYear, 1, 1));
        DpNewFyEnd.SelectedDate = new DateTimeOffset(new DateTime(nextYear, 12, 31));

        // The call is not awaited, so the window can appear before its data has arrived.
        LoadAllDataAsync();
    }

    /// <summary>
    /// Each load is awaited before the next starts, so the loads run in this fixed order.
    /// </summary>
    private async Task LoadAllDataAsync()
    {
        await LoadAccountsAsync();
        await LoadMappingsAsync();
        await LoadFiscalYearsAsync();
        await LoadPeriodLockAsync();
        await LoadExpenseCategoriesAsync();
    }

    private async Task LoadAccountsAsync()
    {
        using var db = new AppDbContext();
        _allAccounts = await db.Accounts.OrderBy(a => a.Numero).ToListAsync();
        FilterAccounts();
    }

    private void FilterAccounts()
    {
        var filtered = _allAccounts.AsEnumerable();

        // Matching is a case-insensitive substring test on number or label, so searching "605"
        // finds account 6051.
        string? search = TxtSearchAccount.Text?.Trim().ToLower();
        if (!string.IsNullOrWhiteSpace(search))
        {
            filtered = filtered.Where(a => a.Numero.ToLower().Contains(search) || a.Libelle.ToLower().Contains(search));
        }

        // Index 0 applies no class filter; any other index is used directly as the class number,
        // so index 6 keeps accounts whose Classe is 6, and the combo box items must stay in that
        // order.
        if (CmbClassFilter.SelectedIndex > 0)
        {
            int selectedClass = CmbClassFilter.SelectedIndex;
            filtered = filtered.Where(a => a.Classe == selectedClass);
        }

        // ToList hands the grid a materialized list rather than a deferred query over the cache.
        DgAccounts.ItemsSource = filtered.ToList();
    }

    private async void OnAddAccountClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the SurfaceCard brush for the current theme when it resolves to a brush,
            // otherwise white.
            var panelBg = this.TryFindResource("SurfaceCard", this.ActualThemeVariant, out var res) && res is Avalonia.Media.IBrush ib ? (Avalonia.Media.IBrush)res : Avalonia.Media.Brushes.White;

            var inputDialog = new Window
            {
                Title = "Ajouter un compte SYSCOHADA",
                Width = 460, Height = 360,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Background = panelBg
            };

            var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 12 };

            panel.Children.Add(new TextBlock { Text = "Numéro de compte (ex: 6051, commence par 1 à 7) : *", FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 12 });
            var txtNum = new TextBox { PlaceholderText = "Numéro de compte..." };
            panel.Children.Add(txtNum);

            panel.Children.Add(new TextBlock { Text = "Intitulé du compte : *", FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 12 });
            var txtLib = new TextBox { PlaceholderText = "Libellé complet du compte..." };
            panel.Children.Add(txtLib);

            panel.Children.Add(new TextBlock { Text = "Sens normal :", FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 12 });
            var cmbSens = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            cmbSens.ItemsSource = new List<string> { "Debit", "Credit" };
            cmbSens.SelectedIndex = 0;
            panel.Children.Add(cmbSens);

            var txtErr = new TextBlock { Text = "", Foreground = Avalonia.Media.Brushes.Red, FontSize = 11 };
            panel.Children.Add(txtErr);

            var btnPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10, Margin = new Avalonia.Thickness(0, 10, 0, 0) };
            var btnCancel = new Button { Content = "Annuler" };
            // A false result tells the caller not to reload.
            btnCancel.Click += (s2, e2) => inputDialog.Close(false);

            var btnSave = new Button { Content = "Créer le compte" };
            btnSave.Classes.Add("accent");
            btnSave.Click += async (s2, e2) =>
            {
                string num = txtNum.Text?.Trim() ?? "";
                string lib = txtLib.Text?.Trim() ?? "";

                // Only the length and the first character are checked: "6051" passes, while "6",
                // "8000" or an empty entry show the message and keep the dialog open.
                if (string.IsNullOrWhiteSpace(num) || num.Length < 2 || !char.IsDigit(num[0]) || num[0] < '1' || num[0] > '7')
                {
                    txtErr.Text = "Le numéro doit comporter au moins 2 chiffres et débuter par 1, 2, 3, 4, 5, 6 ou 7.";
                    return;
                }
                if (string.IsNullOrWhiteSpace(lib))
                {
                    txtErr.Text = "L'intitulé est obligatoire.";
                    return;
                }

                // The class is the leading digit, so "6051" gives class 6.
                int cl = int.Parse(num.Substring(0, 1));
                // Falls back to "Debit" when nothing is selected.
                string sens = cmbSens.SelectedItem?.ToString() ?? "Debit";

                try
                {
                    using var db = new AppDbContext();
                    // Exact-number check before insert, so a duplicate only shows a message and
                    // the dialog stays open.
                    if (await db.Accounts.AnyAsync(a => a.Numero == num))
                    {
                        txtErr.Text = $"Le compte {num} existe déjà.";
                        return;
                    }

                    // Accounts added here are always active, non-system and typed "Autre".
                    var acc = new Account
                    {
                        Numero = num,
                        Libelle = lib,
                        Classe = cl,
                        SensNormal = sens,
                        Type = "Autre",
                        Actif = true,
                        EstSysteme = false
                    };
                    db.Accounts.Add(acc);
                    await db.SaveChangesAsync();

                    LoggerService.Log("COMPTA", $"Création du compte [{acc.Numero}] {acc.Libelle} par {CurrentSession.CurrentUser?.Nom}");
                    // True is returned only after a successful save and log, which triggers the
                    // reload below.
                    inputDialog.Close(true);
                }
                catch (Exception ex)
                {
                    // Database errors are shown inside the dialog, which stays open for a retry.
                    txtErr.Text = $"Erreur : {ex.Message}";
                }
            };

            btnPanel.Children.Add(btnCancel);
            btnPanel.Children.Add(btnSave);
            panel.Children.Add(btnPanel);

            inputDialog.Content = panel;

            // Waits for the modal dialog to close; the account list is refreshed only on a true
            // result.
            bool ok = await inputDialog.ShowDialog<bool>(this);
            if (ok)
            {
                await LoadAccountsAsync();
            }
        }
        catch (Exception ex)
        {
            // Failures while building or showing the dialog are logged only, with no message shown
            // to the user.
            LoggerService.LogException(ex, "AccountingSettingsWindow.OnAddAccountClick");
        }
    }
}
