using System;
using Avalonia;
using Avalonia.Data;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Markup extension that renders a localised string for the current UI language.
/// </summary>
public class TrExtension
{
    public string Key { get; set; } = string.Empty;
    public string Fallback { get; set; } = string.Empty;

    public TrExtension()
    {
    }

    public TrExtension(string key) => Key = key;

    public BindingBase ProvideValue(IServiceProvider serviceProvider)
    {
        // A non-empty fallback is registered for the key before the binding is created, so there
        // is text to display if no translation exists yet.
        if (!string.IsNullOrEmpty(Fallback))
        {
            LocalizationService.Instance.RegisterKey(Key, Fallback, null);
        }

        // Returns a live binding, so the text updates when the UI language changes.
        return LocalizationService.Instance.Observe(Key).ToBinding();
    }
}

/// <summary>
/// Short alias for <see cref="TrExtension"/>; both forms stay supported.
/// </summary>
public sealed class LocExtension : TrExtension
{
    public LocExtension()
    {
    }

    public LocExtension(string key) : base(key)
    {
    }
}
