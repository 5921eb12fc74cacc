using Avalonia.Controls;
using Avalonia.Input;

namespace Mon_Gestionnaire_Pro.Views;

public partial class TypedConfirmDialog : Window
{
    private readonly string _word;

    public TypedConfirmDialog()
    {
        _word = string.Empty;
        InitializeComponent();

        // Cancelling closes with a null result, so the caller can tell a cancel apart from a
        // confirmation, which returns the typed word.
        CancelButton.Click   += (_, _) => Close(null);
        ConfirmButton.Click  += (_, _) => Confirm();
        WordBox.TextChanged  += (_, _) => ConfirmButton.IsEnabled = Matches();
        WordBox.KeyDown      += (_, e) =>
        {
            // Enter goes through Confirm, which checks the match again, so the keyboard cannot get
            // past a disabled Confirm button.
            if (e.Key == Avalonia.Input.Key.Enter) Confirm();
        };
        Opened += (_, _) => WordBox.Focus();
    }

    /// <param name="title">Dialog title bar text.</param>
    /// <param name="message">Warning paragraph explaining why confirmation is needed.</param>
    /// <param name="word">Word the operator must type, case-insensitively.</param>
    public TypedConfirmDialog(string title, string message, string word) : this()
    {
        _word = word;
        Title  = title;
        TitleText.Text   = title;
        MessageText.Text = message;
        InstructionText.Text = $"Pour confirmer, saisissez le mot « {word} » :";
        WordBox.PlaceholderText = word;
    }

    /// <summary>
    /// Surrounding spaces are trimmed and case is ignored, so "  Delete " typed against a word of
    /// "DELETE" counts as a match.
    /// </summary>
    private bool Matches()
        => string.Equals((WordBox.Text ?? string.Empty).Trim(), _word, System.StringComparison.OrdinalIgnoreCase);

    private void Confirm()
    {
        if (!Matches()) return;
        // The result is the trimmed text as typed, so its case may differ from the requested word.
        Close((WordBox.Text ?? string.Empty).Trim());
    }
}
