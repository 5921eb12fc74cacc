/*
 * Code-behind for the settings view. It forwards button clicks to commands of the
 * SettingsViewModel found in DataContext, closes the hosting Window once that view model's
 * IsVisible becomes false, and opens the portable download location through the shell. It also
 * builds accent swatch buttons and badge borders whose content and colours come from bindings to
 * the displayed item. The PropertyChanged subscription is tracked in _subscribedVm, so each
 * DataContext change moves the handler from the old view model to the new one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Holds the view model whose PropertyChanged is handled. It is null when there is none, or
        /// once the close has been triggered.
        /// </summary>
        private SettingsViewModel? _subscribedVm;

        public SettingsView()
        {
            // Named controls are only set after this call, so every handler below must be attached
            // after it.
            InitializeComponent();

            // Icône centre d’aide : ligne (i) dessinée une fois, sans fond.
            HelpCenterIcon.Content = IconFactory.CreateIcon("AlertPath", 16);

            // Clic handlers for navigation buttons
            BackupButton.Click += (s, e) =>
            {
                // DataContext is read when the click happens, not captured here, so each button
                // follows later DataContext changes. A click does nothing when there is no
                // SettingsViewModel or when the command refuses to run.
                if (DataContext is SettingsViewModel vm && vm.BackupCommand.CanExecute(null))
                    vm.BackupCommand.Execute(null);
            };

            ExportButton.Click += (s, e) =>
            {
                if (DataContext is SettingsViewModel vm && vm.ExportCommand.CanExecute(null))
                    vm.ExportCommand.Execute(null);
            };

            ImportButton.Click += (s, e) =>
            {
                if (DataContext is SettingsViewModel vm && vm.ImportCommand.CanExecute(null))
                    vm.ImportCommand.Execute(null);
            };

            PartnersManageButton.Click += (s, e) =>
            {
                if (DataContext is SettingsViewModel vm && vm.PartnersManageCommand.CanExecute(null))
                    vm.PartnersManageCommand.Execute(null);
            };

            TodoPeriodButton.Click += (s, e) =>
            {
                if (DataContext is SettingsViewModel vm && vm.ConfigureTodoPeriodCommand.CanExecute(null))
                    vm.ConfigureTodoPeriodCommand.Execute(null);
            };

            // A DataContext assigned after construction also goes through this handler, so the
            // first view model is subscribed here too.
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Suit le ViewModel courant pour fermer la fenêtre lorsque sa propriété
        /// <c>IsVisible</c> passe à <c>false</c>.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Unhooking the previous view model first keeps one handler per view model, so a
            // replaced view model can no longer close this window.
            if (_subscribedVm != null)
                _subscribedVm.PropertyChanged -= OnViewModelPropertyChanged;

            _subscribedVm = DataContext as SettingsViewModel;

            if (_subscribedVm != null)
                _subscribedVm.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SettingsViewModel.IsVisible))
                return;
            // Only an IsVisible value of false continues; any other change of that property is
            // ignored.
            if (_subscribedVm == null || _subscribedVm.IsVisible != false)
                return;

            // Unsubscribing before closing keeps a later false notification from calling Close a
            // second time.
            _subscribedVm.PropertyChanged -= OnViewModelPropertyChanged;
            _subscribedVm = null;

            // GetTopLevel gives null while the view is detached, and the cast gives null when the
            // top level is not a Window; in both cases nothing is closed.
            var window = TopLevel.GetTopLevel(this) as Window;
            window?.Close();
        }

        private void CloseBackdrop_Click(object? sender, RoutedEventArgs e)
        {
            // Unlike the navigation buttons, CanExecute is not checked before running this
            // command.
            if (DataContext is SettingsViewModel vm)
                vm.CloseCommand.Execute(null);
        }

        private void PortableUpdateLink_Click(object? sender, RoutedEventArgs e)
        {
            // The returned task is discarded, so the handler returns at once and exceptions from
            // the check are not observed here.
            if (DataContext is SettingsViewModel vm)
                _ = vm.CheckPortableUpdateCommand.ExecuteAsync(null);
        }

        private void PortableDownloadLink_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not SettingsViewModel vm) return;
            string url = vm.PortableDownloadUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // The value is tested as a folder, then as a file, then passed on as is. A folder
                // opens directly, a file opens its containing folder, and anything else goes to
                // the shell; a web address, for example, opens in the default browser.
                if (Directory.Exists(url))
                {
                    ProcessStartInfo folderPsi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                    Process.Start(folderPsi);
                }
                else if (File.Exists(url))
                {
                    // For a root path GetDirectoryName gives null, and then nothing is opened.
                    string? dir = Path.GetDirectoryName(url);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        ProcessStartInfo filePsi = new ProcessStartInfo { FileName = dir, UseShellExecute = true };
                        Process.Start(filePsi);
                    }
                }
                else
                {
                    ProcessStartInfo urlPsi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                    Process.Start(urlPsi);
                }
            }
            catch
            {
                // Any failure to start the process is only written to the console; nothing is
                // shown in the interface.
                Console.WriteLine($"[PORTABLE UI] Impossible d'ouvrir : {url}");
            }
        }

        /// <summary>
        /// Pastille ronde de couleur d'accent : la commande vient du ViewModel de la vue,
        /// le paramètre et le fond viennent de l'élément affiché.
        /// </summary>
        internal static Button BuildAccentSwatchButton()
        {
            var button = new Button();
            // The command binding climbs to the nearest UserControl ancestor, so the button must
            // sit inside one whose DataContext exposes Appearance.SelectAccentCommand.
            button.Bind(Button.CommandProperty, new Binding("DataContext.Appearance.SelectAccentCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // The item's Brush is both the command parameter and the swatch fill, so selecting a
            // swatch sends exactly the colour shown.
            button.Bind(Button.CommandParameterProperty, new Binding("Brush"));
            button.Bind(Button.BackgroundProperty, new Binding("Brush"));
            button.Width = 20;
            button.Height = 20;
            // A radius of 10 on a 20 by 20 button makes it a circle.
            button.CornerRadius = new CornerRadius(10);
            button.Padding = new Thickness(0);
            button.Margin = new Thickness(0, 2, 6, 2);
            button.Cursor = new Cursor(StandardCursorType.Hand);
            button.Bind(ToolTip.TipProperty, new Binding("Name"));
            // The border brush follows the BorderStrong resource as an observable, so it updates
            // when the theme changes.
            button.Bind(Button.BorderBrushProperty, button.GetResourceObservable("BorderStrong"));
            button.BorderThickness = new Thickness(1);
            return button;
        }

        /// <summary>Badge d'état de l'élément affiché.</summary>
        internal static Border BuildStatusBadge() => BuildBadge("StatusBadge", "StatusLabel");

        /// <summary>Second badge d'état de l'élément affiché.</summary>
        internal static Border BuildStateBadge() => BuildBadge("StateBadge", "StateLabel");

        /// <summary>
        /// The tone string bound from badgePath goes into ThemeTone.Badge, where styles read it to
        /// pick the badge palette. The label text is bound from textPath on the same displayed
        /// item.
        /// </summary>
        private static Border BuildBadge(string badgePath, string textPath)
        {
            var border = new Border();
            border.Bind(ThemeTone.BadgeProperty, new Binding(badgePath));
            border.CornerRadius = new CornerRadius(10);
            border.Padding = new Thickness(8, 2, 8, 2);
            border.HorizontalAlignment = HorizontalAlignment.Left;
            border.VerticalAlignment = VerticalAlignment.Center;
            border.Margin = new Thickness(6, 0, 6, 0);

            var text = new TextBlock();
            border.Child = text;
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            text.FontSize = 11;
            text.FontWeight = FontWeight.SemiBold;
            return border;
        }
    }
}
