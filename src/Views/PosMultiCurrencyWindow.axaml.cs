/*
 * Lets the operator settle an FCFA amount due with foreign cash: pick a currency, enter or adjust
 * its rate and the amount received, and see the FCFA equivalent and the change or shortfall. Saved
 * rates are loaded once at construction. Each edit of the rate or amount reruns
 * MultiCurrencyCashService.Compute and stores the outcome in _lastResult. Apply recomputes, can
 * persist the rate, and closes with that result as the dialog value. Cancel closes with null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class PosMultiCurrencyWindow : Window
    {
        private readonly decimal _totalDueFcfa;
        private readonly Dictionary<string, decimal> _rates;
        private MultiCurrencyPaymentResult? _lastResult;

        /// <summary>Résultat confirmé par l'opérateur (null si annulé).</summary>
        public MultiCurrencyPaymentResult? Result { get; private set; }

        /// <summary>Constructeur vide requis par Avalonia.</summary>
        public PosMultiCurrencyWindow() : this(0m) { }

        public PosMultiCurrencyWindow(decimal totalDueFcfa)
        {
            InitializeComponent();

            // Negative totals are clamped to zero.
            _totalDueFcfa = Math.Max(0m, totalDueFcfa);
            _rates = MultiCurrencyCashService.LoadRates();

            TxtDueFcfa.Text = AppConfig.FormatAmount(_totalDueFcfa);

            // Items follow DefaultRates order, so SelectedIndex doubles as an index into
            // DefaultRates in SelectedCode.
            CmbCurrency.ItemsSource = MultiCurrencyCashService.DefaultRates
                .Select(r => $"{r.Code} — {r.Name} ({r.Symbol})")
                .ToList();
            CmbCurrency.SelectedIndex = 0;

            TxtRate.TextChanged += (_, _) => Recalculate();
            TxtForeignAmount.TextChanged += (_, _) => Recalculate();

            // Touche Entrée dans le montant reçu = valider.
            TxtForeignAmount.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && BtnApply.IsEnabled)
                {
                    e.Handled = true;
                    // Enter reuses the Apply path, and only while the button is enabled.
                    OnApplyClick(this, new RoutedEventArgs());
                }
            };

            Loaded += (_, _) => TxtForeignAmount.Focus();
        }

        /// <summary>
        /// An out-of-range index such as -1 falls back to "EUR".
        /// </summary>
        private string SelectedCode =>
            CmbCurrency.SelectedIndex >= 0 && CmbCurrency.SelectedIndex < MultiCurrencyCashService.DefaultRates.Length
                ? MultiCurrencyCashService.DefaultRates[CmbCurrency.SelectedIndex].Code
                : "EUR";

        private void OnCurrencyChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Charger le taux mémorisé (ou le défaut indicatif).
            string code = SelectedCode;
            // A currency with no saved rate gets this fixed fallback.
            decimal rate = _rates.TryGetValue(code, out var saved) ? saved : 655.957m;
            // Prints at most three decimals with a dot, e.g. 600 becomes "600" and 655.957 stays
            // "655.957".
            TxtRate.Text = rate.ToString("0.###", CultureInfo.InvariantCulture);
            Recalculate();
        }

        private void OnQuickNoteClick(object? sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string amount)
            {
                TxtForeignAmount.Text = amount;
            }
        }

        private void Recalculate()
        {
            // Spaces are removed and commas become dots, so "1 250,5" parses as 1250.5 under the
            // invariant culture.
            string rawRate = (TxtRate.Text ?? string.Empty).Replace(" ", "").Replace(",", ".").Trim();
            string rawForeign = (TxtForeignAmount.Text ?? string.Empty).Replace(" ", "").Replace(",", ".").Trim();

            // A failed parse leaves the value at 0, so Compute receives zero instead of throwing.
            decimal.TryParse(rawRate, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal rate);
            decimal.TryParse(rawForeign, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal foreign);

            _lastResult = MultiCurrencyCashService.Compute(_totalDueFcfa, SelectedCode, foreign, rate);

            TxtEquivalentFcfa.Text = AppConfig.FormatAmount(_lastResult.EquivalentFcfa);
            TxtChangeFcfa.Text = _lastResult.IsSufficient
                ? AppConfig.FormatAmount(_lastResult.ChangeDueFcfa)
                : "Manque " + AppConfig.FormatAmount(_lastResult.RemainingFcfa);

            // A zero rate or a zero equivalent keeps Apply disabled, which also blocks the Enter
            // shortcut.
            BtnApply.IsEnabled = _lastResult.EquivalentFcfa > 0m && rate > 0m;
        }

        private void OnApplyClick(object? sender, RoutedEventArgs e)
        {
            // Recomputes so the result matches the current text before it is returned.
            Recalculate();
            if (_lastResult is null || _lastResult.EquivalentFcfa <= 0m) return;

            if (ChkSaveRate.IsChecked == true && _lastResult.RateToFcfa > 0m)
            {
                MultiCurrencyCashService.SaveRate(_lastResult.CurrencyCode, _lastResult.RateToFcfa);
                // Any error while writing settings is ignored; the dialog still closes with the
                // result.
                try { AppConfig.SaveSettingsAs(CurrentSession.CurrentUser, null); } catch { }
            }

            Result = _lastResult;
            // The result is set on Result and also passed to Close, so the caller gets it either
            // way.
            Close(Result);
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            Result = null;
            Close(null);
        }
    }
}
