using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Services.Help;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Rend une aide structurée (<see cref="Markdown"/>) en contrôles Avalonia : titres, paragraphes,
/// listes et tableaux. Les couleurs passent par les ressources du thème (y compris le mode sombre).
/// Les tableaux utilisent des colonnes proportionnelles pour s'adapter au conteneur, sans
/// défilement horizontal.
/// </summary>
public static class MarkdownPresenter
{
    private const string TitleKey = "TextPrimary";
    private const string BodyKey = "TextSecondary";
    private const string AccentKey = "AccentText";
    private const string LineKey = "BorderSubtle";
    private const string HeaderBgKey = "SurfaceSubtle";
    private const string CardBgKey = "SurfaceCard";
    // Le code reprend les couleurs accent adoucies, plus discrètes qu'un fond accent plein.
    private const string CodeBgKey = "AccentSoftBg";
    private const string CodeFgKey = "AccentSoftFg";

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property,
        Control resourceHost, string key)
    {
        // The binding follows the resource observable, so colours update when the theme switches
        // without rebuilding the controls. The key is resolved from the host's position in the
        // visual tree.
        target.Bind(property, resourceHost.GetResourceObservable(key));
    }

    /// <summary>Les onglets de Paramètres, lorsque la référence en est un (« Paramètres > … »).</summary>
    private static readonly (string Label, string Tab)[] SettingsTabs =
    {
        ("Général", "Général"),
        ("Entreprise", "Entreprise"),
        ("Utilisateurs", "Utilisateurs"),
        ("Modules", "Modules"),
        ("Sécurité", "Sécurité"),
        ("Sauvegarde", "Sauvegarde"),
        ("Données", "Données"),
        ("Journal d'audit", "JournalAudit"),
        ("Soutenir le projet", "Soutien"),
    };

    /// <summary>
    /// Appelé lorsque l'utilisateur active un chemin d'Aide qui ouvre une fenêtre de Paramètres
    /// — l'onglet voulu en argument. La fenêtre d'aide n'a pas à connaître <c>MainWindow</c> :
    /// l'hôte branche cet événement sur la navigation.
    /// </summary>
    public static System.Action<string>? SettingsLinkClicked { get; set; }

    /// <summary>
    /// Reconnaît une référence de menu au format « Paramètres &gt; … » et rend l'onglet
    /// correspondant, ou <c>null</c> lorsqu'il n'y en a pas (la référence est alors inerte).
    /// </summary>
    private static string? SettingsTabOf(string text)
    {
        // Trimming each part lets "Paramètres > Modules" and "Paramètres>Modules" give the same
        // parts. The first part must still equal "Paramètres" exactly, including case and accent.
        var parts = text.Split('>', System.StringSplitOptions.TrimEntries);
        if (parts.Length < 2 || parts[0] != "Paramètres")
        {
            return null;
        }
        // The lookup yields a default tuple when no label matches, whose Tab is null, so an
        // unknown tab stays plain text. Matching is a case-insensitive prefix test, so "Sécurité >
        // Mots de passe" still resolves to the Sécurité tab, and the first matching label in array
        // order wins.
        return SettingsTabs.FirstOrDefault(t => parts[1].StartsWith(t.Label,
            System.StringComparison.OrdinalIgnoreCase)).Tab;
    }

    /// <summary>
    /// Un bloc de texte. Sur un renvoi vers Paramètres, <c>**gras**</c> marque un onglet cliquable.
    /// </summary>
    private static TextBlock Text(string text, double size, string foregroundKey,
        FontWeight weight = FontWeight.Normal)
    {
        var block = new TextBlock
        {
            FontSize = size,
            FontWeight = weight,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = size * 1.5
        };
        BindResource(block, TextBlock.ForegroundProperty, block, foregroundKey);

        // Chaque onglet est validé ici, a la construction : si le nom n'a pas valeur d'onglet,
        // `Inlines` ne reçoit qu'une Run — aucun bouton ne peut jamais ouvrir une fenêtre absente.
        foreach (var span in Markdown.Spans(text))
        {
            // Links are decided once, when the text is built. If no handler is attached yet, the
            // bold text becomes a plain Run and never turns into a link later, even if a handler
            // is attached afterwards.
            if (span.Bold && SettingsLinkClicked is not null && SettingsTabOf(span.Text) is { } tab)
            {
                var link = new TextBlock
                {
                    Text = span.Text,
                    FontSize = size,
                    FontWeight = FontWeight.Bold,
                    TextDecorations = Avalonia.Media.TextDecorations.Underline,
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                    // Un <Button> ajouterait son rembourrage et sa bordure aux limites de la ligne.
                };
                BindResource(link, TextBlock.ForegroundProperty, link, AccentKey);
                ToolTip.SetTip(link, $"Ouvrir cet onglet des Paramètres");
                // The handler is read again at click time, so clearing it after building makes the
                // link do nothing instead of throwing.
                link.PointerPressed += (_, _) => SettingsLinkClicked?.Invoke(tab);
                // Centring on the baseline keeps the embedded link roughly level with the
                // surrounding runs on the same line.
                block.Inlines!.Add(new InlineUIContainer(link)
                {
                    BaselineAlignment = BaselineAlignment.Center,
                });
                continue;
            }

            var run = new Run(span.Text);
            if (span.Bold)
            {
                run.FontWeight = FontWeight.Bold;
            }
            // A span that is both bold and code ends up SemiBold, because this assignment
            // overwrites the Bold set just above.
            if (span.Code)
            {
                // Un soulignement ambre dans un texte sombre ressortait comme une tache jaune ;
                // le fond teinté et le bleu sont le vocabulaire déjà utilisé partout dans l'UI.
                run.FontWeight = FontWeight.SemiBold;
                BindResource(run, TextElement.BackgroundProperty, block, CodeBgKey);
                BindResource(run, TextElement.ForegroundProperty, block, CodeFgKey);
            }
            block.Inlines!.Add(run);
        }
        return block;
    }

    /// <summary>
    /// Construit le contenu. <paramref name="compact"/> est le mode de l'aide d'écran : tout y est
    /// un peu plus petit et plus serré, parce que la fenêtre est plus étroite.
    /// </summary>
    public static StackPanel Build(System.Collections.Generic.IEnumerable<MarkdownBlock> blocks,
        bool compact = false)
    {
        var body = compact ? 12.5 : 13.5;
        var panel = new StackPanel { Spacing = compact ? 8 : 10 };

        foreach (var block in blocks)
        {
            switch (block.Kind)
            {
                case MarkdownBlockKind.Heading:
                    // The heading size depends on the level and the mode. In normal mode, level 1
                    // is 22, level 2 is 17 and deeper levels are 14.5. In compact mode they are
                    // 17, 14.5 and 13.
                    var title = Text(block.Text, block.Level == 1 ? (compact ? 17 : 22)
                        : block.Level == 2 ? (compact ? 14.5 : 17) : (compact ? 13 : 14.5), TitleKey,
                        FontWeight.Bold);
                    // Level 1 headings get no top margin, so the document starts flush. Lower
                    // levels get 6 (compact) or 12 of extra space before them.
                    title.Margin = new Thickness(0, block.Level == 1 ? 0 : (compact ? 6 : 12), 0, 0);
                    panel.Children.Add(title);
                    if (block.Level == 2 && !compact)
                    {
                        // Un filet sous les titres de chapitre, comme les fiches d'aide.
                        var rule = new Border { Height = 1, Margin = new Thickness(0, -4, 0, 0) };
                        BindResource(rule, Border.BackgroundProperty, rule, LineKey);
                        panel.Children.Add(rule);
                    }
                    break;

                case MarkdownBlockKind.Paragraph:
                    panel.Children.Add(Text(block.Text, body, BodyKey));
                    break;

                case MarkdownBlockKind.BulletList:
                case MarkdownBlockKind.NumberedList:
                    var list = new StackPanel { Spacing = 5 };
                    var number = 0;
                    foreach (var (text, level) in block.Items)
                    {
                        // Only top-level items of a numbered list consume a number. Nested items
                        // get a bullet and do not advance the counter, so numbering continues 1,
                        // 2, 3 across them.
                        var marker = (level > 0 || block.Kind == MarkdownBlockKind.BulletList)
                            ? "•" : $"{++number}.";
                        var row = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Margin = new Thickness(level > 0 ? 24 : 4, 0, 0, 0)
                        };
                        var markerBlock = new TextBlock
                        {
                            Text = marker,
                            FontSize = body,
                            FontWeight = FontWeight.Bold,
                            Width = 22,
                            // Même interligne que le texte, pour que la puce reste alignée sur
                            // la première ligne.
                            LineHeight = body * 1.5,
                        };
                        BindResource(markerBlock, TextBlock.ForegroundProperty, markerBlock, AccentKey);
                        var content = Text(text, body, BodyKey);
                        Grid.SetColumn(content, 1);
                        row.Children.Add(markerBlock);
                        row.Children.Add(content);
                        list.Children.Add(row);
                    }
                    panel.Children.Add(list);
                    break;

                case MarkdownBlockKind.Table:
                    panel.Children.Add(BuildTable(block, body));
                    break;

                case MarkdownBlockKind.Image:
                    var image = BuildImage(block, compact);
                    if (image is not null)
                    {
                        panel.Children.Add(image);
                    }
                    break;

                case MarkdownBlockKind.Callout:
                    panel.Children.Add(BuildCallout(block, body));
                    break;
            }
        }

        return panel;
    }

    /// <summary>
    /// Any tone not listed, including future ones, falls back to the info colours and the "i" icon.
    /// </summary>
    private static (string Bg, string Border, string Fg, string Icon) ToneKeys(CalloutTone tone) => tone switch
    {
        CalloutTone.Tip => ("SuccessBg", "SuccessBorder", "SuccessFg", "✓"),
        CalloutTone.Warning => ("WarningBg", "WarningBorder", "WarningFg", "!"),
        CalloutTone.Important => ("DangerBg", "DangerBorder", "DangerFg", "!"),
        CalloutTone.Exercise => ("AccentPurpleBg", "AccentPurpleBorder", "AccentPurpleFg", "✎"),
        _ => ("InfoBg", "InfoBorder", "InfoFg", "i"),
    };

    private static Control BuildCallout(MarkdownBlock block, double size)
    {
        var (bg, borderKey, fg, icon) = ToneKeys(block.Tone);

        var badge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 10, 0),
            Child = new TextBlock
            {
                Text = icon,
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.White,
            },
        };
        // The badge is filled with the tone's foreground colour so the white icon stays readable
        // on it. The label below reuses that colour.
        BindResource(badge, Border.BackgroundProperty, badge, fg);

        var label = new TextBlock
        {
            Text = block.Label,
            FontSize = size,
            FontWeight = FontWeight.Bold,
        };
        BindResource(label, TextBlock.ForegroundProperty, label, fg);

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(label);
        // A callout with only a label and no body text shows the label alone, with no empty text
        // line under it.
        if (block.Text.Length > 0)
        {
            stack.Children.Add(Text(block.Text, size, TitleKey));
        }

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(stack, 1);
        grid.Children.Add(badge);
        grid.Children.Add(stack);

        // The thicker left edge (4 against 1) forms the coloured stripe of the callout.
        var border = new Border
        {
            BorderThickness = new Thickness(4, 1, 1, 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            Child = grid,
        };
        BindResource(border, Border.BackgroundProperty, border, bg);
        BindResource(border, Border.BorderBrushProperty, border, borderKey);
        return border;
    }

    private static Control? BuildImage(MarkdownBlock block, bool compact)
    {
        var bytes = HelpService.Capture(block.Source);
        if (bytes is null)
        {
            return null;
        }

        Avalonia.Media.Imaging.Bitmap bitmap;
        try
        {
            // The stream can be disposed once the Bitmap constructor returns, because the image is
            // decoded during construction.
            using var stream = new System.IO.MemoryStream(bytes);
            bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
        }
        catch
        {
            return null;
        }

        // Uniform stretch with a MaxWidth scales large captures down but never beyond their own
        // size. The width cap is 420 in compact mode and 940 otherwise.
        var image = new Image
        {
            Source = bitmap,
            Stretch = Stretch.Uniform,
            MaxWidth = compact ? 420 : 940,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = image,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        BindResource(frame, Border.BorderBrushProperty, frame, LineKey);
        ToolTip.SetTip(frame, "Cliquer pour agrandir");
        // The same bitmap instance is reused by the enlarged window, so nothing is decoded twice.
        frame.PointerPressed += (_, _) => ShowLarge(bitmap, block.Text);

        var column = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 4) };
        column.Children.Add(frame);
        if (block.Text.Length > 0)
        {
            var caption = new TextBlock
            {
                Text = block.Text,
                FontSize = compact ? 11 : 12,
                FontStyle = FontStyle.Italic,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = compact ? 420 : 940,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            BindResource(caption, TextBlock.ForegroundProperty, caption, "TextMuted");
            column.Children.Add(caption);
        }
        return column;
    }

    /// <summary>
    /// Agrandit une capture dans une fenêtre distincte, fermée par Échap.
    /// </summary>
    private static void ShowLarge(Avalonia.Media.Imaging.Bitmap bitmap, string caption)
    {
        var window = new Window
        {
            Title = string.IsNullOrWhiteSpace(caption) ? "Capture d'écran" : caption,
            Width = 1280,
            Height = 820,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new Image { Source = bitmap, Stretch = Stretch.Uniform },
            },
        };
        // Escape is the only keyboard way to close this window. Otherwise it closes like any other
        // window.
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                window.Close();
            }
        };
        window.Show();
    }

    private static Control BuildTable(MarkdownBlock block, double size)
    {
        // Max throws on a table with no rows. The column count is the widest row, and shorter rows
        // are padded with empty cells below.
        var columns = block.Rows.Select(r => r.Length).Max();
        var grid = new Grid();
        for (var c = 0; c < columns; c++)
        {
            // The first column always gets weight 1. With 2 columns the other gets 2.4, so the
            // first takes about 29 % of the width. With 4 columns the weights are 1 : 1.3 : 1.3 :
            // 1.3, so the first takes about 20 %.
            grid.ColumnDefinitions.Add(new ColumnDefinition(
                c == 0 ? new GridLength(1, GridUnitType.Star)
                : new GridLength(columns == 2 ? 2.4 : 1.3, GridUnitType.Star)));
        }

        for (var r = 0; r < block.Rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var c = 0; c < columns; c++)
            {
                // A missing cell renders as an empty block, so the bottom rule stays continuous
                // across ragged rows.
                var text = c < block.Rows[r].Length ? block.Rows[r][c] : string.Empty;
                var cell = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(10, 7),
                    Child = Text(text, size - 0.5, r == 0 ? TitleKey : BodyKey,
                        r == 0 || c == 0 ? FontWeight.SemiBold : FontWeight.Normal)
                };
                // L'en-tête seul est teinté ; les lignes laissent transparaître la carte, à la
                // manière du tableau des raccourcis (filets fins, données lisibles).
                if (r == 0)
                {
                    BindResource(cell, Border.BackgroundProperty, cell, HeaderBgKey);
                }
                else
                {
                    // Data rows get an explicit transparent background so the card colour of the
                    // frame shows through.
                    cell.Background = Brushes.Transparent;
                }
                BindResource(cell, Border.BorderBrushProperty, cell, LineKey);
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }

        // Clipping lets the rounded corners of the frame cut the header background and the cell
        // rules.
        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        BindResource(frame, Border.BorderBrushProperty, frame, LineKey);
        BindResource(frame, Border.BackgroundProperty, frame, CardBgKey);
        return frame;
    }
}
