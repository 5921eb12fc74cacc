using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public class AccountingView : UserControl
    {
        public AccountingView()
        {
            InitializeComponent();

            // Subscribes only when a session is connected at construction; a view created while
            // disconnected never receives migration refreshes.
            if (SessionManager.Instance.EstConnecte)
            {
                SessionManager.Instance.MigrationDonneesExterneDisponible += OnMigrationDonneesDisponible;
            }
        }

        private void OnMigrationDonneesDisponible(object? sender, EventArgs e)
        {
            // Capter l'objet du VM maintenant — pas dans le lambda — pour qu'un stale
            // handler de VM disposé ne déclenche pas sur la nouvelle instance.
            if (DataContext is not AccountingViewModel vm) return;
            // Marshals to the UI thread because the event may be raised from a background thread.
            Dispatcher.UIThread.Post(() => vm.RefreshData());
        }

        protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Unsubscribes so the singleton session does not keep this view alive after it leaves
            // the tree.
            SessionManager.Instance.MigrationDonneesExterneDisponible -= OnMigrationDonneesDisponible;
            base.OnUnloaded(e);
        }

        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
