using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Stock;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>A tracked-lot draft line of a transfer (one physical-lot allocation).</summary>
public partial class TransferLotDraft : ObservableObject
{
    /// <summary>
    /// Called whenever this lot's quantity changes, so the owning line can refresh its total.
    /// </summary>
    private readonly Action? _changed;

    public TransferLotDraft(Action? changed = null) => _changed = changed;

    public int LotId { get; init; }
    public string Numero { get; init; } = string.Empty;
    public DateTime? DateExpiration { get; init; }
    public decimal Disponible { get; init; }

    /// <summary>Picker label.</summary>
    public string Label => DateExpiration is { } d ? $"Lot {Numero} — exp. {d:dd/MM/yyyy}" : $"Lot {Numero}";

    /// <summary>"Lot X" — the lot number.</summary>
    public string NumeroDisplay => $"Lot {Numero}";

    /// <summary>Status-first field text: "Périmé le…" / "Exp. …" / "Sans date".</summary>
    public string ExpiryDisplay => DateExpiration is not null
        ? (IsExpired ? $"Périmé le {DateExpiration:dd/MM/yyyy}" : $"Exp. {DateExpiration:dd/MM/yyyy}")
        : "Sans date";

    public bool IsExpired => DateExpiration is { } d && d.Date < DateTime.Today;
    /// <summary>
    /// The 90-day window counts from today and includes the end date. An expired lot is never also
    /// counted as expiring soon.
    /// </summary>
    public bool IsExpiringSoon => DateExpiration is { } d && !IsExpired && d.Date <= DateTime.Today.AddDays(90);
    public bool IsExpiryOk => !IsExpired && !IsExpiringSoon;

    /// <summary>Muted ceiling (" / 16").</summary>
    public string DisponibleDisplay => "/ " + Qty.Format(Disponible);

    [ObservableProperty]
    private decimal _quantite;

    partial void OnQuantiteChanged(decimal value) => _changed?.Invoke();
}

/// <summary>A transfer line draft.</summary>
public partial class TransferLineDraft : ObservableObject
{
    public int ProductId { get; init; }
    public int? VariantId { get; init; }
    public string Article { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
    public decimal Disponible { get; init; }
    public bool TracksLots { get; init; }
    private readonly bool _tracksSerials;
    public bool TracksSerials
    {
        get => _tracksSerials;
        init
        {
            _tracksSerials = value;
            // A serial-tracked line starts at the number of serials scanned so far.
            if (value) Quantite = Serials.Count;
        }
    }

    public ObservableCollection<TransferLotDraft> Lots { get; } = new();
    public ObservableCollection<string> Serials { get; } = new();
    public ObservableCollection<string> AvailableSerials { get; } = new();

    [ObservableProperty]
    private string? _selectedSerial;

    [ObservableProperty]
    private decimal _quantite = 1;

    public TransferLineDraft()
    {
        // For serial-tracked lines the quantity is always the number of serials, so each add or
        // remove recomputes it.
        Serials.CollectionChanged += (_, _) =>
        {
            if (TracksSerials) Quantite = Serials.Count;
            OnPropertyChanged(nameof(SerialsSummary));
        };
        Lots.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoLots));
    }

    /// <summary>
    /// These displayed properties are computed from Quantite and are not raised by the generated
    /// setter, so they are notified here.
    /// </summary>
    partial void OnQuantiteChanged(decimal value)
    {
        OnPropertyChanged(nameof(QuantiteDisplay));
        OnPropertyChanged(nameof(IsOverStock));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasIssue));
        OnPropertyChanged(nameof(IssueText));
    }

    public bool IsSimple => !TracksLots && !TracksSerials;
    public bool HasReference => !string.IsNullOrWhiteSpace(Reference);
    public string DisponibleDisplay => Qty.Format(Disponible) + " dispo.";

    /// <summary>The quantity as plain text (tracked lines show the derived total).</summary>
    public string QuantiteDisplay => Qty.Format(Quantite);

    /// <summary>Exceeds the outgoing warehouse's stock (the sender can never ship more than owned).</summary>
    public bool IsOverStock => Quantite > Disponible;
    /// <summary>Nothing to send.</summary>
    public bool IsEmpty => Quantite <= 0;
    /// <summary>Carries a per-line issue.</summary>
    public bool HasIssue => IsOverStock || IsEmpty;
    /// <summary>Human diagnostic of the issue (empty when none).</summary>
    public string IssueText => IsOverStock ? "Stock insuffisant dans le dépôt de départ"
        : IsEmpty ? (TracksSerials ? "Ajoutez les numéros de série" : "Indiquez une quantité") : string.Empty;
    public string SerialsSummary => $"{Serials.Count} numéro(s) de série";
    /// <summary>Tracked-lot line with no lot allocation yet (a blocking issue).</summary>
    public bool HasNoLots => TracksLots && Lots.Count == 0;

    public TransferLotDraft AddLot(int lotId, string numero, DateTime? expiration, decimal disponible)
    {
        // Each lot reports its own change back, so the line total stays the sum of the lot
        // quantities. This only applies to lot-tracked lines.
        var lot = new TransferLotDraft(() =>
        {
            if (TracksLots) Quantite = Lots.Sum(l => l.Quantite);
        }) { LotId = lotId, Numero = numero, DateExpiration = expiration, Disponible = disponible };
        Lots.Add(lot);
        return lot;
    }

    /// <summary>One scanned physical unit moves with its lot. Reuses the lot whose number matches
    /// (or the first with free capacity when no number is given); returns false when nothing can
    /// take the unit.</summary>
    public bool AddLotUnit(string? numero, decimal quantity = 1)
    {
        // With a lot number, the match ignores case and is checked against capacity after the
        // lookup. Without one, the first lot with room for the whole unit is used.
        var lot = numero is not null
            ? Lots.FirstOrDefault(l => string.Equals(l.Numero, numero, StringComparison.OrdinalIgnoreCase))
            : Lots.FirstOrDefault(l => l.Quantite + quantity <= l.Disponible);
        // Fails rather than splitting a unit across lots or going over a lot's available quantity.
        if (lot is null || lot.Quantite + quantity > lot.Disponible)
            return false;
        lot.Quantite += quantity; // OnQuantiteChanged → Quantite total refresh
        return true;
    }

    /// <summary>FEFO distribution of a requested total.</summary>
    public void DistributeFefo(decimal total)
    {
        // Walks the lots in their current collection order, so the earliest-expiry spread holds
        // only if the lots were added earliest first.
        foreach (var lot in Lots)
        {
            // Each lot takes what it has up to what is still needed; once the total is used up,
            // later lots are reset to zero. Example: total 10 over lots with 6 and 8 available
            // gives 6 and 4.
            decimal take = Math.Min(lot.Disponible, Math.Max(0, total));
            lot.Quantite = take;
            total -= take;
        }
    }

    /// <summary>
    /// Lots with a zero quantity are left out of the result. Lots and serials are passed only when
    /// the line tracks them, and null otherwise.
    /// </summary>
    public TransferLine ToTransferLine() => new(
        ProductId, VariantId, Quantite,
        TracksLots ? Lots.Where(l => l.Quantite > 0).Select(l => LotPick.Existing(l.LotId, l.Quantite)).ToList() : null,
        TracksSerials ? Serials.ToList() : null);
}
