using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Jeu de statistiques lu par les graphiques de <see cref="Views.DashboardView"/> (donut des
/// résolutions, ventes par jour, top catégories, risque de stock dormant).
/// </summary>
public class DashboardStatsViewModel : ViewModelBase
{
    public sealed record ResolutionStat(string Name, int Count);
    public sealed record VenteJour(DateTime Jour, decimal Montant, int Nb);
    public sealed record CategorieStat(string Categorie, int Count);
    public sealed record DeadstockStat(string RisqueLabel, int Nb, decimal Valeur);

    public List<ResolutionStat> Resolutions { get; } = new();
    public List<VenteJour> VentesParJour { get; } = new();
    public List<CategorieStat> TopCategories { get; } = new();
    public List<DeadstockStat> DeadstockRisk { get; } = new();

    /// <summary>Levé après chaque rechargement des statistiques.</summary>
    public event Action<DashboardStatsViewModel>? DataRefreshed;
}
