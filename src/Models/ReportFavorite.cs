using System;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>Rapport marqué comme favori par un utilisateur (un seul par rapport et utilisateur).</summary>
public class ReportFavorite
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string ReportId { get; set; } = string.Empty;
    public string? Parametres { get; set; }
    public DateTime DateCreation { get; set; } = DateTime.Now;
}
