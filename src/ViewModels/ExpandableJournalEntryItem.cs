/*
 * Wraps an audit journal entry with an expanded flag that a view can bind to, so it can show or
 * hide the entry's detail.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>Écriture du journal d'audit + état d'expansion du détail.</summary>
    public class ExpandableJournalEntryItem : ObservableObject
    {
        public JournalEntry Entry { get; }
        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            // SetProperty raises PropertyChanged only when the flag actually changes.
            set => SetProperty(ref _isExpanded, value);
        }
        public ExpandableJournalEntryItem(JournalEntry entry) => Entry = entry;
    }
}
