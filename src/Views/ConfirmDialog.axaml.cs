/*
 * A dialog window that closes with true for Yes and false for No. The constructors chain: the base
 * one wires the buttons, the message overload sets the text, and the info-only overload reduces
 * the dialog to a single OK button. In info-only mode, an error code found in the message switches
 * the title to an error and shows a button that copies the code.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ConfirmDialog : Window
{
    public string? ErrorCode { get; private set; }

    public ConfirmDialog()
    {
        InitializeComponent();
        YesButton.Click += (_, _) => Close(true);
        NoButton.Click += (_, _) => Close(false);
        CopyCodeButton.Click += async (_, _) =>
        {
            // There is nothing to copy until the info-only constructor has extracted a code.
            if (ErrorCode == null) return;
            try
            {
                if (Clipboard != null) await Clipboard.SetTextAsync(ErrorCode);
                CopyCodeButton.Content = "Code copié";
            }
            catch (Exception)
            {
                // If the clipboard write throws, the code is shown on the button so the user can
                // still read it.
                CopyCodeButton.Content = ErrorCode;
            }
        };
    }

    public ConfirmDialog(string message)
        : this()
    {
        MessageText.Text = message;
    }

    public ConfirmDialog(string message, bool infoOnly)
        : this(message)
    {
        if (infoOnly)
        {
            Title = "Information";
            NoButton.IsVisible = false;
            YesButton.Content = "OK";

            var messageToShow = UserError.LooksLikeError(message) ? UserError.WithCode(message) : message;
            MessageText.Text = messageToShow;
            // The code is extracted from the possibly rewritten text, so a code added by WithCode
            // is picked up.
            ErrorCode = UserError.ExtractCode(messageToShow);
            if (ErrorCode != null)
            {
                Title = "Erreur";
                CopyCodeButton.IsVisible = true;
            }
        }
    }
}
