/*
 * Lists the four role names as stored strings; Admin is stored as "Administrateur", and AllRoles
 * keeps them in declaration order.
 */
namespace Mon_Gestionnaire_Pro.Models;

/// <summary>Rôles utilisateur du logiciel.</summary>
public static class UserRole
{
    public const string Admin = "Administrateur";
    public const string Vendeur = "Vendeur";
    public const string Comptable = "Comptable";
    public const string Stock = "Stock";

    public static readonly string[] AllRoles = [Admin, Vendeur, Comptable, Stock];
}
