using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Élément générique cochable pour l'assignation par cases à cocher.
    /// IsChecked est notifié (ObservableProperty).
    /// </summary>
    public partial class SelectableItem : ObservableObject
    {
        public string Key { get; }
        public string Label { get; }
        public string Detail { get; }
        /// <summary>
        /// Detail is never null because the constructor maps null to an empty string, so an absent
        /// detail gives false here.
        /// </summary>
        public bool HasDetail => Detail.Length > 0;

        [ObservableProperty] private bool _isChecked;
        [ObservableProperty] private bool _isEnabled = true;

        /// <summary>Coché/décoché — le ViewModel hôte y recalcule le résumé.</summary>
        public event Action? Changed;

        public SelectableItem(string key, string label, string? description = null, bool isChecked = false)
        {
            Key = key;
            Label = label;
            Detail = description ?? string.Empty;
            // The backing field is set directly, so the starting state does not raise Changed.
            _isChecked = isChecked;
        }

        /// <summary>
        /// Changed fires only when IsChecked actually changes value.
        /// </summary>
        partial void OnIsCheckedChanged(bool value) => Changed?.Invoke();
    }
}
