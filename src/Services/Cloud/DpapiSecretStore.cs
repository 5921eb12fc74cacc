/*
 * Encrypts named secrets with the Windows Data Protection API and keeps each one as a .bin file,
 * either in a caller-given folder or in a secrets folder under the cloud installation. Save and
 * Load both go through Run, which pins the managed buffers, calls the native protect or unprotect
 * function with per-name entropy, copies the native output and then frees it. Load returns null
 * both for a missing file and for a failed decryption. UnsupportedSecretStore offers the same
 * interface on other systems but refuses to save.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Secret store backed by the Windows Data Protection API.
/// </summary>
public sealed class DpapiSecretStore : ICloudSecretStore
{
    /// <summary>
    /// Passed as the flags argument so that the native call fails instead of showing a prompt when
    /// it would need user interaction.
    /// </summary>
    private const int CryptProtectUiForbidden = 0x1;
    private readonly string? _folder;

    public DpapiSecretStore(string? folder = null)
    {
        _folder = folder;
    }

    public bool IsSupported => OperatingSystem.IsWindows();

    private string PathFor(string name) => System.IO.Path.Combine(
        _folder ?? System.IO.Path.Combine(CloudInstallation.Folder, "secrets"), name + ".bin");

    /// <summary>
    /// The entropy mixes in the secret name and whether a custom folder is used. A blob therefore
    /// decrypts only under the same name and folder mode, so a file renamed from a.bin to b.bin
    /// makes Load return null.
    /// </summary>
    private byte[] Entropy(string name) => Encoding.UTF8.GetBytes(
        (_folder is null ? "MonGestionnairePro.Cloud." : "MonGestionnairePro.Consultation.") + name);

    public void Save(string name, byte[] secret)
    {
        var path = PathFor(name);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // The encrypted bytes are fully written to a temporary file before the move replaces any
        // existing secret of the same name.
        var temp = path + ".tmp";
        System.IO.File.WriteAllBytes(temp, Protect(secret, Entropy(name)));
        System.IO.File.Move(temp, path, overwrite: true);
    }

    public byte[]? Load(string name)
    {
        var path = PathFor(name);
        if (!System.IO.File.Exists(path))
        {
            return null;
        }
        try
        {
            return Unprotect(System.IO.File.ReadAllBytes(path), Entropy(name));
        }
        catch (CryptographicFailure)
        {
            return null;
        }
    }

    public void Delete(string name)
    {
        var path = PathFor(name);
        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }
    }

    private static byte[] Protect(byte[] data, byte[] entropy)
        => Run(data, entropy, protect: true);

    private static byte[] Unprotect(byte[] data, byte[] entropy)
        => Run(data, entropy, protect: false);

    private static byte[] Run(byte[] data, byte[] entropy, bool protect)
    {
        // Pinning stops the garbage collector from moving either array while the native call reads
        // it through raw pointers.
        var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var entropyHandle = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        var output = default(DataBlob);
        try
        {
            var input = new DataBlob { Size = data.Length, Data = dataHandle.AddrOfPinnedObject() };
            var extra = new DataBlob { Size = entropy.Length, Data = entropyHandle.AddrOfPinnedObject() };
            var ok = protect
                ? CryptProtectData(ref input, "Mon Gestionnaire Pro", ref extra,
                    nint.Zero, nint.Zero, CryptProtectUiForbidden, ref output)
                : CryptUnprotectData(ref input, nint.Zero, ref extra,
                    nint.Zero, nint.Zero, CryptProtectUiForbidden, ref output);
            if (!ok)
            {
                throw new CryptographicFailure();
            }
            // The native side allocates the output buffer, so its bytes are copied into a managed
            // array before LocalFree in the finally block releases it.
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            dataHandle.Free();
            entropyHandle.Free();
            if (output.Data != nint.Zero)
            {
                LocalFree(output.Data);
            }
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn, string description, ref DataBlob entropy,
        nint reserved, nint prompt, int flags, ref DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn, nint description, ref DataBlob entropy,
        nint reserved, nint prompt, int flags, ref DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint handle);

    private sealed class CryptographicFailure : Exception
    {
    }

    /// <summary>
    /// Mirrors the native DATA_BLOB layout, a 32-bit byte count followed by a pointer, so the field
    /// order matters.
    /// </summary>
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }
}

/// <summary>
/// Refuses every operation, so enabling the cloud on an unsupported system
/// fails loudly instead of falling back to plaintext on disk.
/// </summary>
public sealed class UnsupportedSecretStore : ICloudSecretStore
{
    public const string Message =
        "Le stockage protégé des secrets n'est pas encore disponible sur ce système : " +
        "le cloud ne peut pas y être activé.";

    public bool IsSupported => false;

    /// <summary>
    /// Only the write path throws. Load reports every secret as absent and Delete does nothing.
    /// </summary>
    public void Save(string name, byte[] secret)
        => throw new PlatformNotSupportedException(Message);

    public byte[]? Load(string name) => null;

    public void Delete(string name)
    {
    }
}
