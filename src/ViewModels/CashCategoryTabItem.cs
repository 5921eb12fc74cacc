using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Item de la barre d’onglets de catégories en caisse : chaque onglet porte un <b>pictogramme</b>
    /// vectoriel choisi par <see cref="IconKind"/> d’après le nom de la catégorie (ou de son parent) ;
    /// à défaut, il affiche la première lettre du nom sur un fond coloré.
    /// </summary>
    public partial class CashCategoryTabItem : ObservableObject
    {
        /// <summary>Fond coloré derrière la lettre quand aucun picto ne s’applique.</summary>
        private static readonly string[] LetterPalette =
            { "#0EA5E9", "#8B5CF6", "#F59E0B", "#10B981", "#EF4444", "#EC4899", "#6366F1", "#14B8A6" };

        [ObservableProperty]
        private bool _isSelected;

        /// <summary>Valeur de l’onglet : "Tous" ou le chemin complet de la catégorie.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Libellé affiché : le nom seul, ou «&nbsp;Parent › Enfant&nbsp;» en cas d’homonymie.</summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>Emoji de l’onglet.</summary>
        public string Icon { get; set; } = string.Empty;

        /// <summary>Clé du pictogramme vectoriel pour l’onglet ("All", "Laptop", "Monitor", "Printer",
        /// "Keyboard", "Headset", "Camera", "Phone", "Network", "Consumable", "Power", "Food", "Box", "Letter").</summary>
        public string IconKind { get; set; } = "Box";

        /// <summary>Couleur de fond derrière la lettre quand il n’y a pas de picto.</summary>
        public string LetterColor { get; set; } = "#64748B";

        public bool IsAllIcon => IconKind == "All";
        public bool IsLaptopIcon => IconKind == "Laptop";
        public bool IsMonitorIcon => IconKind == "Monitor";
        public bool IsPrinterIcon => IconKind == "Printer";
        public bool IsKeyboardIcon => IconKind == "Keyboard";
        public bool IsHeadsetIcon => IconKind == "Headset";
        public bool IsCameraIcon => IconKind == "Camera";
        public bool IsPhoneIcon => IconKind == "Phone";
        public bool IsNetworkIcon => IconKind == "Network";
        public bool IsConsumableIcon => IconKind == "Consumable";
        public bool IsPowerIcon => IconKind == "Power";
        public bool IsFoodIcon => IconKind == "Food";
        public bool IsDefaultBoxIcon => IconKind == "Box";

        /// <summary>
        /// Vrai quand <see cref="IconKind"/> ne correspond à aucun picto dédié : on affiche alors
        /// la première lettre sur fond <see cref="LetterColor"/>.
        /// </summary>
        public bool IsLetterIcon => IconKind == "Letter";

        public string Initial
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(DisplayName))
                {
                    // Trimmed before taking the first character so leading spaces do not produce a
                    // blank initial.
                    return DisplayName.Trim().Substring(0, 1).ToUpperInvariant();
                }
                return "?";
            }
        }

        /// <summary>
        /// Construit les onglets à partir des catégories aplaties (<c>Catégorie &gt; Sous-catégorie</c>).
        /// Les onglets n’affichent que la feuille ; si plusieurs feuilles partagent un nom (p. ex.
        /// «&nbsp;Ordinateur portable / informatique › Accessoires&nbsp;» et «&nbsp;Conteneurs › Accessoires&nbsp;»),
        /// on les désambiguïse avec le parent sinon elles se ressemblent toutes et on ne peut pas
        /// distinguer les produits par clic.
        /// </summary>
        public static List<CashCategoryTabItem> Build(IReadOnlyList<string> paths, string? selected)
        {
            // Second-to-last segment of the path, empty when the path has only one segment.
            static string Parent(string p)
            {
                var r = p.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return r.Length > 1 ? r[^2] : string.Empty;
            }

            // Leaf names shared by two or more paths, compared case-insensitively; only these get
            // the "Parent › Leaf" label.
            var duplicates = paths
                .GroupBy(Leaf, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var list = new List<CashCategoryTabItem>
            {
                new() { Name = "Tous", DisplayName = "Tous", IconKind = "All", IsSelected = selected == "Tous" }
            };

            foreach (var p in paths)
            {
                var leaf = Leaf(p);
                var parent = Parent(p);
                // Leaf keywords win over parent keywords; with neither match the tab shows the
                // coloured initial.
                var kind = IconFor(leaf) ?? IconFor(parent) ?? "Letter";
                // Stable per-path hash kept non-negative by masking the sign bit, so the modulo
                // below always gives a valid palette index and a category keeps its colour across
                // runs. Example: path "ab" gives 97*31+98 = 3105, and 3105 % 8 = 1.
                var index = 0;
                foreach (var ch in p)
                    index = (index * 31 + ch) & 0x7fffffff;

                list.Add(new CashCategoryTabItem
                {
                    Name = p,
                    DisplayName = duplicates.Contains(leaf) && parent.Length > 0 ? $"{parent} › {leaf}" : leaf,
                    IconKind = kind,
                    LetterColor = LetterPalette[index % LetterPalette.Length],
                    IsSelected = selected == p
                });
            }
            return list;
        }

        /// <summary>Renvoie la feuille d’un chemin de catégorie (dernier segment après «&nbsp;&gt;&nbsp;»).</summary>
        internal static string Leaf(string path)
        {
            var parts = path.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // When every segment is empty (e.g. ">" or ""), falls back to the trimmed raw path.
            return parts.LastOrDefault() ?? path.Trim();
        }

        /// <summary>Choisit le picto d’après le nom de catégorie / secteur (mots-clés).</summary>
        private static string? IconFor(string name)
        {
            // Keywords are lowercase, so matching is case-insensitive; test order matters because
            // a name can hit several groups (e.g. "caméra portable" is Camera, not Laptop).
            var n = name.ToLowerInvariant();
            if (n.Length == 0) return null;

            if (Has(n, "casque", "haut-parleur", "enceinte", "audio", "écouteur", "ecouteur")) return "Headset";
            if (Has(n, "webcam", "caméra", "camera", "photo", "vidéo", "video")) return "Camera";
            if (Has(n, "clavier", "souris")) return "Keyboard";
            if (Has(n, "écran", "ecran", "moniteur", "projecteur")) return "Monitor";
            if (Has(n, "imprim", "scanner", "photocop")) return "Printer";
            // "pc " needs a trailing space, so a name ending in "pc" does not match it.
            if (Has(n, "ordinat", "laptop", "portable", "unité centrale", "unite centrale", "all in one", "pc ")) return "Laptop";
            if (Has(n, "téléphon", "telephon", "smartphone", "tablette", "mobile")) return "Phone";
            if (Has(n, "réseau", "reseau", "switch", "routeur", "wifi", "wi-fi")) return "Network";
            if (Has(n, "consomm", "toner", "encre", "cartouche", "papier")) return "Consumable";
            if (Has(n, "câble", "cable", "chargeur", "adaptateur", "alimentation", "onduleur", "batterie", "énergie", "energie")) return "Power";
            if (Has(n, "boisson", "aliment", "restaur", "plat", "épicerie", "epicerie")) return "Food";
            if (Has(n, "stockage", "disque", "mémoire", "memoire", "composant", "pièce", "piece")) return "Box";
            return null;
        }

        /// <summary>
        /// Plain substring test: "portable" also matches inside longer words, and accented and
        /// unaccented spellings are listed separately.
        /// </summary>
        private static bool Has(string n, params string[] words) => words.Any(n.Contains);
    }
}
