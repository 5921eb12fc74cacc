/*
 * Shows release notes in a window: the version sets the title, the notes are parsed as Markdown
 * and built into the content area, and blank notes fall back to a default line.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Mon_Gestionnaire_Pro.Services.Help;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Shows the change log of the installed version.
    /// </summary>
    public partial class WhatsNewWindow : Window
    {
        /// <summary>
        /// Empty arguments keep the markup's title and show the fallback notes.
        /// </summary>
        public WhatsNewWindow() : this(string.Empty, string.Empty)
        {
        }

        public WhatsNewWindow(string version, string notes)
        {
            // This must run first, because it sets TitleText, NotesContent and CloseButton from
            // the markup.
            InitializeComponent();

            if (!string.IsNullOrEmpty(version))
            {
                TitleText.Text = "Nouveautés de la version " + version;
            }

            var doc = Markdown.Parse(string.IsNullOrWhiteSpace(notes)
                ? "Corrections et améliorations."
                : notes);
            NotesContent.Content = MarkdownPresenter.Build(doc);

            CloseButton.Click += (_, _) => Close();
        }
    }
}
