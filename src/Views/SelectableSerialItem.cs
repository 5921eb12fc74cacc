using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une ligne sélectionnable de la liste des N° de série : un numéro
/// unitaire, avec son état de sélection.
/// </summary>
public partial class SelectableSerialItem : ObservableObject
{
    public SerialNumber SerialNumber { get; set; } = null!;
    public int Id => SerialNumber.Id;
    public string Numero => SerialNumber.Numero;
    /// <summary>
    /// Date shown to the minute in day/month/year order, for example 05/03/2024 14:07.
    /// </summary>
    public string FormattedDate => SerialNumber.DateCreation.ToString("dd/MM/yyyy HH:mm");

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Each selection change notifies the owner so it can recount selected serials.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        SelectionChanged?.Invoke();
    }

    public event Action? SelectionChanged;
}
