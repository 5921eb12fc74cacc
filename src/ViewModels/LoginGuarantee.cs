using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Couleurs sémantiques utilisées par la page de connexion.
/// </summary>
public static class LoginColors
{
  /// <summary>Couleur des pieds de page : orange si vrai, gris sinon.</summary>
  public static readonly FuncValueConverter<bool, IBrush> BackupForeground = new(never
    => never ? Brush.Parse("#FB923C") : Brush.Parse("#A3B1C6"));
}

/// <summary>Un engagement produit affiché sur la page de connexion.</summary>
public sealed record LoginGuarantee(
  string Title,
  string Text,
  string IconKey = "IconCheck")
{
  public Geometry? Icon
  {
    get
    {
      // Looked up on every read with a null theme variant; returns not found when no Application
      // is running, such as in the designer or tests.
      object? item = null;
      bool found = Application.Current?.Resources.TryGetResource(IconKey,
        null, out item) ?? false;
      // Yields null both when the key is missing and when the resource exists but is not a
      // Geometry, so the view must tolerate a missing icon.
      return found ? item as Geometry : null;
    }
  }
}
