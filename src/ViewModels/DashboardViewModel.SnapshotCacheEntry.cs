using System.Collections.Concurrent;
using System.Security.Cryptography;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using SkiaSharp;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    private sealed partial record SnapshotCacheEntry;
}
