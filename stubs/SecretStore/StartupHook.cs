// Stand-in for the Windows data protection API (DPAPI), which this machine lacks: the program keeps its cloud device
// secret, consultation tokens, cloud backup key and e-invoicing API key through CloudSecretStore.Current, which off
// Windows refuses every secret (UnsupportedSecretStore). This .NET startup hook plugs a store into that property's
// setter before the program's Main runs: each secret is encrypted (AES-GCM) in its own file under <data>/cloud/secrets,
// with a random key kept in ~/.mongestionnairepro-secretstore/key, readable by its owner only.
// Start: DOTNET_STARTUP_HOOKS=/path/to/stubs/SecretStore/bin/Debug/net10.0/SecretStore.dll "Mon Gestionnaire Pro"
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Mon_Gestionnaire_Pro.Services.Cloud;

internal static class StartupHook
{
    public static void Initialize()
    {
        // Other .NET processes started with the same variable (dotnet run, the build) don't carry the program.
        if (Assembly.GetEntryAssembly()?.GetName().Name != "Mon Gestionnaire Pro") return;
        Plug();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Plug() => CloudSecretStore.Current = new FileSecretStore();
}

/// <summary>Secrets encrypted with AES-GCM in one file each, under a per-user random key.</summary>
internal sealed class FileSecretStore : ICloudSecretStore
{
    private const int NonceSize = 12, TagSize = 16;
    private static readonly string KeyFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mongestionnairepro-secretstore");
    private static readonly string KeyPath = Path.Combine(KeyFolder, "key");

    public bool IsSupported => true;

    private static string PathFor(string name) => Path.Combine(CloudInstallation.Folder, "secrets", name + ".sec");

    public void Save(string name, byte[] secret)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[secret.Length];
        using (var aes = new AesGcm(Key(), TagSize))
            aes.Encrypt(nonce, secret, cipher, tag, Encoding.UTF8.GetBytes(name));
        var path = PathFor(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, [.. nonce, .. tag, .. cipher]);
        File.Move(temp, path, overwrite: true);
    }

    public byte[]? Load(string name)
    {
        var path = PathFor(name);
        if (!File.Exists(path)) return null;
        var data = File.ReadAllBytes(path);
        if (data.Length < NonceSize + TagSize) return null;
        var plain = new byte[data.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(Key(), TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize),
                plain, Encoding.UTF8.GetBytes(name));
            return plain;
        }
        catch (CryptographicException)
        {
            // Like DPAPI: a secret written under another key or name reads as absent.
            return null;
        }
    }

    public void Delete(string name)
    {
        var path = PathFor(name);
        if (File.Exists(path)) File.Delete(path);
    }

    private static byte[] Key()
    {
        if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
        Directory.CreateDirectory(KeyFolder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var file = new FileStream(KeyPath, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(KeyPath))
        {
            // Another process wrote the key first.
            return File.ReadAllBytes(KeyPath);
        }
    }
}
