/*
 * Lets the user pick a customer from an in-memory list of active customers that is filtered as
 * they type, or create one on the spot, and closes with the chosen customer as the dialog result.
 * The constructor wires the handlers and loads the list once. Each change to the search text
 * re-filters that list and preselects the first match. Selection, the cash-customer shortcut and
 * quick creation each set SelectedCustomer and pass it to Close, while the close button and Escape
 * close with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Views;

public partial class QuickCustomerPickerWindow : Window
{
    // Source de vérité : liste complète des clients
    private List<Customer> _allCustomers = [];

    // Client sélectionné — null si annulé, sinon accessible par le caller
    public Customer? SelectedCustomer { get; private set; }

    public QuickCustomerPickerWindow()
    {
        InitializeComponent();
        TxtSearch.TextChanged += OnSearchTextChanged;
        TxtSearch.KeyDown += OnSearchKeyDown;
        LstCustomers.KeyDown += OnListKeyDown;
        KeyDown += OnWindowKeyDown;
        Loaded += OnWindowLoaded;
        // FilterCustomers reads TxtSearch and LstCustomers, so loading must come after
        // InitializeComponent has created those controls.
        LoadCustomers();
    }

    private void LoadCustomers()
    {
        // Le snapshot des clients actifs est chargé en mémoire pour permettre un
        // filtrage instantané lors des frappes sans requêtes SQL répétitives.
        using var db = new AppDbContext();
        // Only active customers are loaded, sorted by name, and the context is disposed when the
        // method returns.
        _allCustomers = [.. db.Customers
            .Where(c => c.Actif)
            .OrderBy(c => c.Nom)];
        FilterCustomers();
    }

    // Filtrage instantané en mémoire par nom ou téléphone
    private void FilterCustomers()
    {
        var q = TxtSearch.Text?.Trim().ToLowerInvariant() ?? string.Empty;

        // An empty query shows the full list itself. Otherwise names are matched
        // case-insensitively while phones are matched as typed. For example, "du" matches both
        // "Dupont" and "Leduc".
        var filtered = string.IsNullOrEmpty(q)
            ? _allCustomers
            : [.. _allCustomers
                .Where(c => c.Nom.ToLowerInvariant().Contains(q)
                         || (c.Telephone != null && c.Telephone.Contains(q)))];

        LstCustomers.ItemsSource = filtered;

        // Premier élément actif par défaut pour permettre l'entrée clavier immédiate
        if (filtered.Count > 0)
            LstCustomers.SelectedIndex = 0;
    }

    private void OnSelectCustomerClick(object? sender, RoutedEventArgs e)
    {
        // With no selected item nothing happens, so Enter on an empty result leaves the window
        // open.
        if (LstCustomers.SelectedItem is Customer c)
        {
            SelectedCustomer = c;
            Close(SelectedCustomer);
        }
    }

    private void OnCustomerDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (LstCustomers.SelectedItem is Customer c)
        {
            SelectedCustomer = c;
            Close(SelectedCustomer);
        }
    }

    private void OnSelectCashCustomerClick(object? sender, RoutedEventArgs e)
    {
        // Cache mémoire pour éviter un round-trip SQLite
        var cashCustomer = _allCustomers.FirstOrDefault(c => c.IsClientComptant);

        // Fallback DB si le client comptant n'est pas dans le cache
        if (cashCustomer == null)
        {
            // This query reads the whole table, inactive rows included, and matches the exact name
            // rather than the IsClientComptant flag.
            using var db = new AppDbContext();
            cashCustomer = db.Customers
                .FirstOrDefault(c => c.Nom == "Client comptant");
        }
        // If neither lookup finds a customer, this closes with null, just like cancelling.
        SelectedCustomer = cashCustomer;
        Close(SelectedCustomer);
    }

    // ── Panel création rapide ───────────────────────────────────────────────

    private void OnToggleNewCustomerClick(object? sender, RoutedEventArgs e)
    {
        // The two panels are swapped, so only one is visible at a time; cancelling swaps them
        // back.
        PnlNewCustomer.IsVisible = true;
        PnlList.IsVisible = false;
        // Pre-remplir le nom avec ce que l'utilisateur a déjà tapé
        TxtNewNom.Text = TxtSearch.Text?.Trim() ?? string.Empty;
        TxtNewPhone.Text = string.Empty;
        TxtNewError.Text = string.Empty;
        TxtNewNom.Focus();
    }

    private void OnCancelNewCustomerClick(object? sender, RoutedEventArgs e)
    {
        PnlNewCustomer.IsVisible = false;
        PnlList.IsVisible = true;
        TxtSearch.Focus();
    }

    private void OnSaveNewCustomerClick(object? sender, RoutedEventArgs e)
    {
        TxtNewError.Text = string.Empty;
        var nom = TxtNewNom.Text?.Trim();
        var tel = TxtNewPhone.Text?.Trim() ?? string.Empty;

        // A blank or whitespace-only name is rejected and focus returns to the name field. An
        // empty phone is allowed.
        if (string.IsNullOrWhiteSpace(nom))
        {
            TxtNewError.Text = "Le nom du client est obligatoire.";
            TxtNewNom.Focus();
            return;
        }

        try
        {
            using var db = new AppDbContext();
            var newCustomer = new Customer
            {
                Nom = nom,
                Telephone = tel,
                Type = "Particulier",
                Actif = true,
                DateCreation = DateTime.Now
            };
            db.Customers.Add(newCustomer);
            db.SaveChanges();

            // Retourner le client créé directement
            SelectedCustomer = newCustomer;
            // The new customer is not added to _allCustomers, because the window closes right
            // away.
            Close(SelectedCustomer);
        }
        catch (Exception ex)
        {
            // On a save failure the window stays open on the creation panel, showing the exception
            // message so the user can retry.
            TxtNewError.Text = "Erreur : " + ex.Message;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        SelectedCustomer = null;
        Close(null);
    }

    // ── Clavier ─────────────────────────────────────────────────────────────

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        FilterCustomers();
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Flèche bas : passer dans la liste
        if (e.Key == Key.Down && LstCustomers.ItemCount > 0)
        {
            // Down always jumps to the first item, not the next one, and marking it handled keeps
            // the key from also moving the caret.
            LstCustomers.SelectedIndex = 0;
            LstCustomers.Focus();
            e.Handled = true;
            return;
        }

        // Enter confirms the item FilterCustomers preselected, so typing and pressing Enter picks
        // the first match.
        if (e.Key == Key.Enter)
            OnSelectCustomerClick(this, new RoutedEventArgs());
    }

    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            OnSelectCustomerClick(this, new RoutedEventArgs());
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // This handler is on the window, so Escape also closes while the creation panel is open
        // and discards what was typed.
        if (e.Key == Key.Escape)
            Close(null);
    }

    private void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        TxtSearch.Focus();
    }
}
