using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Mon_Gestionnaire_Pro.Services.Localization;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Affiche les composants vides d'un DatePicker dans la langue active. On conserve le
/// contrôle standard et on remplace seulement ses trois blocs quand aucune date n'est
/// choisie.
/// </summary>
public sealed class FrenchDatePicker
{
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<FrenchDatePicker, DatePicker, bool>("Enabled");

    public static bool GetEnabled(DatePicker picker) =>
        picker.GetValue(EnabledProperty);

    public static void SetEnabled(DatePicker picker, bool value) =>
        picker.SetValue(EnabledProperty, value);

    private static readonly ConditionalWeakTable<DatePicker, object> Wired = new();

    static FrenchDatePicker()
    {
        EnabledProperty.Changed.AddClassHandler<DatePicker>((picker, eventArgs) =>
        {
            // Handlers are only added when the flag turns true; setting it back to false does not
            // remove them.
            if (eventArgs.NewValue is not true) return;
            if (Wired.TryGetValue(picker, out _))
            {
                Apply(picker);
                return;
            }
            Wired.Add(picker, new object());

            // A new template rebuilds the three text blocks, so the labels are written again once
            // layout has run.
            picker.TemplateApplied += (_, _) =>
                Dispatcher.UIThread.Post(() => Apply(picker), DispatcherPriority.Loaded);
            picker.PropertyChanged += (_, change) =>
            {
                if (change.Property == DatePicker.SelectedDateProperty)
                    Dispatcher.UIThread.Post(() => Apply(picker), DispatcherPriority.Loaded);
            };
            // The service only holds this handler while the picker is in a visual tree; on
            // reattaching, the labels are written again in case the language changed meanwhile.
            Action onLanguageChanged = () =>
                Dispatcher.UIThread.Post(() => Apply(picker), DispatcherPriority.Loaded);
            picker.AttachedToVisualTree += (_, _) =>
            {
                LocalizationService.Instance.LanguageChanged += onLanguageChanged;
                onLanguageChanged();
            };
            picker.DetachedFromVisualTree += (_, _) =>
                LocalizationService.Instance.LanguageChanged -= onLanguageChanged;
            if (TopLevel.GetTopLevel(picker) != null)
                LocalizationService.Instance.LanguageChanged += onLanguageChanged;
            Apply(picker);
        });
    }

    public static void Apply(DatePicker picker)
    {
        // A chosen date keeps the text the control formats itself; only the empty blocks are
        // replaced.
        if (picker.SelectedDate.HasValue) return;

        var english = LocalizationService.Instance.IsEnglish;
        var pseudo = LocalizationService.Instance.IsPseudo;
        var day = pseudo ? LocalizationService.ToPseudo("jour") : english ? "day" : "jour";
        var month = pseudo ? LocalizationService.ToPseudo("mois") : english ? "month" : "mois";
        var year = pseudo ? LocalizationService.ToPseudo("année") : english ? "year" : "année";

        foreach (var segment in picker.GetVisualDescendants().OfType<TextBlock>())
        {
            // Only the three template parts named here change; every other text block keeps its
            // text.
            segment.Text = segment.Name switch
            {
                "PART_DayTextBlock" => day,
                "PART_MonthTextBlock" => month,
                "PART_YearTextBlock" => year,
                _ => segment.Text
            };
        }
    }
}
