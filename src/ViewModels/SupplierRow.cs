/*
 * Wraps one supplier and its main contact as a list row, exposing display text, logo data, colours
 * and balance figures. The contact is chosen once in the constructor, and phone and email fall
 * back to the supplier's own values when the contact's are blank. The balance values are set by
 * the caller, and the display properties recompute from them on each read. Toggling the checkbox
 * raises ExportSelectionChanged with the new state.
 */
using System;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SupplierRow : ObservableObject
{
    public Supplier Supplier { get; }
    /// <summary>
    /// May be null when no contact is flagged as main, so members reading it guard with ?.
    /// </summary>
    public SupplierContact Contact { get; }

    [ObservableProperty] private bool _isSelected;
    // Notifie la page quand la case à cocher est cochée/décochée pour mettre à jour la barre d'export
    partial void OnIsSelectedChanged(bool value) => ExportSelectionChanged?.Invoke(this, value);
    public event Action<SupplierRow, bool>? ExportSelectionChanged;

    public string ContactName => !string.IsNullOrWhiteSpace(Contact?.Nom) ? Contact!.Nom : "—";
    public string ContactRole => Contact?.Fonction ?? string.Empty;
    public string Phone => !string.IsNullOrWhiteSpace(Contact?.Telephone) ? Contact!.Telephone : Supplier.Telephone;
    public string Email => !string.IsNullOrWhiteSpace(Contact?.Email) ? Contact!.Email : Supplier.Email;
    public string Country => Supplier.Pays;
    public string Domain => Supplier.DomaineActivite;
    public string Telephone => Supplier.Telephone;
    public string Adresse => Supplier.Adresse;
    public string Name => Supplier.Name;
    public string LogoBg => Supplier.LogoColor;
    public string LogoInitial => Supplier.LogoInitial;
    public string? LogoPath => Supplier.LogoPath;
    public bool HasLogo => Supplier.HasLogo;
    public bool HasNoLogo => Supplier.HasNoLogo;
    /// <summary>
    /// A row counts as archived if either the flag or the status text says so.
    /// </summary>
    public bool IsArchived => Supplier.IsArchived || Supplier.Statut == "Archivé";
    public string StatutDisplay => Supplier.StatutDisplay;
    public decimal SoldeDu { get; set; }
    public DateTime? ProchaineEcheance { get; set; }
    public bool ShowBalance { get; set; }
    // Solde net (impayés moins crédits) : >0 = à payer, <0 = crédit fournisseur, =0 = soldé.
    public decimal CreditNonImpute { get; set; }
    public decimal SoldeNet => SoldeDu - CreditNonImpute;
    /// <summary>
    /// Uses the gross unpaid amount rather than the net, so the due date still shows when credits
    /// exceed it.
    /// </summary>
    public bool HasSoldeDu => ShowBalance && SoldeDu > 0;
    /// <summary>
    /// With SoldeDu 50000 and CreditNonImpute 80000, SoldeNet is -30000, so this shows "Crédit
    /// fournisseur : " with 30000 formatted.
    /// </summary>
    public string SoldeDuDisplay => !ShowBalance
        ? "—"
        : (SoldeNet > 0 ? AppConfig.FormatAmount(SoldeNet)
           : SoldeNet < 0 ? ("Crédit fournisseur : " + AppConfig.FormatAmount(-SoldeNet))
           : "0 FCFA");
    public string ProchaineEcheanceDisplay => HasSoldeDu && ProchaineEcheance.HasValue ? AppConfig.FormatDate(ProchaineEcheance.Value) : "—";
    /// <summary>
    /// Red when money is owed, green for a supplier credit, grey when settled or the balance is
    /// hidden.
    /// </summary>
    public string SoldeDuColor => ShowBalance && SoldeNet != 0 ? (SoldeNet > 0 ? "#DC2626" : "#15803D") : "#64748B";

    public SupplierRow(Supplier supplier)
    {
        Supplier = supplier;
        // Takes the first contact with EstPrincipal set, so if several are flagged, the collection
        // order decides.
        Contact = supplier.Contacts.FirstOrDefault(c => c.EstPrincipal);
    }
}
