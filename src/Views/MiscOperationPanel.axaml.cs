/*
 * Keeps FormHost and DetailHost in step with a MiscOperationsViewModel. Each host gets the
 * matching sub-model as its data context and is shown only when that mode flag is set. The panel
 * listens to PropertyChanged while bound and unbinds on detach.
 */
using System;
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;
using System.ComponentModel;

namespace Mon_Gestionnaire_Pro.Views;

public partial class MiscOperationPanel : UserControl
{
    private MiscOperationsViewModel? _vm;

    public MiscOperationPanel() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Bind(DataContext as MiscOperationsViewModel);
    }

    protected override void OnAttachedToVisualTree(
        Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Bind(DataContext as MiscOperationsViewModel);
    }

    protected override void OnDetachedFromVisualTree(
        Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Unsubscribing keeps the model's event from holding a detached panel; it also hides both
        // hosts.
        Bind(null);
    }

    public void Bind(MiscOperationsViewModel? vm)
    {
        // Binding the same model again skips the handler swap, so the handler is never attached
        // twice, yet hosts still refresh.
        if (!ReferenceEquals(_vm, vm))
        {
            if (_vm is not null)
                _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = vm;
            if (_vm is not null)
                _vm.PropertyChanged += OnVmPropertyChanged;
        }

        UpdateHosts();
    }

    private void OnVmPropertyChanged(object? sender,
        PropertyChangedEventArgs e)
    {
        // Only these four properties change what the hosts show.
        if (e.PropertyName is nameof(MiscOperationsViewModel.IsFormMode)
            or nameof(MiscOperationsViewModel.IsDetailMode)
            or nameof(MiscOperationsViewModel.Form)
            or nameof(MiscOperationsViewModel.Detail))
            UpdateHosts();
    }

    private void UpdateHosts()
    {
        FormHost.DataContext   = _vm?.Form;
        DetailHost.DataContext = _vm?.Detail;
        // With no model, both flags fall back to false, hiding both hosts.
        FormHost.IsVisible     = _vm?.IsFormMode ?? false;
        DetailHost.IsVisible   = _vm?.IsDetailMode ?? false;
    }
}
