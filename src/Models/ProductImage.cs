namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Image d'un produit ; les octets sont stockés en base.
/// </summary>
public class ProductImage
{
    /// <summary>
    /// Data defaults to an empty array, never null. An image row without bytes therefore holds zero
    /// bytes.
    /// </summary>
    public int Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public DateTime DateCreation { get; set; } = DateTime.Now;
}
