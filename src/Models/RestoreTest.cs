using System;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>Test de restauration d'une sauvegarde sur une base temporaire (résultat "Ok" ou "Echec").</summary>
public class RestoreTest
{
    public int Id { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
    public int BackupId { get; set; }
    public string Resultat { get; set; } = string.Empty;
    public string DetailsJson { get; set; } = string.Empty;
    public int? UserId { get; set; }
}
