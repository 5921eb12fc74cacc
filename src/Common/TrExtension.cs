using Avalonia.Data;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Common
{
    /// <summary>
    /// Markup extension XAML pour i18n.
    /// Utilisation : {local:Tr Key="Accounting.Title"}
    /// </summary>
    public class TrExtension
    {
        /// <summary>
        /// Set from XAML as Key=..., before ProvideValue is called.
        /// </summary>
        public string Key { get; set; } = string.Empty;

        // Simple binding factory — pour {local:Tr Key="..."} en XAML
        public Avalonia.Data.BindingBase ProvideValue(System.IServiceProvider? serviceProvider)
        {
            // Without a Source, this binding resolves against the target element's DataContext.
            return new Avalonia.Data.Binding("_chrono_is_French");
        }
    }
}
