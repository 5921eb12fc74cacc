/*
 * Defines the fields of a stock adjustment request and an exception type whose message states why
 * an authorization is required.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Demande de mouvement de stock (motifs d'inventaire / ajustement).</summary>
public class StockAdjustmentRequest
{
    public int ProductId { get; set; }
    public bool Ajouter { get; set; }
    public decimal Quantite { get; set; }
    public string Motif { get; set; } = "Autre";
    public string? Commentaire { get; set; }
    public int? AutoriseParUserId { get; set; }
    public int? VariantId { get; set; }
    /// <summary>
    /// Lots has no initializer, so it stays null unless the caller sets it, unlike SerialNumberIds.
    /// </summary>
    public List<LotPick> Lots { get; set; }
    public List<int> SerialNumberIds { get; set; } = new();
}

public class StockAdjustmentAuthorizationRequiredException : InvalidOperationException
{
    /// <summary>
    /// The reason string becomes the exception message.
    /// </summary>
    public StockAdjustmentAuthorizationRequiredException(string reason) : base(reason) { }
}
