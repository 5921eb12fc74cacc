/*
 * Traces the stock movements of one lot number and lets the user export them. Each search opens a
 * fresh AppDbContext, loads rows through LotQueryService, shows them in the grid and summarizes
 * quantities in, quantities sold and identified clients. Export writes the last loaded rows to
 * Excel at a path returned by the caller's picker callback. Only the second constructor wires the
 * buttons, and it searches on open when a number was passed.
 */
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Views;

public partial class LotTraceWindow : Window
{
    private readonly Func<string, Task<string?>>? _pickExcelPath;
    private List<LotTraceRow> _rows = new();
    /// <summary>
    /// The number the current rows were loaded for, so the export is named after them even if the
    /// text box was edited since.
    /// </summary>
    private string _rowsNumero = "lot";

    public LotTraceWindow()
    {
        InitializeComponent();
    }

    public LotTraceWindow(string numero, Func<string, Task<string?>> pickExcelPath) : this()
    {
        _pickExcelPath = pickExcelPath;
        LotBox.Text = numero;
        SearchButton.Click += async (_, _) => await LoadAsync();
        CloseButton.Click += (_, _) => Close();
        ExportButton.Click += async (_, _) => await ExportAsync();
        Opened += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(LotBox.Text)) await LoadAsync();
            else LotBox.Focus();
        };
    }

    private async Task LoadAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            string numero = LotBox.Text?.Trim() ?? string.Empty;
            // If the query throws, _rows and the grid keep the previous results.
            _rows = await LotQueryService.TraceAsync(db, numero);
            _rowsNumero = numero;
            Grid.ItemsSource = _rows;
            TitleText.Text = "Traçabilité du lot " + numero;
            // Negates the client-linked outflows, e.g. quantities -2 and -3 give 5 sold.
            decimal sold = -_rows.Where(r => r.Quantity < 0 && r.Client.Length > 0).Sum(r => r.Quantity);
            // Distinct named clients only; the counter-sale label is not counted.
            int clients = _rows.Where(r => r.Client.Length > 0 && r.Client != "Client comptant")
                .Select(r => r.Client).Distinct().Count();
            SummaryText.Text = _rows.Count == 0
                ? "Aucun mouvement pour ce numéro de lot."
                : $"{_rows.Count} mouvement(s) • entré(s) : {_rows.Where(r => r.Quantity > 0).Sum(r => r.Quantity)}" +
                  $" • vendu(s) : {sold} • {clients} client(s) identifié(s)";
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "LotTraceWindow");
            SummaryText.Text = "Recherche impossible : " + ex.Message;
        }
    }

    private async Task ExportAsync()
    {
        // There is nothing to export before a search returns rows, or when the window was built
        // without a picker.
        if (_rows.Count == 0 || _pickExcelPath is null) return;
        string numero = _rowsNumero;
        string? path = await _pickExcelPath($"tracabilite_lot_{numero}_{DateTime.Now:yyyyMMdd}.xlsx");
        // A null path means the picker was cancelled.
        if (path is null) return;
        try
        {
            LotExportService.ExportTraceExcel(numero, _rows, path);
            SummaryText.Text = "Exporté : " + path;
        }
        catch (Exception ex) { SummaryText.Text = "Export impossible : " + ex.Message; }
    }
}
