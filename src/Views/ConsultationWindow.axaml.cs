/*
 * Feeds the consultation view model: tunnelled input anywhere in the window marks activity, and a
 * five-second timer reports window visibility, then runs the model's tick.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ConsultationWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    public ConsultationWindow()
    {
        InitializeComponent();

        // Activity tracking for inactivity lock (anywhere in the window).
        AddHandler(InputElement.PointerMovedEvent, (_, _) => Vm?.NoteActivity(), RoutingStrategies.Tunnel, true);
        // Passing true keeps these handlers firing even when a child control has already handled
        // the event.
        AddHandler(InputElement.PointerPressedEvent, (_, _) => Vm?.NoteActivity(), RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.KeyDownEvent, (_, _) => Vm?.NoteActivity(), RoutingStrategies.Tunnel, true);

        _timer.Tick += async (_, _) =>
        {
            if (Vm is { } c)
            {
                // Recomputed on each tick, so minimizing or hiding the window is reported before
                // TickAsync runs.
                c.IsWindowVisible = WindowState != WindowState.Minimized && IsVisible;
                await c.TickAsync();
            }
        };
        Opened += (_, _) => _timer.Start();
        // The timer stops before disposal, so no new tick reaches the disposed view model.
        Closed += (_, _) => { _timer.Stop(); Vm?.Dispose(); };
        DataContextChanged += (_, _) => Wire();
    }

    private ConsultationViewModel? Vm => DataContext as ConsultationViewModel;

    private void Wire()
    {
        // Runs on every DataContext change, and a value that is not a ConsultationViewModel is
        // ignored.
        if (Vm is { } vm) CloudWindowWiring.Wire(this, vm);
    }
}
