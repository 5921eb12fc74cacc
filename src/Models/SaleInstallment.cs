/*
 * Holds one numbered due date and amount in a sale's payment schedule, linked to its sale by
 * SaleId, with the time and author of its last change.
 */
using System;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>Échéance (rang 1, 2, …) de l'échéancier de paiement d'une vente.</summary>
public class SaleInstallment
{
    public int Id { get; set; }
    public int SaleId { get; set; }
    public Sale? Sale { get; set; }
    public int Rang { get; set; }
    public DateTime DateEcheance { get; set; }
    public decimal Montant { get; set; }
    public DateTime DerniereModification { get; set; } = DateTime.Now;
    public string? ModifiePar { get; set; }
}
