/*
 * Asks for one line of text and closes with the trimmed entry as the window's result, or null on
 * cancel or blank input.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Mon_Gestionnaire_Pro.Views;

public partial class TextPromptWindow : Window
{
    public TextPromptWindow() => InitializeComponent();

    public TextPromptWindow(string title, string hint, string placeholder = "") : this()
    {
        Title = title;
        TitleText.Text = title;
        HintText.Text = hint;
        InputBox.PlaceholderText = placeholder;
        // An entry of only whitespace gives null, so callers never receive an empty string.
        OkButton.Click += (_, _) =>
            Close(string.IsNullOrWhiteSpace(InputBox.Text) ? null : InputBox.Text.Trim());
        CancelButton.Click += (_, _) => Close(null);
        Opened += (_, _) => InputBox.Focus();
    }
}
