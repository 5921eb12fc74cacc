using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.ComponentModel;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre du connecteur Cloud : connexion à un compte Cloud, puis
/// paramétrage de l'ordinateur. Quand
/// <see cref="ConsultationViewModel.IsMainMode"/> passe à true, la fenêtre
/// transmet le viewmodel via <see cref="OpenConsultation"/> puis se ferme.
/// </summary>
public partial class CompanySignInWindow : Window
{
    private ConsultationViewModel? _wired;
    private bool _handedOff;

    /// <summary>
    /// Ouvre la fenêtre Consultation standard.
    /// </summary>
    public Action<ConsultationViewModel>? OpenConsultation { get; set; }

    /// <summary>
    /// Indique si la transmission à la fenêtre Consultation a déjà eu lieu.
    /// </summary>
    public bool HandedOff => _handedOff;

    public CompanySignInWindow()
    {
        InitializeComponent();

        // Toute activité de la souris ou du clavier est signalée au viewmodel.
        AddHandler(PointerMovedEvent, (_, _) => Vm?.NoteActivity(), RoutingStrategies.Tunnel, true);
        // Tunnel routing with handledEventsToo set to true sees the input even when a child
        // control marks it handled.
        AddHandler(PointerPressedEvent, (_, _) => Vm?.NoteActivity(), RoutingStrategies.Tunnel, true);
        AddHandler(KeyDownEvent, (_, _) => Vm?.NoteActivity(), RoutingStrategies.Tunnel, true);

        DataContextChanged += (_, _) => Wire();

        // À la fermeture : se désabonner du viewmodel et le libérer s'il n'a
        // pas été transmis à la Consultation.
        Closed += (_, _) =>
        {
            if (_wired is not null) _wired.PropertyChanged -= OnViewModelChanged;
            // Only a viewmodel that was never handed off belongs to this window and is disposed
            // here.
            if (!_handedOff) Vm?.Dispose();
        };
    }

    private ConsultationViewModel? Vm => DataContext as ConsultationViewModel;

    /// <summary>
    /// S'abonne au viewmodel à chaque changement de DataContext.
    /// </summary>
    private void Wire()
    {
        // Detaches from the previous viewmodel so a replaced DataContext no longer triggers
        // handoffs.
        if (_wired is not null) _wired.PropertyChanged -= OnViewModelChanged;

        _wired = Vm;
        if (_wired is null) return;

        CloudWindowWiring.Wire(this, _wired);

        _wired.PropertyChanged += OnViewModelChanged;

        // A viewmodel already in main mode when attached is handed off at once, because no
        // IsMainMode change will arrive.
        if (_wired.IsMainMode) HandOff();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ConsultationViewModel.IsMainMode) && Vm?.IsMainMode == true)
            HandOff();
    }

    /// <summary>
    /// Transmet le viewmodel à la fenêtre Consultation en mode normal,
    /// puis ferme cette fenêtre.
    /// </summary>
    private void HandOff()
    {
        // Guards against a second handoff, since Wire and OnViewModelChanged can both call this.
        if (_handedOff || Vm is not { } viewModel) return;
        // Unsubscribes before handing off so later changes made by the Consultation window never
        // reach this window.
        viewModel.PropertyChanged -= OnViewModelChanged;
        _wired = null;

        // If OpenConsultation is missing or throws, the error is only logged and _handedOff stays
        // false, so the Closed handler disposes the viewmodel.
        try
        {
            if (OpenConsultation is null)
                throw new InvalidOperationException("Aucune fenêtre de consultation fournie.");
            OpenConsultation(viewModel);
            _handedOff = true;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CompanySignIn.HandOff");
        }

        // The window closes whether or not the handoff succeeded.
        Close();
    }
}
