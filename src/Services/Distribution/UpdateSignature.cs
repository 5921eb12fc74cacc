using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>
/// Signature Ed25519 du manifeste de mise à jour.
///
/// Périmètre : <b>signature de la charte de mise à jour</b>, rien d'autre. Il ne s'agit ni de
/// chiffrement ni de protection des données : les données ne quittent jamais le poste.
/// La charge signée est produite par <see cref="UpdateManifest.SignedPayload"/>.
/// </summary>
public static class UpdateSignature
{
    /// <summary>Taille d'une clé Ed25519 brute, en octets.</summary>
    public const int KeySize = 32;

    /// <summary>Taille d'une signature Ed25519, en octets.</summary>
    public const int SignatureSize = 64;

    /// <summary>Génère une paire de clés Ed25519 (privée, publique).</summary>
    public static (byte[] PrivateKey, byte[] PublicKey) GenerateKeyPair()
    {
        // A fresh random 32-byte seed; the private key that GetEncoded returns is that seed, not
        // an expanded key.
        var pair = new Ed25519PrivateKeyParameters(new SecureRandom());
        return (pair.GetEncoded(), pair.GeneratePublicKey().GetEncoded());
    }

    /// <summary>
    /// No length check here, unlike Sign; the constructor reads 32 bytes from offset 0.
    /// </summary>
    public static byte[] PublicKeyOf(byte[] privateKey) =>
        new Ed25519PrivateKeyParameters(privateKey, 0).GeneratePublicKey().GetEncoded();

    public static byte[] Sign(byte[] privateKey, byte[] payload)
    {
        // The length is checked before BouncyCastle is called, so the caller gets a clear argument
        // error.
        if (privateKey.Length != KeySize)
            throw new ArgumentException("La clé privée Ed25519 doit faire 32 octets.", nameof(privateKey));

        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        signer.BlockUpdate(payload, 0, payload.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Vérifie une signature. N'UTILISE QUE LA CLÉ PUBLIQUE embarquée dans l'exécutable :
    /// le poste ne détient jamais la clé privée.
    /// </summary>
    public static bool Verify(byte[] publicKey, byte[] payload, byte[] signature)
    {
        // Wrong sizes return false instead of throwing, so bad input never stops the update flow.
        if (publicKey.Length != KeySize || signature.Length != SignatureSize) return false;
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(payload, 0, payload.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void SignManifest(UpdateManifest manifest, byte[] privateKey) =>
        manifest.Signature = Convert.ToBase64String(Sign(privateKey, manifest.SignedPayload()));

    public static bool VerifyManifest(UpdateManifest manifest, byte[] publicKey)
    {
        // An unsigned manifest is always rejected.
        if (string.IsNullOrWhiteSpace(manifest.Signature)) return false;
        byte[] signature;
        // Whitespace around the Base64 text is tolerated; malformed Base64 is rejected.
        try { signature = Convert.FromBase64String(manifest.Signature.Trim()); }
        catch (FormatException) { return false; }
        // The payload is rebuilt from the manifest fields, so changing any signed field after
        // signing makes the check fail.
        return Verify(publicKey, manifest.SignedPayload(), signature);
    }
}
