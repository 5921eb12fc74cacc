/*
 * Keeps a window's size, and on a second pass its position, inside the working area of its screen.
 * Setting the attached Enabled property subscribes the window's Opened event, and on opening Fit
 * runs twice: once at once, then again at Loaded priority, when it may also recenter. Fit turns
 * the working area from device pixels into window units, applies the ratios and subtracts the
 * frame to get limits, then lowers the minimum size, trims Height and Width, or caps MaxHeight and
 * MaxWidth of content-sized windows. Maximized and full-screen windows are left alone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using System;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Adapte la hauteur maximale d'une fenêtre à l'écran réel.
///
/// La fenêtre principale disposait d'un garde équivalent, mais les boutons de
/// rétablissement ne redimensionnaient pas la fenêtre : restaurer une fenêtre
/// maximisée à 1800 px en hauteur sur un écran de 1080 px la plaçait au-dessus
/// de l'écran, barre de titre hors d'atteinte.
/// </summary>
public sealed class WindowScreenFit
{
    /// <summary>
    /// Only a change of this value wires or unwires the Opened handler; the ratio properties are
    /// read each time Fit runs.
    /// </summary>
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<WindowScreenFit, Window, bool>("Enabled");

    /// <summary>
    /// Share of the working area's height; Fit clamps any value to between 0.5 and 0.98.
    /// </summary>
    public static readonly AttachedProperty<double> MaxHeightRatioProperty =
        AvaloniaProperty.RegisterAttached<WindowScreenFit, Window, double>("MaxHeightRatio", 0.88);

    public static readonly AttachedProperty<double> MaxWidthRatioProperty =
        AvaloniaProperty.RegisterAttached<WindowScreenFit, Window, double>("MaxWidthRatio", 0.94);

    static WindowScreenFit()
    {
        // Because the type has a static constructor, it runs before any of its static fields is
        // first used, so the handler is registered before a window can set Enabled.
        EnabledProperty.Changed.AddClassHandler<Window>(OnEnabledChanged);
    }

    public static bool GetEnabled(Window window) => window.GetValue(EnabledProperty);
    public static void SetEnabled(Window window, bool value) => window.SetValue(EnabledProperty, value);

    public static double GetMaxHeightRatio(Window window) => window.GetValue(MaxHeightRatioProperty);
    public static void SetMaxHeightRatio(Window window, double value) => window.SetValue(MaxHeightRatioProperty, value);

    public static double GetMaxWidthRatio(Window window) => window.GetValue(MaxWidthRatioProperty);
    public static void SetMaxWidthRatio(Window window, double value) => window.SetValue(MaxWidthRatioProperty, value);

    private static void OnEnabledChanged(Window window, AvaloniaPropertyChangedEventArgs e)
    {
        // Removing first means setting true twice still leaves a single subscription, and setting
        // false leaves none.
        window.Opened -= OnWindowOpened;
        if (e.NewValue is bool enabled && enabled)
        {
            window.Opened += OnWindowOpened;
        }
    }

    private static void OnWindowOpened(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        Fit(window);
        // The posted pass runs after layout, when the size reflects the content; the window may
        // have closed meanwhile, hence the second check.
        Dispatcher.UIThread.Post(() =>
        {
            if (window.IsVisible && window.PlatformImpl is not null)
            {
                Fit(window, adjustPosition: true);
            }
        }, DispatcherPriority.Loaded);
    }

    public static void Fit(Window window, bool adjustPosition = false)
    {
        if (!window.IsVisible || window.PlatformImpl is null)
        {
            return;
        }

        if (window.WindowState is WindowState.Maximized or WindowState.FullScreen)
        {
            return;
        }

        Avalonia.Platform.Screen? screen;
        try
        {
            // Falls back to the primary screen when the window's own screen is not found; a
            // disposed window ends the fit quietly.
            screen = window.Screens?.ScreenFromWindow(window) ?? window.Screens?.Primary;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        if (screen is null)
        {
            return;
        }

        double scaling = screen.Scaling > 0 ? screen.Scaling : 1.0;
        PixelRect working = screen.WorkingArea;
        if (working.Width <= 0 || working.Height <= 0)
        {
            return;
        }

        double maxHeightRatio = Math.Clamp(GetMaxHeightRatio(window), 0.5, 0.98);
        double maxWidthRatio = Math.Clamp(GetMaxWidthRatio(window), 0.5, 0.98);

        // Default frame sizes, used until the frame and client sizes are known and can be
        // measured.
        double chromeHeight = 34.0;
        double chromeWidth = 16.0;
        if (window.FrameSize is { } frameSize && window.ClientSize.Width > 0 && window.ClientSize.Height > 0)
        {
            chromeHeight = Math.Max(0, frameSize.Height - window.ClientSize.Height);
            chromeWidth = Math.Max(0, frameSize.Width - window.ClientSize.Width);
        }

        // With a working height of 1040 px, scaling 1.25, ratio 0.88 and a 34 frame: 1040 / 1.25 =
        // 832, times 0.88 = 732.16, minus 34 = 698.16, floored to 698; the result never goes below
        // 320.
        double maxHeight = Math.Max(320.0, Math.Floor(working.Height / scaling * maxHeightRatio - chromeHeight));
        double maxWidth = Math.Max(420.0, Math.Floor(working.Width / scaling * maxWidthRatio - chromeWidth));

        // A minimum above the limit would keep the window taller than the screen allows, so it is
        // lowered to the limit.
        if (window.MinHeight > maxHeight)
        {
            window.MinHeight = maxHeight;
        }
        if (window.MinWidth > maxWidth)
        {
            window.MinWidth = maxWidth;
        }

        // Uses the explicit Height when set, otherwise the client height, otherwise the bounds.
        double currentHeight = !double.IsNaN(window.Height) && window.Height > 0
            ? window.Height
            : window.ClientSize.Height > 0
                ? window.ClientSize.Height
                : window.Bounds.Height;

        double currentWidth = !double.IsNaN(window.Width) && window.Width > 0
            ? window.Width
            : window.ClientSize.Width > 0
                ? window.ClientSize.Width
                : window.Bounds.Width;

        if (currentHeight > maxHeight)
        {
            // Content sizing would override the explicit height, so it is turned off for the
            // height only, keeping width sizing when both were on.
            if (window.SizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight)
            {
                window.SizeToContent = window.SizeToContent == SizeToContent.WidthAndHeight
                    ? SizeToContent.Width
                    : SizeToContent.Manual;
            }

            window.Height = maxHeight;
            currentHeight = maxHeight;
        }
        else if (window.SizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight)
        {
            // A window that fits now but grows with its content gets a ceiling so later content
            // cannot push it past the limit.
            if (double.IsInfinity(window.MaxHeight) || window.MaxHeight > maxHeight)
            {
                window.MaxHeight = maxHeight;
            }
        }

        if (currentWidth > maxWidth)
        {
            if (window.SizeToContent is SizeToContent.Width or SizeToContent.WidthAndHeight)
            {
                window.SizeToContent = window.SizeToContent == SizeToContent.WidthAndHeight
                    ? SizeToContent.Height
                    : SizeToContent.Manual;
            }

            window.Width = maxWidth;
            currentWidth = maxWidth;
        }
        else if (window.SizeToContent is SizeToContent.Width or SizeToContent.WidthAndHeight)
        {
            if (double.IsInfinity(window.MaxWidth) || window.MaxWidth > maxWidth)
            {
                window.MaxWidth = maxWidth;
            }
        }

        // Moving happens only in the posted pass and only with a known size.
        if (!adjustPosition || currentWidth <= 0 || currentHeight <= 0)
        {
            return;
        }

        // Back to device pixels, frame included: 698 + 34 = 732, times 1.25 = 915 px.
        int pixelWidth = (int)Math.Round((currentWidth + chromeWidth) * scaling);
        int pixelHeight = (int)Math.Round((currentHeight + chromeHeight) * scaling);
        PixelPoint position = window.Position;

        // Si la fenêtre dépasse de la zone de travail, on la recentre dans cette zone.
        bool offScreen = position.Y < working.Y
            || (position.Y + pixelHeight) > (working.Y + working.Height)
            || position.X < working.X
            || (position.X + pixelWidth) > (working.X + working.Width);

        if (offScreen)
        {
            // Math.Max pins the window to the area's top-left corner when it is larger than the
            // area.
            int centeredX = working.X + Math.Max(0, (working.Width - pixelWidth) / 2);
            int centeredY = working.Y + Math.Max(0, (working.Height - pixelHeight) / 2);
            window.Position = new PixelPoint(centeredX, centeredY);
        }
    }
}
