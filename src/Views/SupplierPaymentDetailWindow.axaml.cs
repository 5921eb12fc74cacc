/*
 * Shows one supplier payment chosen by id. When the window loads, a single untracked query reads
 * the payment with its supplier, treasury account, cash session, user and allocations, and fills a
 * field list and an allocation list. Each allocation row is labelled from the supplier's matching
 * debt. The loaded payment is kept so the export button can pass it to the host's callback. Load
 * and export errors are logged and shown in the title.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Read-only detail of a committed supplier payment (règlement) : date, supplier, amount, mode (cash account
/// or bank/cheque), reference, allocation rows, and the PDF export action (wired by the host).
/// </summary>
public partial class SupplierPaymentDetailWindow : Window
{
    /// <summary>
    /// The parameterless constructor passes 0 here.
    /// </summary>
    private readonly int _paymentId;
    /// <summary>
    /// When this is null, the export button does nothing.
    /// </summary>
    private readonly Func<SupplierPayment, Task>? _exportPdfAsync;
    /// <summary>
    /// Stays null until LoadAsync finds the row, and stays null if no row is found.
    /// </summary>
    private SupplierPayment? _payment;

    /// <summary>
    /// Id 0 with no export callback.
    /// </summary>
    public SupplierPaymentDetailWindow() : this(0, null) { }

    public SupplierPaymentDetailWindow(int paymentId, Func<SupplierPayment, Task>? exportPdfAsync)
    {
        InitializeComponent();
        _paymentId = paymentId;
        _exportPdfAsync = exportPdfAsync;
        // Loading is deferred to the Loaded event. Because LoadAsync catches its own exceptions,
        // this lambda never propagates them.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            await using var ctx = new AppDbContext();
            var row = await ctx.SupplierPayments.AsNoTracking()
                .Include(p => p.Supplier)
                .Include(p => p.TreasuryAccount)
                .Include(p => p.CashSession)
                .Include(p => p.User)
                .Include(p => p.Allocations)
                .FirstOrDefaultAsync(p => p.Id == _paymentId);
            _payment = row;
            if (_payment == null)
            {
                TxtTitle.Text = "Règlement introuvable";
                return;
            }

            TxtTitle.Text = "Règlement " + _payment.Numero;
            var fields = new List<DetailField>
            {
                new DetailField("Date", AppConfig.FormatDateTime(_payment.Date)),
                new DetailField("Fournisseur", _payment.SupplierName),
                new DetailField("Mode", _payment.ModeDisplay),
                new DetailField("Montant", _payment.FormattedMontant),
                new DetailField("Référence", _payment.ReferenceDisplay),
            };
            // Account and session rows are added only when the payment is linked to them.
            if (_payment.TreasuryAccount != null)
                fields.Add(new DetailField("Compte de trésorerie", _payment.TreasuryAccount.DisplayCodeAndName));
            if (_payment.CashSession != null)
                fields.Add(new DetailField("Session de caisse", _payment.CashSession.Numero));
            fields.Add(new DetailField("Saisi par", _payment.User?.Nom ?? "—"));
            if (!string.IsNullOrWhiteSpace(_payment.Notes))
                fields.Add(new DetailField("Notes", _payment.Notes!));
            IcFields.ItemsSource = fields;

            // Only this supplier's debts are loaded, and they are indexed by Key. Two debts with
            // the same Key make ToDictionary throw, which ends in the catch below.
            var debts = (await ctx.SupplierDebts.AsNoTracking()
                    .Where(d => d.SupplierId == _payment.SupplierId)
                    .ToListAsync())
                .ToDictionary(d => d.Key);
            IcAllocations.ItemsSource = _payment.Allocations.Select(a =>
            {
                // The lookup key joins source type and id with a colon, so type Invoice with id 12
                // gives "Invoice:12". When no debt matches, d is null and the label falls back to
                // type and id.
                debts.TryGetValue($"{a.SourceType}:{a.SourceId}", out var d);
                var label = d != null
                    ? $"{d.Piece} — {d.NatureDisplay} du {d.FormattedDate} (échéance {d.FormattedEcheance})"
                    : $"{a.SourceType} #{a.SourceId}";
                return new DetailField(label, AppConfig.FormatAmount(a.Montant));
            }).ToList();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierPaymentDetailWindow.LoadAsync");
            TxtTitle.Text = "Chargement impossible : " + ex.Message;
        }
    }

    /// <summary>
    /// This is an async void handler, so nothing awaits it and its exceptions must be caught here.
    /// Export is skipped silently if loading failed or no callback was given.
    /// </summary>
    private async void OnExportPdfClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_payment != null && _exportPdfAsync != null)
                await _exportPdfAsync(_payment);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierPaymentDetailWindow.OnExportPdfClick");
            TxtTitle.Text = "Export PDF impossible : " + ex.Message;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
