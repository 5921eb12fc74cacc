/*
 * Builds fixed-size vector icon controls from Geometry resources in the current application, and
 * resolves theme brushes with a transparent fallback. A Geometry that is found is kept in a static
 * dictionary keyed by resource name, so later calls with that name skip the resource lookup until
 * ClearCache empties it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Common
{
    public static class IconFactory
    {
        /// <summary>
        /// Only successful lookups are stored, so a missing name is searched again on every call.
        /// </summary>
        private static readonly Dictionary<string, Geometry> _geometryCache = new();

        public static void ClearCache() => _geometryCache.Clear();

        /// <summary>
        /// Récupère une ressource du thème courant sous forme de IBrush, ou un pinceau
        /// transparent si elle est absente.
        /// </summary>
        public static IBrush GetThemeBrush(string key)
            => (Application.Current?.TryFindResource(key, out object? value) == true && value is IBrush brush)
                ? brush
                : Brushes.Transparent;

        public static Control Clone(Control control) => XamlCloningHelper.Clone(control);

        public static Control CreateIcon(string geometryName, double size = 14, IBrush? brush = null)
        {
            Geometry geometry;
            if (_geometryCache.TryGetValue(geometryName, out var cachedGeometry))
            {
                geometry = cachedGeometry;
            }
            else
            {
                if (Application.Current?.TryFindResource(geometryName, out object? value) != true || value is not Geometry foundGeometry)
                {
                    // A missing resource, or one that is not a Geometry, yields an empty Panel
                    // instead of an exception, and nothing is cached for that name.
                    return new Panel();
                }
                geometry = foundGeometry;
                _geometryCache[geometryName] = geometry;
            }

            var color = brush ?? Brushes.Black;
            
            // Uniform stretch scales the geometry to fit the square while keeping its proportions;
            // for example, size 16 gives a 16 by 16 path inside a 16 by 16 grid.
            var icon = new Avalonia.Controls.Shapes.Path
            {
                Data = geometry,
                Fill = color,
                Width = size,
                Height = size,
                Stretch = Avalonia.Media.Stretch.Uniform
            };

            var container = new Grid
            {
                Width = size,
                Height = size,
                Children = { icon }
            };

            return container;
        }
    }
}
