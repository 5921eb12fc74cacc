using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Services.Reports;
using System.Collections.ObjectModel;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre de rendu d'un rapport de consultation : cartes de synthèse + blocs narratifs vectoriels.
/// </summary>
public partial class ConsultationWindow : Window
{
    /// <summary>Lie un rapport déjà construit à la fenêtre.</summary>
    public void SetReport(ConsultationReport report)
    {
        Title = report.Title + " — " + report.Subject;

        TxtTitle.Text = report.Title;
        TxtSubtitle.Text = report.Subtitle;

        var cards = new ObservableCollection<KpiCard>();
        foreach (var (label, value, tone) in report.Kpis)
            cards.Add(new KpiCard { Label = label, Value = value, Foreground = ToneBrush(tone) });
        // Assigning a fresh collection replaces any earlier cards, so calling SetReport again
        // rebuilds the list instead of appending to it.
        KpiItems.ItemsSource = cards;

        var blocks = new ObservableCollection<ReportBlockRow>();
        // Title and Caption are copied onto the row so the template can hide them when null or
        // empty, while Block feeds the vector view.
        foreach (var b in report.Blocks) blocks.Add(new ReportBlockRow { Title = b.Title, Block = b, Caption = b.Caption });
        BlockItems.ItemsSource = blocks;
    }

    /// <summary>
    /// Any tone other than Success, Warning or Danger falls back to the indigo brush. Each call
    /// builds a new brush.
    /// </summary>
    private static IBrush ToneBrush(ReportBlockTone tone) => tone switch
    {
        ReportBlockTone.Success => new SolidColorBrush(Color.Parse("#22C55E")),
        ReportBlockTone.Warning => new SolidColorBrush(Color.Parse("#F59E0B")),
        ReportBlockTone.Danger => new SolidColorBrush(Color.Parse("#EF4444")),
        _ => new SolidColorBrush(Color.Parse("#6366F1"))
    };

    private void BtnPdf_Click(object? sender, RoutedEventArgs e) { Close(); }
    private void BtnExcel_Click(object? sender, RoutedEventArgs e) { Close(); }
    private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close();
}

// ── Sous-types de liaison XAML (déclarés dans le même .cs, même espace de noms que le partiel généré) ──

/// <summary>Carte de synthèse : libellé, valeur, couleur de surlignage.</summary>
public sealed class KpiCard
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// This grey is used only when a card is created without a tone brush.
    /// </summary>
    public IBrush Foreground { get; set; } = new SolidColorBrush(Color.Parse("#CDD3DE"));
    public string Detail { get; set; } = "";
    /// <summary>
    /// Drives the detail line's visibility, so a null or empty Detail hides it.
    /// </summary>
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
}

/// <summary>Ligne de bloc narratif : titre, bloc vectoriel, légende.</summary>
public sealed class ReportBlockRow
{
    public string? Title { get; set; }
    public ReportBlock? Block { get; set; }
    public string? Caption { get; set; }
}
