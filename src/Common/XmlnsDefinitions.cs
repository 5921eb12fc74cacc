using Avalonia.Metadata;

// Les vues écrivent {Tr 'Clé'} sans préfixe : l'extension Tr est visible dans l'espace XAML
// par défaut d'Avalonia.
[assembly: XmlnsDefinition("https://github.com/avaloniaui", "Mon_Gestionnaire_Pro.Common")]
