/*
 * Lets the user close a cash session by counting bills and coins per denomination and entering the
 * amounts actually seen for each non-cash payment mode. The rows are built in code, and their text
 * boxes are kept in dictionaries keyed by denomination or by mode, so that Recalculate and the
 * confirm handler can read them back. Only admins and the "Comptable" role see the expected
 * amounts and discrepancies; everyone else does a blind count. On confirm, the counts are
 * serialized, a note is required when a visible discrepancy exists, the session is closed through
 * CashRegisterService, and A4 and 80mm Z-report PDFs are written before the window closes with the
 * closed session as its result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CloseCashSessionWindow : Window
{
    /// <summary>
    /// Denomination values for the configured currency, largest first; each value is the key into
    /// _qtyBoxes and _subtotalBlocks.
    /// </summary>
    private readonly int[] _denominations;
    private readonly Dictionary<int, TextBox> _qtyBoxes = new();
    private readonly Dictionary<int, TextBlock> _subtotalBlocks = new();

    private readonly CashSession _session;
    /// <summary>
    /// One expected row per non-cash payment mode. It drives both the rows built on screen and the
    /// reconciliation rows built when the observed amounts are collected.
    /// </summary>
    private readonly List<CashSessionNonCashReconciliationRow> _nonCashExpectedRows = new();
    /// <summary>
    /// Lookups by Mode ignore case, so "Wave" and "WAVE" resolve to the same observed box and delta
    /// label.
    /// </summary>
    private readonly Dictionary<string, TextBox> _nonCashObservedBoxes =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextBlock> _nonCashDeltaBlocks =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only when _canViewExpected is true; in a blind close it stays 0 and is never shown.
    /// </summary>
    private decimal _expectedCash;
    private bool _canViewExpected;
    /// <summary>
    /// Counted once in InitWindow. A positive count disables the confirm button and is checked
    /// again in OnConfirmCloseClick.
    /// </summary>
    private int _pendingDraftsCount;

    /// <summary>
    /// Set only after CloseSessionAsync succeeds, and also passed as the dialog result; Cancel
    /// leaves it null.
    /// </summary>
    public CashSession? ClosedSession { get; private set; }

    /// <summary>
    /// Looks up a theme resource for the current theme variant and falls back to parsing the hex
    /// string when the key is missing or does not hold a brush, so colors follow light and dark
    /// themes.
    /// </summary>
    private IBrush ResolveBrush(string key, string fallbackHex)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var res) && res is IBrush b) return b;
        return Brush.Parse(fallbackHex);
    }

    /// <summary>
    /// A null currency is treated as FCFA, and input is trimmed and upper-cased, so " xof " matches
    /// the FCFA set of 12 values; any unknown code gets the generic 12-value list.
    /// </summary>
    public static int[] GetDenominationsForCurrency(string currency) => (currency ?? "FCFA").Trim().ToUpperInvariant() switch
    {
        "FCFA" or "XOF" or "XAF" => new[] { 10000, 5000, 2000, 1000, 500, 250, 200, 100, 50, 25, 10, 5 },
        "GNF" => new[] { 20000, 10000, 5000, 2000, 1000, 500, 100 },
        "EUR" or "€" => new[] { 500, 200, 100, 50, 20, 10, 5, 2, 1 },
        "USD" or "CAD" or "$" => new[] { 100, 50, 20, 10, 5, 2, 1 },
        "GBP" or "£" => new[] { 50, 20, 10, 5, 2, 1 },
        "MAD" or "TND" or "DZD" => new[] { 200, 100, 50, 20, 10, 5, 2, 1 },
        _ => new[] { 10000, 5000, 2000, 1000, 500, 200, 100, 50, 20, 10, 5, 1 }
    };

    /// <summary>
    /// With no active session an empty CashSession is used; InitWindow then skips the database
    /// queries because they run only for a positive Id.
    /// </summary>
    public CloseCashSessionWindow()
        : this(CashRegisterService.GetActiveSession() ?? new CashSession())
    {
    }

    public CloseCashSessionWindow(CashSession session)
    {
        // Must come before InitWindow, which writes to the named controls that InitializeComponent
        // creates.
        InitializeComponent();
        // The currency is read once, so the denomination rows do not change if the setting changes
        // while the window is open.
        _denominations = GetDenominationsForCurrency(AppConfig.Currency);
        _session = session ?? new CashSession();
        InitWindow();
    }

    private void InitWindow()
    {
        TxtSessionInfo.Text = $"Session N° {_session.Numero} • Ouverte par {_session.CaissierNom} ({_session.FormattedDateOuverture})";
        TxtDenominationsTitle.Text = $"Comptage par coupures ({AppConfig.Currency})";

        // Default checkboxes from settings
        ChkOpenThermalZReport.IsChecked = AppConfig.AutoPrintReceipt;

        var currentUser = CurrentSession.CurrentUser;
        // The role comparison is exact and case-sensitive; a null user always gets the blind
        // close.
        _canViewExpected = currentUser != null && (currentUser.IsAdmin || currentUser.Role == "Comptable");

        PnlAdminComparison.IsVisible = _canViewExpected;
        PnlBlindNotice.IsVisible = !_canViewExpected;

        if (_canViewExpected)
        {
            // The expected cash is queried only for users allowed to see it, so a blind close
            // never loads or displays it.
            _expectedCash = CashRegisterService.ComputeExpectedCash(_session.Id);
            TxtEspecesAttendues.Text = AppConfig.FormatAmount(_expectedCash);
        }
        else
        {
            _expectedCash = 0;
            TxtEspecesAttendues.Text = string.Empty;
            LblNotes.Text = "Observations de clôture (facultatif)";
        }

        _nonCashExpectedRows.Clear();
        if (_session.Id > 0)
        {
            using var db = new AppDbContext();
            // Sales still in "Brouillon" status tied to this session block the close until they
            // are finalized or deleted.
            _pendingDraftsCount = db.Sales.Count(s => s.CashSessionId == _session.Id && s.Statut == "Brouillon");
            if (_pendingDraftsCount > 0)
            {
                PnlDraftWarning.IsVisible = true;
                TxtDraftWarning.Text = $"Il reste {_pendingDraftsCount} vente(s) en attente (brouillon) rattachée(s) à cette session. Vous devez la finaliser ou la supprimer avant de pouvoir clôturer la caisse.";
                BtnConfirmClose.IsEnabled = false;
            }

            // Reuses the same context so the expected non-cash rows come from the same connection
            // as the draft count.
            _nonCashExpectedRows.AddRange(
                CashRegisterService.ComputeSessionNonCashExpected(_session.Id, db));
        }

        // The builders fill the control dictionaries, so they must run before Recalculate, which
        // reads them; Recalculate also sets the initial zero subtotals and the discrepancy colors.
        BuildDenominationRows();
        BuildNonCashReconciliationRows();
        Recalculate();
    }

    private void BuildDenominationRows()
    {
        // Clearing the panel and both dictionaries first lets the method be called again without
        // leaving duplicate rows or stale boxes.
        PnlDenominations.Children.Clear();
        _qtyBoxes.Clear();
        _subtotalBlocks.Clear();

        var rowSurface = ResolveBrush("SurfaceCard", "#FFFFFF");
        var rowBorder = ResolveBrush("BorderSubtle", "#E2E8F0");
        var denomBg = ResolveBrush("AccentSoftBg", "#EFF6FF");
        var denomBrush = ResolveBrush("AccentText", "#1D4ED8");
        var subtotalBrush = ResolveBrush("TextPrimary", "#0F172A");

        foreach (var denomValue in _denominations)
        {
            var rowBorderCtrl = new Border
            {
                Background = rowSurface,
                BorderBrush = rowBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6)
            };

            // The star column is an empty spacer that pushes the quantity box and subtotal to the
            // right edge; column 1 gets no child.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };

            // 1. Denomination label / coin
            var denomBgBorder = new Border
            {
                Background = denomBg,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = AppConfig.FormatAmount(denomValue),
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    Foreground = denomBrush
                }
            };
            Grid.SetColumn(denomBgBorder, 0);

            // 2. Quantity input
            var qtyBox = new TextBox
            {
                Text = "0",
                Width = 70,
                Height = 32,
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 8, 0)
            };
            Grid.SetColumn(qtyBox, 2);
            // Every keystroke in any quantity box triggers a full recount of all denominations and
            // both discrepancies.
            qtyBox.TextChanged += (_, _) => Recalculate();

            // 3. Subtotal
            var subtotalText = new TextBlock
            {
                Text = AppConfig.FormatAmount(0),
                Width = 95,
                TextAlignment = Avalonia.Media.TextAlignment.Right,
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = subtotalBrush,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(subtotalText, 3);

            grid.Children.Add(denomBgBorder);
            grid.Children.Add(qtyBox);
            grid.Children.Add(subtotalText);
            rowBorderCtrl.Child = grid;

            PnlDenominations.Children.Add(rowBorderCtrl);

            // Keyed by the denomination value; the currency lists contain no repeated value, so
            // each row keeps its own box.
            _qtyBoxes[denomValue] = qtyBox;
            _subtotalBlocks[denomValue] = subtotalText;
        }
    }

    private void BuildNonCashReconciliationRows()
    {
        PnlNonCashRows.Children.Clear();
        _nonCashObservedBoxes.Clear();
        _nonCashDeltaBlocks.Clear();

        // With no non-cash sales the whole section is hidden and no boxes exist, so the
        // reconciliation yields an empty list and a zero total.
        if (_nonCashExpectedRows.Count == 0)
        {
            PnlNonCashSection.IsVisible = false;
            return;
        }

        PnlNonCashSection.IsVisible = true;
        BrdNonCashSummary.IsVisible = _canViewExpected;
        TxtNonCashHint.Text = _canViewExpected
            ? "Comparez le montant attendu en logiciel au solde réellement reçu sur chaque téléphone / terminal marchand."
            : "Saisissez le montant constaté sur chaque téléphone Mobile Money / terminal (clôture à l'aveugle).";

        var rowSurface = ResolveBrush("SurfaceCard", "#FFFFFF");
        var rowBorder = ResolveBrush("BorderSubtle", "#E2E8F0");
        var labelBrush = ResolveBrush("TextPrimary", "#0F172A");
        var mutedBrush = ResolveBrush("TextSecondary", "#64748B");

        foreach (var expectedRow in _nonCashExpectedRows)
        {
            var card = new Border
            {
                Background = rowSurface,
                BorderBrush = rowBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7)
            };

            var stack = new StackPanel { Spacing = 4 };

            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            var modeLabel = new TextBlock
            {
                Text = $"{expectedRow.Mode} ({expectedRow.TransactionCount} op.)",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = labelBrush,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(modeLabel, 0);
            headerGrid.Children.Add(modeLabel);

            if (_canViewExpected)
            {
                var expectedLabel = new TextBlock
                {
                    Text = $"Attendu : {expectedRow.FormattedExpected}",
                    FontSize = 11,
                    Foreground = mutedBrush,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                };
                Grid.SetColumn(expectedLabel, 1);
                headerGrid.Children.Add(expectedLabel);
            }

            var inputGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            // Privileged users start with the expected amount filled in, so each delta first shows
            // "✓ Juste". Blind users start empty, which counts as 0 until they type.
            var observedBox = new TextBox
            {
                Text = _canViewExpected
                    ? expectedRow.ExpectedAmount.ToString(CultureInfo.InvariantCulture)
                    : string.Empty,
                Height = 32,
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                PlaceholderText = "Montant constaté (" + AppConfig.Currency + ")"
            };
            observedBox.TextChanged += (_, __) => Recalculate();
            Grid.SetColumn(observedBox, 0);
            inputGrid.Children.Add(observedBox);

            // Hidden in a blind close, so the per-mode discrepancy is never visible there even
            // though Recalculate does not update it in that case.
            var deltaLabel = new TextBlock
            {
                Text = "✓ Juste",
                FontSize = 11.5,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                IsVisible = _canViewExpected
            };
            Grid.SetColumn(deltaLabel, 1);
            inputGrid.Children.Add(deltaLabel);

            stack.Children.Add(headerGrid);
            stack.Children.Add(inputGrid);
            card.Child = stack;

            PnlNonCashRows.Children.Add(card);
            _nonCashObservedBoxes[expectedRow.Mode] = observedBox;
            _nonCashDeltaBlocks[expectedRow.Mode] = deltaLabel;
        }
    }

    /// <summary>
    /// Reads each observed box after removing spaces and no-break spaces and turning commas into
    /// dots, so "12 500,50" parses as 12500.50 in the invariant culture. Empty, unparseable or
    /// negative text counts as 0, and so does "1,234.5", which becomes "1.234.5". Each row carries
    /// the expected and observed amounts, and the total sums the rows' Discrepancy values.
    /// </summary>
    private List<CashSessionNonCashReconciliationRow> CollectNonCashReconciliation(out decimal totalNonCashEcart)
    {
        var rows = new List<CashSessionNonCashReconciliationRow>();
        totalNonCashEcart = 0;

        foreach (var expectedRow in _nonCashExpectedRows)
        {
            decimal observed = 0;
            if (_nonCashObservedBoxes.TryGetValue(expectedRow.Mode, out var box)
                && decimal.TryParse(
                    (box.Text ?? string.Empty).Replace(" ", "").Replace("\u00A0", "").Replace(",", ".").Trim(),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var parsed)
                && parsed >= 0)
            {
                observed = parsed;
            }

            var row = new CashSessionNonCashReconciliationRow
            {
                Mode = expectedRow.Mode,
                TransactionCount = expectedRow.TransactionCount,
                ExpectedAmount = expectedRow.ExpectedAmount,
                ObservedAmount = observed
            };
            totalNonCashEcart += row.Discrepancy;
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Multiplies each parsed quantity by its denomination; for example, 3 notes of 5000 give a
    /// subtotal of 15000. A negative or unparseable quantity shows a subtotal of 0 and adds
    /// nothing. The counted total is always shown, but the comparison with expected amounts is
    /// refreshed only for privileged users.
    /// </summary>
    private void Recalculate()
    {
        decimal totalEspeces = 0;
        foreach (var denom in _denominations)
        {
            if (_qtyBoxes.TryGetValue(denom, out var qtyBox))
            {
                if (int.TryParse(qtyBox.Text?.Trim() ?? "0", out var qty) && qty >= 0)
                {
                    var subtotal = denom * (decimal)qty;
                    totalEspeces += subtotal;
                    if (_subtotalBlocks.TryGetValue(denom, out var subtotalText))
                    {
                        subtotalText.Text = AppConfig.FormatAmount(subtotal);
                    }
                }
                else
                {
                    if (_subtotalBlocks.TryGetValue(denom, out var subtotalText))
                    {
                        subtotalText.Text = AppConfig.FormatAmount(0);
                    }
                }
            }
        }

        TxtTotalCompte.Text = AppConfig.FormatAmount(totalEspeces);

        // Runs even in a blind close; its rows and total are only used inside the privileged
        // branch below.
        var nonCashRows = CollectNonCashReconciliation(out var totalNonCashEcart);

        if (_canViewExpected)
        {
            var successBg = ResolveBrush("SuccessBg", "#DCFCE7");
            var successFg = ResolveBrush("SuccessFg", "#15803D");
            var warningBg = ResolveBrush("WarningBg", "#FEF3C7");
            var warningFg = ResolveBrush("WarningFg", "#D97706");
            var dangerBg = ResolveBrush("DangerBg", "#FEE2E2");
            var dangerFg = ResolveBrush("DangerFg", "#DC2626");

            foreach (var row in nonCashRows)
            {
                if (!_nonCashDeltaBlocks.TryGetValue(row.Mode, out var deltaLabel))
                {
                    continue;
                }

                // Colors follow the sign of each discrepancy: zero is success, positive is a
                // warning and negative is danger.
                if (row.Discrepancy == 0)
                {
                    deltaLabel.Text = "✓ Juste";
                    deltaLabel.Foreground = successFg;
                }
                else
                {
                    deltaLabel.Text = row.Discrepancy > 0
                        ? "+" + AppConfig.FormatAmount(row.Discrepancy)
                        : AppConfig.FormatAmount(row.Discrepancy);
                    deltaLabel.Foreground = row.Discrepancy > 0 ? warningFg : dangerFg;
                }
            }

            TxtNonCashEcart.Text = AppConfig.FormatAmount(totalNonCashEcart);
            TxtNonCashEcart.Foreground = totalNonCashEcart == 0
                ? successFg
                : (totalNonCashEcart > 0 ? warningFg : dangerFg);

            // Counted minus expected: counting 98000 against an expected 100000 gives -2000, shown
            // as "Déficit" in the danger colors, while +2000 would show "Excédent".
            decimal ecart = totalEspeces - _expectedCash;
            TxtEcart.Text = AppConfig.FormatAmount(ecart);

            if (ecart == 0)
            {
                BrdEcart.Background = successBg;
                TxtEcart.Foreground = successFg;
                TxtEcartStatut.Text = "✓ Juste";
                TxtEcartStatut.Foreground = successFg;
            }
            else
            {
                BrdEcart.Background = ecart > 0 ? warningBg : dangerBg;
                TxtEcart.Foreground = ecart > 0 ? warningFg : dangerFg;
                TxtEcartStatut.Text = ecart > 0 ? "Excédent" : "Déficit";
                TxtEcartStatut.Foreground = ecart > 0 ? warningFg : dangerFg;
            }

            // The label states the note is mandatory as soon as either the cash or the non-cash
            // discrepancy is non-zero; the check in OnConfirmCloseClick enforces this.
            LblNotes.Text = (ecart != 0 || totalNonCashEcart != 0)
                ? "Commentaire justificatif (OBLIGATOIRE en cas d'écart)"
                : "Notes de clôture (facultatif)";
        }
    }

    /// <summary>
    /// An async void event handler; any failure from the close call is caught below and shown in
    /// TxtError, and the window stays open.
    /// </summary>
    private async void OnConfirmCloseClick(object? sender, RoutedEventArgs e)
    {
        TxtError.IsVisible = false;
        var currentUser = CurrentSession.CurrentUser;
        if (currentUser == null)
        {
            TxtError.Text = "Utilisateur non authentifié.";
            TxtError.IsVisible = true;
            return;
        }

        if (_pendingDraftsCount > 0)
        {
            TxtError.Text = "Impossible de clôturer la caisse : des ventes en attente sont toujours rattachées à cette session.";
            TxtError.IsVisible = true;
            return;
        }

        // Each denomination is stored under its string form, for example {"10000":2,"500":0}. A
        // failed parse leaves qty at 0 and negatives are clamped to 0, which matches the total
        // Recalculate displays.
        var dict = new Dictionary<string, int>();
        decimal totalEspeces = 0;
        foreach (var denom in _denominations)
        {
            int qty = 0;
            if (_qtyBoxes.TryGetValue(denom, out var qtyBox))
            {
                int.TryParse(qtyBox.Text?.Trim() ?? "0", out qty);
            }
            dict[denom.ToString()] = Math.Max(0, qty);
            totalEspeces += denom * (decimal)Math.Max(0, qty);
        }

        var denominationsJson = JsonSerializer.Serialize(dict);
        var nonCashJson = CashRegisterService.SerializeNonCashReconciliation(
            CollectNonCashReconciliation(out var totalNonCashEcart));

        var notes = TxtNotes.Text?.Trim();

        try
        {
            if (_canViewExpected)
            {
                // The expected cash is queried again rather than reusing _expectedCash, so the
                // check uses the value at confirm time instead of the one loaded when the window
                // opened.
                decimal expected = CashRegisterService.ComputeExpectedCash(_session.Id);
                decimal ecart = totalEspeces - expected;

                // The justification note is enforced only for privileged users; a blind close is
                // never blocked for a discrepancy it cannot show. The message names a cash gap
                // first when both gaps exist.
                if ((ecart != 0 || totalNonCashEcart != 0) && string.IsNullOrWhiteSpace(notes))
                {
                    TxtError.Text = ecart != 0
                        ? "Un écart de caisse est constaté. Veuillez saisir un commentaire justificatif avant de valider la clôture."
                        : "Un écart de rapprochement Mobile Money / hors espèces est constaté. Veuillez saisir un commentaire justificatif avant de valider la clôture.";
                    TxtError.IsVisible = true;
                    TxtNotes.Focus();
                    return;
                }
            }

            // The non-cash details are passed as JSON together with their total discrepancy; if
            // this call throws, ClosedSession stays null and the outer catch reports the error.
            var closed = await CashRegisterService.CloseSessionAsync(
                _session.Id,
                currentUser.Id,
                totalEspeces,
                denominationsJson,
                notes,
                detailRapprochementNonEspecesJson: nonCashJson,
                ecartNonEspeces: totalNonCashEcart);

            ClosedSession = closed;

            // Report failures are only logged, because the session is already closed at this point
            // and the window must still close with its result.
            try
            {
                string rptDir = Path.Combine(AppConfig.DataDirectory, "reports");
                if (!Directory.Exists(rptDir)) Directory.CreateDirectory(rptDir);
                // Slashes in the session number are replaced so they are not treated as directory
                // separators in the file name.
                string a4OutPath = Path.Combine(rptDir, $"RapportZ_{ClosedSession.Numero.Replace('/', '_')}_A4.pdf");
                string thermalOutPath = Path.Combine(rptDir, $"RapportZ_{ClosedSession.Numero.Replace('/', '_')}_80mm.pdf");

                // Both PDFs are always generated; the flag hides expected amounts and
                // discrepancies from blind users on the reports too.
                PdfExportService.GenerateZReportA4Pdf(ClosedSession, a4OutPath, canViewExpectedAndDiscrepancy: _canViewExpected);
                PdfExportService.GenerateZReportTicket80mmPdf(ClosedSession, thermalOutPath, canViewExpectedAndDiscrepancy: _canViewExpected);

                // Each file is opened only when its checkbox is ticked; the thermal checkbox
                // defaults to the auto-print receipt setting.
                if (ChkOpenZReport.IsChecked == true) FileService.OpenFile(a4OutPath);
                if (ChkOpenThermalZReport.IsChecked == true) FileService.OpenFile(thermalOutPath);
            }
            catch (Exception exReport)
            {
                LoggerService.LogException(exReport, "GenerateZReportOnClose");
            }

            Close(ClosedSession);
        }
        catch (Exception ex)
        {
            TxtError.Text = ex.Message;
            TxtError.IsVisible = true;
        }
    }

    /// <summary>
    /// Returns null as the dialog result, so the caller can tell a cancel apart from a completed
    /// close.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        ClosedSession = null;
        Close(null);
    }
}
