/*
 * Builds the user manual and the training guide as PDF files with QuestPDF, from help topics that
 * are already split into markdown blocks. EnsureManual and EnsureTrainingGuide return an installed
 * copy if one exists, then a copy in the data folder's "aide" subfolder, and generate a new file
 * there only when neither exists. Generate and GenerateTrainingGuide wrap their fixed texts in a
 * Book and pass it to Build with the chapter list. Build lays out a cover page, then a second page
 * template that holds the table of contents and every chapter. RenderBlock draws one block at a
 * time; its chapter and level-2 headings register named sections, and the contents entries link to
 * those names and take their page numbers from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services.Help
{
    public static class ManualPdfService
    {
        /// <summary>
        /// Hex colours shared by the cover, headings, body text, muted header and footer text, and
        /// the thin borders and rules.
        /// </summary>
        private const string Blue = "#0B5ED7";
        private const string BlueDark = "#083B8A";
        private const string BlueSoft = "#EAF2FE";
        private const string Dark = "#0F172A";
        private const string Body = "#334155";
        private const string Muted = "#64748B";
        private const string Line = "#CBD5E1";

        /// <summary>
        /// A capture is drawn at 0.4 points per source pixel, within a 490 by 560 point box, so a
        /// 1000-pixel-wide PNG comes out 400 points wide and a 1400-pixel one is capped at 490.
        /// </summary>
        private const float PointsPerPixel = 0.4f;
        private const float MaxFigureWidth = 490;
        private const float MaxFigureHeight = 560;

        public static string InstalledManualPath =>
            Path.Combine(AppInfo.InstallDirectory, AppInfo.ManualFileName(AppInfo.Version));

        public static string InstalledTrainingGuidePath =>
            Path.Combine(AppInfo.InstallDirectory, AppInfo.TrainingGuideFileName(AppInfo.Version));

        public static string EnsureManual() =>
            Ensure(InstalledManualPath, AppInfo.ManualFileName(AppInfo.Version), p => Generate(p));

        public static string EnsureTrainingGuide() =>
            Ensure(InstalledTrainingGuidePath, AppInfo.TrainingGuideFileName(AppInfo.Version), p => GenerateTrainingGuide(p));

        /// <summary>
        /// Checks in order: the installed file, then DataDirectory/aide/fileName; the first file
        /// that exists is returned without being regenerated. Only when both are absent is the
        /// folder created and generate called on the data-folder path. Any exception from generate
        /// reaches the caller.
        /// </summary>
        private static string Ensure(string installed, string fileName, Action<string> generate)
        {
            if (File.Exists(installed)) return installed;

            var folder = Path.Combine(AppConfig.DataDirectory, "aide");
            var target = Path.Combine(folder, fileName);
            if (File.Exists(target)) return target;

            Directory.CreateDirectory(folder);
            generate(target);
            return target;
        }

        // ---------------------------------------------------------------
        //  Documents
        // ---------------------------------------------------------------

        public static void Generate(string filePath, IReadOnlyList<HelpTopic>? topics = null)
        {
            // A null topic list falls back to HelpService.Topics, so callers can pass their own
            // subset or use the full help centre.
            Build(filePath, new Book(
                Title: "Manuel utilisateur",
                Subtitle: "Manuel illustré",
                Tagline: "Gestion de stock, ventes, caisse, achats, clients, fournisseurs et comptabilité SYSCOHADA.",
                Note: "Ce manuel reprend le Centre d'aide du logiciel (touche F12). Les captures d'écran sont faites sur une entreprise de démonstration fictive.",
                CoverCapture: "01-tableau-de-bord",
                ChapterWord: "Chapitre"),
                topics ?? HelpService.Topics);
        }

        /// <summary>
        /// Same layout as the manual, but the chapters come from HelpService.TrainingModules, and
        /// "Module" is used in chapter banners and in the count shown on the cover.
        /// </summary>
        public static void GenerateTrainingGuide(string filePath, IReadOnlyList<HelpTopic>? modules = null)
        {
            Build(filePath, new Book(
                Title: "Guide de formation",
                Subtitle: "Parcours par rôle",
                Tagline: "Caissier, magasinier, commercial, comptable et administrateur : apprendre en pratiquant.",
                Note: "Chaque module donne les objectifs, les gestes pas à pas avec captures d'écran, des exercices sur la base de formation et une fiche mémo.",
                CoverCapture: "29-point-de-vente",
                ChapterWord: "Module"),
                modules ?? HelpService.TrainingModules);
        }

        // ---------------------------------------------------------------
        //  Mise en page
        // ---------------------------------------------------------------

        private sealed record Book(
            string Title, string Subtitle, string Tagline, string Note, string CoverCapture, string ChapterWord);

        /// <summary>
        /// Width and height are read as big-endian 32-bit integers at offsets 16 and 20, where PNG
        /// stores them in the IHDR chunk after the 8-byte signature and the chunk length and type.
        /// Data shorter than 24 bytes, or whose first two bytes differ from the PNG signature,
        /// gives (0, 0), which RenderBlock treats as an unknown size.
        /// </summary>
        private static (int Width, int Height) PngSize(byte[] png)
        {
            // Combines four bytes with the most significant byte first.
            static int Read(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
            if (png.Length < 24 || png[0] != 0x89 || png[1] != 0x50) return (0, 0);
            return (Read(png, 16), Read(png, 20));
        }

        /// <summary>
        /// Each inline span from Markdown.Spans becomes its own text run. Code spans are always
        /// coloured Blue, whatever colour is passed in, and both bold and code spans are drawn
        /// semi-bold.
        /// </summary>
        private static void Spans(TextDescriptor text, string source, float size, string color)
        {
            foreach (var span in Markdown.Spans(source))
            {
                var style = text.Span(span.Text).FontSize(size).FontColor(span.Code ? Blue : color);
                if (span.Bold || span.Code) style.SemiBold();
            }
        }

        /// <summary>
        /// Returns the background, left-border and label colours for a callout; any tone not
        /// matched, including the default one, uses the blue palette.
        /// </summary>
        private static (string Background, string Border, string Text) ToneColors(CalloutTone tone) => tone switch
        {
            CalloutTone.Tip => ("#ECFDF3", "#16A34A", "#166534"),
            CalloutTone.Warning => ("#FFF7E6", "#F59E0B", "#92400E"),
            CalloutTone.Important => ("#FEF2F2", "#DC2626", "#991B1B"),
            CalloutTone.Exercise => ("#F3F0FF", "#7C3AED", "#5B21B6"),
            _ => (BlueSoft, Blue, BlueDark),
        };

        /// <summary>
        /// Takes the first embedded resource whose name ends with "Help.logo.png", ignoring case.
        /// Returning null makes the cover drop the logo tile and its left padding.
        /// </summary>
        private static byte[]? Logo()
        {
            var assembly = typeof(ManualPdfService).Assembly;
            var name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("Help.logo.png", StringComparison.OrdinalIgnoreCase));
            if (name == null) return null;

            // The stream is copied into a byte array because the QuestPDF Image calls in Build
            // take the logo as bytes.
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        // ---------------------------------------------------------------
        //  Construction du PDF
        // ---------------------------------------------------------------

        private static void Build(string filePath, Book book, IReadOnlyList<HelpTopic> chapters)
        {
            // These are process-wide QuestPDF settings and are set again on each build. Turning
            // off ThrowOnMissingTextGlyphs lets text with characters the font lacks be rendered
            // instead of stopping generation.
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;

            // GetFullPath lets a bare file name resolve against the current directory, so its
            // folder can still be created.
            var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var logo = Logo();
            var cover = HelpService.Capture(book.CoverCapture);
            // Counts only image blocks whose capture resolves, which matches the figures that
            // RenderBlock actually draws and numbers, because it skips missing captures too.
            var figures = chapters.Sum(t => t.Blocks.Count(b =>
                b.Kind == MarkdownBlockKind.Image && HelpService.Capture(b.Source) is not null));

            // Two page templates: the cover has no margin and no header or footer, and the second
            // holds the contents and all chapters with a running header and footer.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(0);

                    page.Content().Column(col =>
                    {
                        // With a zero page margin the blue band spans the full page width; its
                        // 48-point horizontal padding serves as the cover's inner margin.
                        col.Item().Background(Blue).PaddingHorizontal(48).PaddingTop(56).PaddingBottom(40).Column(band =>
                        {
                            band.Item().Row(row =>
                            {
                                if (logo != null)
                                {
                                    row.ConstantItem(64).Height(64).Background(Colors.White).Padding(6)
                                        .Image(logo).FitArea();
                                }
                                row.RelativeItem().PaddingLeft(logo != null ? 16 : 0).AlignMiddle().Column(c =>
                                {
                                    c.Item().Text("Mon Gestionnaire Pro").FontSize(26).Bold().FontColor(Colors.White);
                                    c.Item().Text("Version " + AppInfo.Version).FontSize(12).FontColor("#DBEAFE");
                                });
                            });

                            band.Item().PaddingTop(44).Text(book.Title).FontSize(36).Bold().FontColor(Colors.White);
                            band.Item().PaddingTop(4).Text(book.Subtitle).FontSize(18).FontColor("#DBEAFE");
                            band.Item().PaddingTop(16).Text(book.Tagline).FontSize(12).FontColor(Colors.White);
                        });

                        // The cover capture is optional; FitArea keeps its aspect ratio within the
                        // 330-point height cap.
                        if (cover != null)
                        {
                            col.Item().PaddingHorizontal(48).PaddingTop(36).MaxHeight(330)
                                .AlignCenter().Border(0.75f).BorderColor(Line)
                                .Image(cover).FitArea();
                        }

                        col.Item().PaddingHorizontal(48).PaddingTop(24)
                            .Text(book.Note).FontSize(10.5f).FontColor(Body);

                        col.Item().PaddingHorizontal(48).PaddingTop(6).Text(text =>
                        {
                            text.DefaultTextStyle(x => x.FontSize(10.5f).FontColor(Muted));
                            // With 12 chapters and "Chapitre" the line reads "12 chapitres"; the
                            // figure count is added only when at least one capture exists.
                            text.Span($"{chapters.Count} {book.ChapterWord.ToLowerInvariant()}s");
                            if (figures > 0) text.Span($" · {figures} captures d'écran");
                            // Today's date is formatted with the current culture, so the month
                            // name follows the machine's language settings.
                            text.Span($" · édité par {AppInfo.Publisher} · {DateTime.Today:MMMM yyyy}");
                        });
                    });
                });

                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.8f, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(10.5f).FontColor(Body));

                    // Header and footer repeat on every page of this template, that is, on the
                    // contents and on every chapter page.
                    page.Header().PaddingBottom(10).BorderBottom(0.5f).BorderColor(Line).PaddingBottom(4).Row(row =>
                    {
                        row.RelativeItem().Text("Mon Gestionnaire Pro — " + book.Title)
                            .FontSize(8.5f).FontColor(Muted);
                        row.ConstantItem(90).AlignRight().Text("Version " + AppInfo.Version)
                            .FontSize(8.5f).FontColor(Muted);
                    });

                    page.Footer().PaddingTop(6).Row(row =>
                    {
                        row.RelativeItem().Text(AppInfo.Publisher).FontSize(8.5f).FontColor(Muted);
                        row.RelativeItem().AlignRight().Text(text =>
                        {
                            text.DefaultTextStyle(x => x.FontSize(8.5f).FontColor(Muted));
                            text.Span("Page ");
                            text.CurrentPageNumber();
                            text.Span(" / ");
                            text.TotalPages();
                        });
                    });

                    page.Content().Column(col =>
                    {
                        col.Item().Text("Table des matières").FontSize(22).Bold().FontColor(Dark);
                        col.Item().PaddingTop(4).PaddingBottom(10).LineHorizontal(1.5f).LineColor(Blue);

                        // Chapters are numbered from 1 in list order; the counter is reset before
                        // the rendering pass, so the contents and the chapter banners show the
                        // same numbers.
                        var number = 0;
                        foreach (var topic in chapters)
                        {
                            number++;
                            // SectionLink makes the row jump to the section named topic.Id, which
                            // RenderBlock registers on the chapter's level-1 heading, and
                            // BeginPageNumberOfSection prints the page where that section starts.
                            col.Item().PaddingTop(8).SectionLink(topic.Id).Row(row =>
                            {
                                row.ConstantItem(28).Text($"{number}").FontSize(12).Bold().FontColor(Blue);
                                row.RelativeItem().Text(topic.Title).FontSize(12).SemiBold().FontColor(Dark);
                                row.ConstantItem(40).AlignRight().Text(text =>
                                {
                                    text.BeginPageNumberOfSection(topic.Id).FontSize(12).FontColor(Dark);
                                });
                            });

                            // Sub-entries are named "<id>#0", "<id>#1" and so on, in the order of
                            // the topic's level-2 headings; RenderBlock builds the same names with
                            // its own counter, so a topic "ventes" links its second such heading
                            // as "ventes#1".
                            var sections = 0;
                            foreach (var section in topic.Blocks.Where(b => b.Kind == MarkdownBlockKind.Heading && b.Level == 2))
                            {
                                var name = $"{topic.Id}#{sections++}";
                                col.Item().PaddingLeft(28).PaddingTop(2).SectionLink(name).Row(row =>
                                {
                                    row.RelativeItem().Text(section.Text).FontSize(9.5f).FontColor(Body);
                                    row.ConstantItem(40).AlignRight().Text(text =>
                                    {
                                        text.BeginPageNumberOfSection(name).FontSize(9.5f).FontColor(Muted);
                                    });
                                });
                            }
                        }

                        // Each chapter starts with a page break, which also separates the first
                        // chapter from the table of contents.
                        number = 0;
                        foreach (var topic in chapters)
                        {
                            number++;
                            col.Item().PageBreak();
                            var sections = 0;
                            var figure = 0;
                            // The section and figure counters are passed by reference so they
                            // carry across all blocks of one topic, and both start again at zero
                            // for each topic.
                            foreach (var block in topic.Blocks) RenderBlock(col, block, topic, book, number, ref sections, ref figure);
                        }
                    });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Adds the items for one markdown block to the page column; a block kind with no case here
        /// produces nothing.
        /// </summary>
        private static void RenderBlock(ColumnDescriptor col, MarkdownBlock block, HelpTopic topic, Book book,
            int number, ref int sectionIndex, ref int figure)
        {
            switch (block.Kind)
            {
                case MarkdownBlockKind.Heading:
                    if (block.Level == 1)
                    {
                        // The section is named after the topic id, not the heading text, which is
                        // the name the contents entry links to.
                        col.Item().Section(topic.Id).Background(BlueSoft).BorderLeft(5).BorderColor(Blue)
                            .PaddingVertical(14).PaddingHorizontal(16).Column(c =>
                            {
                                c.Item().Text($"{book.ChapterWord} {number}").FontSize(11).SemiBold().FontColor(Blue);
                                c.Item().Text(block.Text).FontSize(22).Bold().FontColor(Dark);
                            });
                        // An empty item whose only purpose is to add 4 points of space after the
                        // banner.
                        col.Item().PaddingBottom(4);
                    }
                    else if (block.Level == 2)
                    {
                        // EnsureSpace(110) moves the heading to the next page when less than 110
                        // points remain, so it does not sit alone at the bottom. The index is used
                        // and then incremented, which gives the same names as the contents pass.
                        col.Item().PaddingTop(16).EnsureSpace(110).Section($"{topic.Id}#{sectionIndex++}")
                            .Text(block.Text).FontSize(14.5f).Bold().FontColor(Dark);
                        col.Item().PaddingTop(3).PaddingBottom(2).Width(48).LineHorizontal(2).LineColor(Blue);
                    }
                    else
                    {
                        // Level 3 and deeper headings are styled but not registered as sections,
                        // so they do not appear in the contents.
                        col.Item().PaddingTop(10).EnsureSpace(80).Text(block.Text)
                            .FontSize(12).SemiBold().FontColor(BlueDark);
                    }
                    break;

                case MarkdownBlockKind.Paragraph:
                    col.Item().PaddingTop(6).Text(text => Spans(text, block.Text, 10.5f, Body));
                    break;

                case MarkdownBlockKind.BulletList:
                    // Nested items get a 26-point indent and top-level items 8; every nested level
                    // gets the same indent.
                    foreach (var (itemText, level) in block.Items)
                    {
                        col.Item().PaddingTop(3).PaddingLeft(level > 0 ? 26 : 8).Row(row =>
                        {
                            row.ConstantItem(14).Text("•").FontSize(11).Bold().FontColor(Blue);
                            row.RelativeItem().Text(text => Spans(text, itemText, 10.5f, Body));
                        });
                    }
                    break;

                case MarkdownBlockKind.NumberedList:
                    // Only top-level items advance the number, and nested items are shown as small
                    // bullets: items at levels 0, 1, 0 show "1", a bullet, then "2".
                    var index = 0;
                    foreach (var (itemText, level) in block.Items)
                    {
                        if (level > 0)
                        {
                            col.Item().PaddingTop(2).PaddingLeft(34).Row(row =>
                            {
                                row.ConstantItem(12).Text("•").FontSize(10.5f).FontColor(Blue);
                                row.RelativeItem().Text(text => Spans(text, itemText, 10, Body));
                            });
                        }
                        else
                        {
                            var label = (++index).ToString();
                            col.Item().PaddingTop(5).PaddingLeft(4).Row(row =>
                            {
                                // The number sits in an 18-point blue square, aligned to the top
                                // of a 26-point column, so it lines up with the first line of
                                // wrapped item text.
                                row.ConstantItem(26).Height(18).AlignTop().Width(18).Background(Blue)
                                    .AlignCenter().AlignMiddle().Text(label).FontSize(9).Bold().FontColor(Colors.White);
                                row.RelativeItem().Text(text => Spans(text, itemText, 10.5f, Body));
                            });
                        }
                    }
                    break;

                case MarkdownBlockKind.Callout:
                    var (background, border, foreground) = ToneColors(block.Tone);
                    // ShowEntire keeps the callout on one page, moving it to the next page when it
                    // does not fit. The label is always shown and the body only when it has text.
                    col.Item().PaddingTop(8).ShowEntire()
                        .Background(background).BorderLeft(4).BorderColor(border)
                        .PaddingVertical(8).PaddingHorizontal(12).Column(c =>
                        {
                            c.Item().Text(block.Label).FontSize(10.5f).Bold().FontColor(foreground);
                            if (block.Text.Length > 0)
                                c.Item().PaddingTop(2).Text(text => Spans(text, block.Text, 10, Dark));
                        });
                    break;

                case MarkdownBlockKind.Image:
                    // A capture that does not resolve skips the block without using up a figure
                    // number, which keeps numbering in line with the count shown on the cover.
                    var bytes = HelpService.Capture(block.Source);
                    if (bytes != null)
                    {
                        // The caption takes the chapter number and the running figure index, e.g.
                        // "Figure 3.2 — Saisie d'une vente", or just "Figure 3.2" when the block
                        // has no text.
                        var caption = $"Figure {number}.{++figure}" +
                                      (block.Text.Length > 0 ? " — " + block.Text : string.Empty);
                        var (width, height) = PngSize(bytes);
                        // Example: a 1600×900 capture gives 640 points, capped to 490; its height
                        // would be 490×900/1600 ≈ 276, within 560, so 490 is kept. An 800×2000
                        // capture gives 320 points wide and 800 high, so the width drops to
                        // 560×800/2000 = 224. An unknown size uses 490 with no height check.
                        float displayWidth = width > 0 ? Math.Min(MaxFigureWidth, width * PointsPerPixel) : MaxFigureWidth;
                        if (width > 0 && height > 0 && (displayWidth * height / width) > MaxFigureHeight)
                            displayWidth = MaxFigureHeight * width / height;

                        // ShowEntire keeps the image and its caption together on one page.
                        col.Item().PaddingTop(10).ShowEntire().Column(c =>
                        {
                            c.Item().AlignCenter().Width(displayWidth)
                                .Border(0.75f).BorderColor(Line)
                                .Image(bytes).FitWidth();
                            c.Item().PaddingTop(4).AlignCenter().Text(caption).FontSize(9).Italic().FontColor(Muted);
                        });
                    }
                    break;

                case MarkdownBlockKind.Table:
                    // Reserves 22 points per row, capped at 220, before starting the table, so a
                    // 5-row table needs 110 points left on the page or starts on the next one.
                    // Rows.Max needs at least one row.
                    col.Item().PaddingTop(8).EnsureSpace(Math.Min(220, 22 * block.Rows.Count)).Table(table =>
                    {
                        // The column count comes from the widest row; shorter rows are padded with
                        // empty cells below.
                        var columns = block.Rows.Max(r => r.Length);
                        table.ColumnsDefinition(def =>
                        {
                            for (var c = 0; c < columns; c++)
                            {
                                // The first column has weight 1 and the others 2.4 in a two-column
                                // table, or 1.3 otherwise: with three columns the split is 1 : 1.3
                                // : 1.3, about 28% for the first.
                                if (c == 0) def.RelativeColumn();
                                else def.RelativeColumn(columns == 2 ? 2.4f : 1.3f);
                            }
                        });
                        for (var r = 0; r < block.Rows.Count; r++)
                        {
                            for (var c = 0; c < columns; c++)
                            {
                                var value = c < block.Rows[r].Length ? block.Rows[r][c] : string.Empty;
                                // The first row is treated as the header: grey background, dark
                                // text and semi-bold. First-column cells and bold spans are
                                // semi-bold as well.
                                var header = r == 0;
                                var firstColumn = c == 0;
                                // The cell is reassigned because Background returns the container
                                // that the text must go into.
                                var cell = table.Cell().BorderBottom(0.5f).BorderColor(Line).Padding(5);
                                if (header) cell = cell.Background("#EEF2F7");
                                cell.Text(text =>
                                {
                                    foreach (var span in Markdown.Spans(value))
                                    {
                                        var style = text.Span(span.Text).FontSize(9.5f)
                                            .FontColor(header ? Dark : Body);
                                        if (header || firstColumn || span.Bold) style.SemiBold();
                                    }
                                });
                            }
                        }
                    });
                    break;
            }
        }
    }
}
