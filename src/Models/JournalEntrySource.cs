/*
 * Lists the source kinds a journal entry can carry, as string constants whose values equal their
 * own names.
 */
namespace Mon_Gestionnaire_Pro.Models;

public static class JournalEntrySource
{
    public const string Vente = "Vente";
    public const string Paiement = "Paiement";
    public const string Reception = "Reception";
    public const string MouvementCaisse = "MouvementCaisse";
    public const string Manuelle = "Manuelle";
    public const string ContrePassation = "ContrePassation";
    public const string Reprise = "Reprise";
    public const string LiquidationTva = "LiquidationTva";
    public const string PaiementTva = "PaiementTva";
    public const string Cloture = "Cloture";
    public const string A_Nouveaux = "A_Nouveaux";
    public const string Avoir = "Avoir";
    public const string Remboursement = "Remboursement";
    public const string ReglementFournisseur = "ReglementFournisseur";
    public const string Depense = "Depense";
    public const string AvoirFournisseur = "AvoirFournisseur";
    public const string RemboursementFournisseur = "RemboursementFournisseur";

    /// <summary>
    /// Holds each of the 17 constants once, for listing or checking every source. Here A_Nouveaux
    /// is the text A_Nouveaux, unlike the journal code AN.
    /// </summary>
    public static readonly string[] All =
    {
        Vente, Paiement, Reception, MouvementCaisse, Manuelle, ContrePassation, Reprise,
        LiquidationTva, PaiementTva, Cloture, A_Nouveaux, Avoir, Remboursement, ReglementFournisseur, Depense,
        AvoirFournisseur, RemboursementFournisseur
    };
}
