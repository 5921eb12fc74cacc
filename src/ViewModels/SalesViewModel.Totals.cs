/*
 * Holds the counts and money totals shown for commercial documents and for sales. The MVVM toolkit
 * turns each field into a bindable property that raises change notifications when set.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SalesViewModel : ViewModelBase
{






    /// <summary>
    /// Setting this count also raises change notifications for the four commercial paging
    /// properties, so bindings to the page count, the navigation buttons and the paging label
    /// refresh without separate calls.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalCommercialPages))]
    [NotifyPropertyChangedFor(nameof(CanGoPreviousCommercial))]
    [NotifyPropertyChangedFor(nameof(CanGoNextCommercial))]
    [NotifyPropertyChangedFor(nameof(CommercialPaginationDisplay))]
    private int _filteredCommercialCount = 0;

    [ObservableProperty]
    private int _commercialTotalCount = 0;

    [ObservableProperty]
    private decimal _commercialTotalTtc = 0;

    [ObservableProperty]
    private int _commercialPendingCount = 0;

    [ObservableProperty]
    private int _commercialConvertedCount = 0;








    /// <summary>
    /// Like the commercial count, a new value here re-notifies TotalPages, CanGoPrevious, CanGoNext
    /// and PaginationDisplay.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(CanGoPrevious))]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(PaginationDisplay))]
    private int _totalSalesCount = 0;

    [ObservableProperty]
    private decimal _totalChiffreAffairesTTC = 0;

    [ObservableProperty]
    private decimal _totalMontantPaye = 0;

    [ObservableProperty]
    private decimal _totalResteAPayer = 0;

    [ObservableProperty]
    private int _totalPayeeCount = 0;




}
