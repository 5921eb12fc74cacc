namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Coffre des secrets de poste (secret d'appareil, jetons de consultation).</summary>
public interface ICloudSecretStore
{
    bool IsSupported { get; }
    void Save(string name, byte[] secret);
    byte[]? Load(string name);
    void Delete(string name);
}
