/*
 * Declares the observable state for dashboard indicator cards: decimal amounts, their display
 * strings, variation badge texts and colors, and sparkline path data with their flags. Each
 * [ObservableProperty] field makes the CommunityToolkit source generator emit a public property
 * (for example _tauxMarge becomes TauxMarge) that raises change notifications, so code should
 * assign the property, not the field, for bound views to update.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Views;
using Avalonia.Platform.Storage;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// These badge colors start as color strings, one named and one hex; the badge colors of
        /// the other groups have no initializer and stay null until assigned.
        /// </summary>
        [ObservableProperty] private string _variationCABg = "Azure";
        [ObservableProperty] private string _variationCAFg = "#005A9E";
        /// <summary>
        /// Each sparkline group starts with an empty path string and its flag set to false.
        /// </summary>
        [ObservableProperty] private string _sparklineCAPath = "";
        [ObservableProperty] private bool _hasSparklineCA = false;

        /// <summary>
        /// Each decimal amount has matching string fields; those without an initializer are null
        /// until set, so anything bound to them must accept null.
        /// </summary>
        [ObservableProperty] private decimal _margeBruteHT;
        [ObservableProperty] private decimal _tauxMarge;
        [ObservableProperty] private string _formattedMargeHT;
        [ObservableProperty] private string _tauxMargeText;
        [ObservableProperty] private bool _hasVariationMarge;
        [ObservableProperty] private string _variationMargeText;
        [ObservableProperty] private string _variationMargeBg;
        [ObservableProperty] private string _variationMargeFg;
        [ObservableProperty] private string _sparklineMargePath = "";
        [ObservableProperty] private bool _hasSparklineMarge = false;

        [ObservableProperty] private decimal _panierMoyenHT;
        [ObservableProperty] private string _formattedPanierMoyen;
        [ObservableProperty] private bool _hasVariationPanier;
        [ObservableProperty] private string _variationPanierText;
        [ObservableProperty] private string _variationPanierBg;
        [ObservableProperty] private string _variationPanierFg;
        [ObservableProperty] private string _sparklinePanierPath = "";
        [ObservableProperty] private bool _hasSparklinePanier = false;

        [ObservableProperty] private decimal _valeurStockPump;
        [ObservableProperty] private decimal _valeurStockVente;
        [ObservableProperty] private string _formattedValeurStockPump;
        [ObservableProperty] private string _valeurVentePotentielleText;
        [ObservableProperty] private bool _hasVariationStock;
        [ObservableProperty] private string _variationStockText;
        [ObservableProperty] private string _variationStockBg;
        [ObservableProperty] private string _variationStockFg;
        [ObservableProperty] private string _sparklineStockPath = "";
        [ObservableProperty] private bool _hasSparklineStock = false;

        /// <summary>
        /// This group has only an amount and its display string, with no variation or sparkline
        /// fields.
        /// </summary>
        [ObservableProperty] private decimal _achatsRecusHT;
        [ObservableProperty] private string _formattedAchatsRecus;

        [ObservableProperty] private int _commandesEnCoursCount;
    }
}
