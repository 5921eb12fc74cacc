/*
 * Drives a help window in which the user browses help topics or training modules, searches them,
 * and opens two generated PDF documents. The constructor wires every control event before calling
 * Open, so the tab-check changes Open makes already reach their handlers. ShowList fills TopicList
 * from one of two HelpService collections. Search swaps TopicList for a result list while a query
 * is typed. Whatever path is taken, the selected HelpTopic ends in ShowTopic, which stores it as
 * CurrentTopic and renders its blocks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Help;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

public partial class HelpCenterWindow : Window
{
    /// <summary>
    /// Chains to the constructor taking a nullable string.
    /// </summary>
    public HelpCenterWindow() : this(null)
    {
    }

    /// <summary>Ouvre le centre d'aide sur une rubrique (ou la première si aucune n'est donnée).</summary>
    public HelpCenterWindow(string? topicId)
    {
        InitializeComponent();
        TopicsTab.IsCheckedChanged += OnTabChanged;
        TrainingTab.IsCheckedChanged += OnTrainingTabChanged;
        TopicList.SelectionChanged += OnTopicSelected;
        ResultList.SelectionChanged += OnResultSelected;
        SearchBox.TextChanged += OnSearchTextChanged;
        GlossaryButton.Click += OnGlossaryClick;
        ShortcutsButton.Click += OnShortcutsClick;
        ManualButton.Click += OnManualClick;
        TrainingButton.Click += OnTrainingGuideClick;
        CloseButton.Click += OnCloseClick;
        KeyDown += OnKeyDown;
        // Runs after the handlers are attached, so the tab checked inside Open already updates the
        // list.
        Open(topicId);
    }

    /// <summary>Rubrique courante.</summary>
    public HelpTopic? CurrentTopic { get; private set; }

    /// <summary>Ouvre l'aide sur une rubrique précise (ou la première).</summary>
    public void Open(string? topicId)
    {
        var module = HelpService.GetTraining(topicId);
        // A training module id wins, then an ordinary topic id, then the first topic; with no
        // topics at all the window is left unchanged.
        var topic = module ?? HelpService.Get(topicId) ?? HelpService.Topics.FirstOrDefault();
        if (topic == null) return;

        // Réinitialise la recherche : le texte saisi s'appliquerait à l'onglet choisi.
        SearchBox.Text = string.Empty;

        // If this changes the tab, its handler fills the list and selects the first item; the
        // assignments below then replace that choice with the requested topic.
        if (module != null) TrainingTab.IsChecked = true;
        else TopicsTab.IsChecked = true;

        // When the tab handler already set this collection, the call returns early; select is
        // false so the first item never overrides the requested topic.
        ShowList(module != null, select: false);
        TopicList.SelectedItem = topic;
        ShowTopic(topic);
    }

    /// <summary>Affiche l'un des deux onglets : les rubriques, ou le parcours de formation.</summary>
    private void ShowList(bool training, bool select = true)
    {
        var items = training ? HelpService.TrainingModules : HelpService.Topics;
        // Re-choosing the tab that already shows this collection keeps the user's current
        // selection instead of jumping back to the first item.
        if (ReferenceEquals(TopicList.ItemsSource, items))
            return;
        TopicList.ItemsSource = items;
        ListTitle.Text = training
            ? "Modules de formation"
            : "Rubriques";
        if (select && items.Count > 0)
        {
            TopicList.SelectedItem = items[0];
            ShowTopic(items[0]);
        }
    }

    private void ShowTopic(HelpTopic topic)
    {
        CurrentTopic = topic;
        TopicContent.Content = MarkdownPresenter.Build(topic.Blocks);
        // Scrolls back to the top so a new topic is not shown at the previous topic's scroll
        // position.
        ContentScroll.Offset = default;
    }

    private void Search(string? query)
    {
        // Blank or whitespace text counts as no search and brings back the normal list.
        var searching = !string.IsNullOrWhiteSpace(query);
        var results = searching ? HelpService.Search(query) : null;

        ResultList.ItemsSource = results;
        // The null-forgiving accesses only run when searching is true, because && and ?: stop
        // first otherwise.
        ResultList.IsVisible = searching && results!.Count > 0;
        NoResultText.IsVisible = searching && results!.Count == 0;
        TopicList.IsVisible = !searching;

        // With three hits the title reads "3 résultat(s)"; without a query it shows the active
        // tab's title.
        ListTitle.Text = searching
            ? $"{results!.Count} résultat(s)"
            : TrainingTab.IsChecked == true
                ? "Modules de formation"
                : "Rubriques";
    }

    private async Task OpenTrainingGuideAsync()
    {
        // Disabling the button blocks a second click while the guide is generated; finally
        // re-enables it even after an error.
        TrainingButton.IsEnabled = false;
        try
        {
            // EnsureTrainingGuide runs on a worker thread so the window stays responsive during
            // generation.
            var path = await Task.Run(ManualPdfService.EnsureTrainingGuide);
            FileService.OpenFile(path);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "HelpCenterWindow.OpenTrainingGuide");
            // The failure is logged first, then shown to the user in a dialog this method awaits.
            await new ConfirmDialog(
                UserError.From(ex, "Le guide de formation n'a pas pu être ouvert"),
                true).ShowDialog<bool>(this);
        }
        finally { TrainingButton.IsEnabled = true; }
    }

    private async Task OpenManualAsync()
    {
        // Same pattern as the training guide: disabled during the work, restored in finally.
        ManualButton.IsEnabled = false;
        try
        {
            // Génère au besoin, une première fois, le PDF du manuel.
            var path = await Task.Run(ManualPdfService.EnsureManual);
            FileService.OpenFile(path);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "HelpCenterWindow.OpenManual");
            await new ConfirmDialog(
                UserError.From(ex, "Le manuel n'a pas pu être ouvert"),
                true).ShowDialog<bool>(this);
        }
        finally { ManualButton.IsEnabled = true; }
    }

    private void OnTabChanged(object? sender, RoutedEventArgs e)
    {
        if (TopicsTab.IsChecked == true) ShowList(training: false);
    }

    private void OnTrainingTabChanged(object? sender, RoutedEventArgs e)
    {
        if (TrainingTab.IsChecked == true) ShowList(training: true);
    }

    /// <summary>
    /// An event handler must return void; OpenTrainingGuideAsync catches its own exceptions.
    /// </summary>
    private async void OnTrainingGuideClick(object? sender, RoutedEventArgs e) => await OpenTrainingGuideAsync();

    private void OnTopicSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (TopicList.SelectedItem is HelpTopic topic) ShowTopic(topic);
    }

    private void OnResultSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Shows the hit's topic without changing the selection in the hidden topic list.
        if (ResultList.SelectedItem is HelpSearchResult hit) ShowTopic(hit.Topic);
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e) => Search(SearchBox.Text);

    /// <summary>
    /// Open checks training modules first, then topics, so this id shows whichever one matches.
    /// </summary>
    private void OnGlossaryClick(object? sender, RoutedEventArgs e) => Open("11-glossaire");

    private void OnShortcutsClick(object? sender, RoutedEventArgs e) => Open("12-raccourcis");

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private async void OnManualClick(object? sender, RoutedEventArgs e) => await OpenManualAsync();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the window like the Close button.
        if (e.Key == Key.Escape) Close();
    }
}
