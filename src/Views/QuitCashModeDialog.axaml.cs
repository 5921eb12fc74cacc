/*
 * Each of the three buttons closes the window, returning its fixed string to the caller awaiting
 * ShowDialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class QuitCashModeDialog : Window
    {
        public QuitCashModeDialog()
        {
            // Must run first, since it loads the layout that supplies the buttons wired below.
            InitializeComponent();
            BtnHold.Click     += (s, e) => Close("hold");
            BtnDiscard.Click  += (s, e) => Close("discard");
            BtnCancel.Click   += (s, e) => Close("cancel");
        }
    }
}
