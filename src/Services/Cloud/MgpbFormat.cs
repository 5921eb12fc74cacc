using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Erreur fonctionnelle de la sauvegarde cloud (phrase fausse, format, etc.).</summary>
public sealed class CloudBackupException : Exception
{
    public CloudBackupException(string message) : base(message) { }
}

/// <summary>
/// Paramètres de dérivation de clé (KDF). Déclaratifs dans l'en-tête du fichier
/// afin de pouvoir les renforcer plus tard sans changer le format.
/// </summary>
public sealed record KdfParameters(byte KdfId, int Iterations, int MemoryKiB, byte Parallelism)
{
    /// <summary>Argon2id (résistant aux GPU). Utilisé s'il tourne sur la machine.</summary>
    public const byte Argon2Id = 1;

    /// <summary>PBKDF2-HMAC-SHA256, fallback si la bibliothèque Argon2id ne charge pas.</summary>
    public const byte Pbkdf2Sha256 = 2;

    /// <summary>Paramètres Argon2id par défaut.</summary>
    public static readonly KdfParameters DefaultArgon2 = new(Argon2Id, 3, 65536, 1);

    /// <summary>Paramètres PBKDF2 par défaut (recommandation OWASP 2023).</summary>
    public static readonly KdfParameters DefaultPbkdf2 = new(Pbkdf2Sha256, 600_000, 0, 0);

    /// <summary>Vérifie que les paramètres sont raisonnables (garde contre un fichier altéré).</summary>
    public void Validate()
    {
        // These bounds run before any derivation. They cap the memory, time and parallelism a
        // header can request, and they reject settings weaker than the defaults. Any KDF id other
        // than 1 or 2 is refused.
        bool ok = KdfId switch
        {
            Argon2Id => Iterations >= 3 && MemoryKiB >= 65536 && Parallelism >= 1
                        && MemoryKiB <= 4194304 && Iterations <= 100 && Parallelism <= 16,
            Pbkdf2Sha256 => Iterations >= 600_000 && Iterations <= 50_000_000,
            _ => false
        };
        if (!ok)
            throw new CloudBackupException("Paramètres de dérivation de clé non pris en charge : fichier de sauvegarde invalide.");
    }
}

/// <summary>
/// Matériel d'un emplacement de clé dans l'en-tête : la clé des données est
/// chiffrée en AES-256-GCM sous la KEK dérivée du secret par KDF.
/// </summary>
public sealed record KeySlotMaterial(byte SlotType, KdfParameters Kdf, byte[] Salt, byte[] Kek)
{
    /// <summary>Emplacement « phrase secrète ».</summary>
    public const byte Passphrase = 1;

    /// <summary>Emplacement « clé de récupération ».</summary>
    public const byte RecoveryKey = 2;
}

/// <summary>
/// Format de fichier de sauvegarde cloud chiffrée « .mgpb » — CONCEPTION IMMUABLE.
/// Un fichier .mgpb écrit aujourd'hui doit pouvoir être relu dans 10 ans : seul un
/// chiffre majeur supplémentaire (version 2...) peut changer quoi que ce soit ici.
///
/// Layout v1 :
/// <code>
/// HEADER (en clair, mais lié par l'AAD de chaque chunk) :
///   magie "MGPB" | versionFormat u16 LE (=1) | compression u8 (0=aucune,1=gzip)
///   chunkSize u32 LE | nonceBase 8 o (aléatoire) | plaintextLength u64 LE
///   nombreSlots u8
///   [slot] type u8 | kdf u8 | itérations u32 LE | mémoireKiB u32 LE | parallélisme u8
///          | sel 16 o | nonceKek 12 o | clé des données chiffrée 32 o | tag 16 o
///          (87 o par slot)
///   hachage SHA-256 (32 o) des octets d'en-tête ci-dessus (détection d'altération des slots)
///   ...fin de l'en-tête
/// CORPS : (chunk chiffré AES-256-GCM + tag 16 o) × N. Les données sont compressées
/// en gzip AVANT chiffrement (fichiers texte très compressibles). Nonce d'un chunk =
/// nonceBase (8 o) + index u32 BE. L'AAD de chaque chunk = hachage d'en-tête + index u32 BE
/// + octet « dernier chunk ». Ainsi rien ne peut être réordonné, retiré, dupliqué ou
/// rattaché au mauvais fichier sans que le déchiffrement échoue.
/// </code>
/// </summary>
public static class MgpbFormat
{
    public const ushort FormatVersion = 1;
    public const byte CompressionGzip = 1;
    public const int DefaultChunkSize = 1024 * 1024;
    private const int SlotSize = 1 + 1 + 4 + 4 + 1 + 16 + 12 + 32 + 16; // 87
    private const int TagSize = 16;
    public static readonly byte[] Magic = "MGPB"u8.ToArray();

    /// <summary>Message affiché quand la phrase secrète n'ouvre aucun emplacement.</summary>
    public const string WrongSecretMessage = "Phrase secrète incorrecte.";
    public const string CorruptedMessage = "Le fichier de sauvegarde a été modifié ou est incomplet : il ne peut pas être restauré.";

    /// <summary>En-tête en mémoire (sans les octets du corps).</summary>
    public sealed class Header
    {
        public int ChunkSize { get; init; }
        public byte[] NoncePrefix { get; init; } = Array.Empty<byte>();
        public long PlaintextLength { get; init; }
        /// <summary>Matériel d'emplacement brut des emplacements (11 octets d'en-tête par slot + octets cryptographiques).</summary>
        public List<(byte slotType, KdfParameters kdf, byte[] salt, byte[] nonce, byte[] wrapped)> Slots { get; init; } = new();
        /// <summary>Hachage SHA-256 des octets d'en-tête en clair, lié par l'AAD des chunks.</summary>
        public byte[] Hash { get; init; } = Array.Empty<byte>();
    }

    // ======================== Secret et dérivation de clé ========================

    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>Dérive une clé de chiffrement (KEK de 256 bits) via Argon2id ou PBKDF2.</summary>
    public static byte[] DeriveKey(string secret, byte[] salt, KdfParameters kdf)
    {
        kdf.Validate();
        // FormC normalization makes the same passphrase give the same bytes even when accented
        // characters are entered in composed or decomposed form.
        var secretBytes = Encoding.UTF8.GetBytes(secret.Normalize(NormalizationForm.FormC));
        try
        {
            if (kdf.KdfId == KdfParameters.Pbkdf2Sha256)
                return Rfc2898DeriveBytes.Pbkdf2(secretBytes, salt, kdf.Iterations,
                    HashAlgorithmName.SHA256, 32);

            var argon = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
                .WithVersion(Argon2Parameters.Version13).WithIterations(kdf.Iterations)
                .WithMemoryAsKB(kdf.MemoryKiB).WithParallelism(kdf.Parallelism).WithSalt(salt).Build();
            var generator = new Argon2BytesGenerator();
            generator.Init(argon);
            var keyBytes = new byte[32];
            generator.GenerateBytes(secretBytes, keyBytes);
            return keyBytes;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    /// <summary>
    /// Paramètres KDF retenus pour créer un fichier : Argon2id si la bibliothèque
    /// sait dériver (essai rapide), sinon PBKDF2.
    /// </summary>
    public static KdfParameters PreferredKdf()
    {
        try
        {
            // This is a trial run with a 16-byte salt and the default Argon2id settings. Only
            // failures from the library fall back to PBKDF2; CloudBackupException still
            // propagates.
            DeriveKey("essai", new byte[TagSize], new KdfParameters(KdfParameters.Argon2Id, 3, 65536, 1));
            return KdfParameters.DefaultArgon2;
        }
        catch (Exception ex) when (ex is not CloudBackupException)
        {
            return KdfParameters.DefaultPbkdf2;
        }
    }

    /// <summary>
    /// Génère une clé de récupération : 32 octets aléatoires (256 bits) en
    /// base32 RFC 4648, groupés par 4 caractères.
    /// </summary>
    public static string NewRecoveryKey()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 0x1F]);
                bits -= 5;
            }
        }
        // 32 bytes are 256 bits. That is 51 full 5-bit characters plus 1 leftover bit, padded with
        // zeros into a 52nd character, which gives 13 groups of 4.
        if (bits > 0) sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 0x1F]);
        CryptographicOperations.ZeroMemory(bytes);
        var raw = sb.ToString(); // 52 caractères
        // Groupés par 4 avec des tirets (ignorés à la saisie).
        return string.Join("-", Enumerable.Range(0, (raw.Length + 3) / 4)
                                           .Select(i => raw.Substring(i * 4, Math.Min(4, raw.Length - i * 4))));
    }

    /// <summary>Retire tirets, espaces et met en majuscules pour tolérer une saisie libre.</summary>
    public static string NormalizeRecoveryKey(string key)
        => new string((key ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();

    /// <summary>Vérifie qu'une clé de récupération normalisée ressemble à du base32 valide.</summary>
    public static bool IsWellFormedRecoveryKey(string key)
    {
        string n = NormalizeRecoveryKey(key);
        // The length 52 matches what NewRecoveryKey produces after dashes are removed.
        return n.Length == 52 && n.All(c => Base32Alphabet.Contains(c));
    }

    // ======================== Écriture ========================

    /// <summary>
    /// Chiffre un flux de <paramref name="plaintext"/> (déjà compressé) en fichier MGPB
    /// dans <paramref name="output"/>, avec autant d'emplacements de clé que fournis.
    /// </summary>
    public static void Encrypt(Stream plaintext, long length, Stream output,
        IReadOnlyList<KeySlotMaterial> slots, int chunkSize = DefaultChunkSize)
    {
        // The slot count is stored in a single byte, so 1 to 255 slots are allowed.
        if (slots.Count is 0 or > 255) throw new ArgumentException("Au moins un emplacement de clé est nécessaire.", nameof(slots));

        // Clé aléatoire des données (256 bits), enveloppée par chaque emplacement.
        var dataKey = RandomNumberGenerator.GetBytes(32);
        try
        {
            // ---- Construction de l'en-tête en mémoire ----
            var headerPre = new MemoryStream();
            headerPre.Write(Magic);
            WriteUInt16(headerPre, FormatVersion);
            headerPre.WriteByte(CompressionGzip);
            WriteUInt32(headerPre, (uint)chunkSize);
            var noncePrefix = RandomNumberGenerator.GetBytes(8);
            headerPre.Write(noncePrefix);
            WriteUInt64(headerPre, (ulong)length);
            headerPre.WriteByte((byte)slots.Count);
            foreach (var slot in slots)
            {
                // SlotSize is fixed at 87 bytes, so the salt must be exactly 16 bytes and the KEK
                // exactly 32 bytes. Otherwise the reader's offsets would shift.
                if (slot.Salt.Length != TagSize || slot.Kek.Length != 32)
                    throw new ArgumentException("Emplacement de clé invalide.", nameof(slots));
                headerPre.WriteByte(slot.SlotType);
                headerPre.WriteByte(slot.Kdf.KdfId);
                WriteUInt32(headerPre, (uint)slot.Kdf.Iterations);
                WriteUInt32(headerPre, (uint)slot.Kdf.MemoryKiB);
                headerPre.WriteByte(slot.Kdf.Parallelism);
                headerPre.Write(slot.Salt);
                // Each slot gets a fresh nonce because every KEK wraps the same data key.
                var nonceKek = RandomNumberGenerator.GetBytes(12);
                headerPre.Write(nonceKek);
                var wrappedKeyCipher = new byte[32];
                var wrappedKeyTag = new byte[TagSize];
                using (var gcm = new AesGcm(slot.Kek, TagSize))
                    gcm.Encrypt(nonceKek, dataKey, wrappedKeyCipher, wrappedKeyTag);
                headerPre.Write(wrappedKeyCipher);
                headerPre.Write(wrappedKeyTag);
            }
            // The header hash is taken over everything written so far. ReadHeader recomputes it
            // over the same bytes.
            var headerBytes = headerPre.ToArray();
            var headerHash = SHA256.HashData(headerBytes);

            // The hash is written after the header and is not included in it.
            output.Write(headerBytes);
            output.Write(headerHash);

            // ---- Corps : chunks chiffrés ----
            long chunks = ChunkCount(length, chunkSize);
            var buffer = new byte[chunkSize];
            var cipherBytes = new byte[chunkSize];
            var tag = new byte[TagSize];
            using var gcm2 = new AesGcm(dataKey, TagSize);
            for (long i = 0; i < chunks; i++)
            {
                // Only the final chunk is short. Every earlier chunk is exactly chunkSize bytes,
                // and the reader repeats this same calculation to know how much to read.
                int count = (int)Math.Min(chunkSize, length - i * chunkSize);
                ReadExactly(plaintext, buffer, count);
                // The "last chunk" flag goes into the AAD. A file cut exactly on a chunk boundary
                // then fails on its new final chunk, because that chunk was encrypted with the
                // flag at 0.
                bool last = i == chunks - 1;
                gcm2.Encrypt(Nonce(noncePrefix, i), buffer.AsSpan(0, count), cipherBytes.AsSpan(0, count),
                    tag, Aad(headerHash, i, last));
                output.Write(cipherBytes, 0, count);
                output.Write(tag);
            }
            // This zeroes the last plaintext left in the buffer. The data key is zeroed in the
            // finally block.
            CryptographicOperations.ZeroMemory(buffer);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    // ======================== Lecture ========================

    /// <summary>
    /// Lit l'en-tête d'un fichier MGPB et vérifie le hachage d'intégrité.
    /// Les slots restent enveloppés tant que le secret n'est pas présenté.
    /// </summary>
    public static Header ReadHeader(Stream input)
    {
        var raw = new MemoryStream(); // octets lus, pour le hachage d'intégrité
        // Every header byte read goes through Take, so it is recorded for the integrity hash.
        byte[] Take(int count)
        {
            var b = new byte[count];
            try { ReadExactly(input, b, count); }
            catch (EndOfStreamException) { throw new CloudBackupException(CorruptedMessage); }
            raw.Write(b);
            return b;
        }

        // The magic is checked before the version, so a foreign file gets its own message instead
        // of a version error.
        if (!Take(4).SequenceEqual(Magic))
            throw new CloudBackupException("Ce fichier n'est pas une sauvegarde cloud de Mon Gestionnaire Pro.");
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        if (version != FormatVersion)
            throw new CloudBackupException(
                $"Version de sauvegarde {version} non prise en charge par ce logiciel : mettez-le à jour.");
        // Only gzip is accepted, because the writer always writes CompressionGzip.
        if (Take(1)[0] != CompressionGzip) throw new CloudBackupException(CorruptedMessage);

        uint chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        // Zero would break the chunk arithmetic. The 64 MiB ceiling limits the two buffers of
        // chunkSize that DecryptBody allocates.
        if (chunkSize is > 64u * 1024 * 1024 or 0) throw new CloudBackupException(CorruptedMessage);
        byte[] noncePrefix = Take(8);
        ulong plaintextLength = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        // This is 2^40 bytes. It keeps the chunk arithmetic far from long overflow.
        if (plaintextLength > 1099511627776UL) throw new CloudBackupException(CorruptedMessage); // 1 To max

        byte slotCount = Take(1)[0];
        // A file without slots could never be opened, so it is treated as corrupt.
        if (slotCount == 0) throw new CloudBackupException(CorruptedMessage);
        var slots = new List<(byte, KdfParameters, byte[], byte[], byte[])>();
        for (int i = 0; i < slotCount; i++)
        {
            var b = Take(SlotSize);
            var kdf = new KdfParameters(b[1], (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(2)),
                (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(6)), b[10]);
            // Slot layout offsets: type 0, kdf 1, iterations 2–5, memory 6–9, parallelism 10, salt
            // 11–26, nonce 27–38, then 48 bytes holding the wrapped key and its tag.
            slots.Add((b[0], kdf, b[11..27], b[27..39], b[39..SlotSize]));
        }

        // The hash covers exactly the bytes collected by Take, in file order, up to the end of the
        // last slot. That is the same span the writer hashed.
        var headerHash = SHA256.HashData(raw.ToArray());
        var declaredHash = new byte[32];
        try { ReadExactly(input, declaredHash, 32); }
        catch (EndOfStreamException) { throw new CloudBackupException(CorruptedMessage); }
        // The hash has no key, so it only detects damage or inconsistent edits. The range checks
        // in Validate and on the header fields are what cap the resources a file can demand.
        if (!CryptographicOperations.FixedTimeEquals(headerHash, declaredHash))
            throw new CloudBackupException(CorruptedMessage);

        return new Header
        {
            ChunkSize = (int)chunkSize,
            NoncePrefix = noncePrefix,
            PlaintextLength = (long)plaintextLength,
            Slots = slots,
            Hash = declaredHash
        };
    }

    /// <summary>
    /// Tente d'ouvrir la clé des données avec le secret sur tous les emplacements du
    /// type demandé. Retourne la clé, ou <c>null</c> si aucun ne s'ouvre (mauvais secret).
    /// </summary>
    public static byte[]? UnwrapWithSecret(Header header, string secret, bool isRecoveryKey)
    {
        byte slotType = isRecoveryKey ? KeySlotMaterial.RecoveryKey : KeySlotMaterial.Passphrase;
        // Recovery keys are stripped of dashes and spaces and upper-cased before derivation.
        // DeriveKey then applies FormC normalization on top of this.
        string input = isRecoveryKey ? NormalizeRecoveryKey(secret) : secret;
        foreach (var slot in header.Slots.Where(s => s.Item1 == slotType))
        {
            // Each slot has its own salt and KDF settings, so every matching slot costs a full
            // derivation.
            var kek = DeriveKey(input, slot.Item3, slot.Item2);
            try
            {
                var key = TryUnwrap(slot.Item4, slot.Item5, kek);
                if (key is not null) return key;
            }
            finally { CryptographicOperations.ZeroMemory(kek); }
        }
        return null;
    }

    /// <summary>Ouvre la clé des données avec une KEK déjà dérivée, sans KDF.</summary>
    public static byte[]? UnwrapWithKek(Header header, byte slotType, byte[] kek)
    {
        foreach (var slot in header.Slots.Where(s => s.Item1 == slotType))
        {
            var key = TryUnwrap(slot.Item4, slot.Item5, kek);
            if (key is not null) return key;
        }
        return null;
    }

    private static byte[]? TryUnwrap(byte[] nonce, byte[] wrapped, byte[] kek)
    {
        var key = new byte[32];
        try
        {
            using var gcm = new AesGcm(kek, TagSize);
            // The first 32 bytes of wrapped are the encrypted data key and the last 16 bytes are
            // the GCM tag, as written by Encrypt.
            gcm.Decrypt(nonce, wrapped.AsSpan(0, 32), wrapped.AsSpan(32, TagSize), key);
            return key;
        }
        catch (CryptographicException)
        {
            // A tag failure here means the wrong KEK or an altered slot. It returns null so the
            // next slot of the same type can be tried.
            return null;
        }
    }

    /// <summary>Déchiffre le corps d'un fichier en flux et écrit le texte (gzippé) dans <paramref name="output"/> ; si le tag d'un chunk est faux, une exception est levée.</summary>
    public static void DecryptBody(Stream input, Header header, byte[] dataKey, Stream output)
    {
        long chunks = ChunkCount(header.PlaintextLength, header.ChunkSize);
        var cipherBytes = new byte[header.ChunkSize];
        var buffer = new byte[header.ChunkSize];
        var tag = new byte[TagSize];
        using var gcm = new AesGcm(dataKey, TagSize);
        for (long i = 0; i < chunks; i++)
        {
            // This must match the writer's calculation exactly. The plaintext and ciphertext
            // lengths are equal in GCM, so the stored chunk is count bytes followed by the 16-byte
            // tag.
            int count = (int)Math.Min(header.ChunkSize, header.PlaintextLength - i * header.ChunkSize);
            try
            {
                ReadExactly(input, cipherBytes, count);
                ReadExactly(input, tag, TagSize);
                gcm.Decrypt(Nonce(header.NoncePrefix, i), cipherBytes.AsSpan(0, count), tag,
                    buffer.AsSpan(0, count), Aad(header.Hash, i, i == chunks - 1));
            }
            catch (Exception ex) when (ex is CryptographicException or EndOfStreamException)
            {
                throw new CloudBackupException(CorruptedMessage);
            }
            output.Write(buffer, 0, count);
        }
        // Every chunk has been read and checked, so any byte left over means data was appended
        // after the last authenticated chunk. The file is rejected rather than silently ignoring
        // the extra bytes.
        if (input.ReadByte() != -1) throw new CloudBackupException(CorruptedMessage); // octets en trop
        CryptographicOperations.ZeroMemory(buffer);
    }

    /// <summary>
    /// Déchiffre un fichier MGPB : lit l'en-tête, ouvre le slot correspondant au
    /// type de secret et écrit le texte des données (gzippé) dans <paramref name="output"/>.
    /// Lève <see cref="CloudBackupException"/> (message utilisateur) si le secret est
    /// faux ou le fichier corrompu.
    /// </summary>
    public static void Decrypt(Stream input, Stream output, string secret, bool isRecoveryKey)
    {
        var header = ReadHeader(input);
        var dataKey = UnwrapWithSecret(header, secret, isRecoveryKey)
            ?? throw new CloudBackupException(isRecoveryKey
                ? "Clé de récupération incorrecte."
                : WrongSecretMessage);
        try
        {
            DecryptBody(input, header, dataKey, output);
        }
        finally
        {
            // The data key is zeroed even when a chunk fails to decrypt.
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    // ======================== Utilitaires internes ========================

    private static long ChunkCount(long length, int chunkSize) =>
        Math.Max(1, (length + chunkSize - 1) / chunkSize);

    private static byte[] Nonce(byte[] prefix, long index)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        // The checked cast throws OverflowException past 2^32 chunks instead of wrapping the
        // counter. Wrapping would reuse a nonce under the same data key.
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), checked((uint)index));
        return nonce;
    }

    private static byte[] Aad(byte[] headerHash, long index, bool final)
    {
        var aad = new byte[32 + 4 + 1];
        headerHash.CopyTo(aad, 0);
        // The index is checked here too, so the AAD and the nonce always use the same 32-bit
        // counter.
        BinaryPrimitives.WriteUInt32BigEndian(aad.AsSpan(32), checked((uint)index));
        aad[36] = (byte)(final ? 1 : 0);
        return aad;
    }

    private static void ReadExactly(Stream stream, byte[] buffer, int count)
    {
        int total = 0;
        while (total < count)
        {
            // Stream.Read can return fewer bytes than requested. The loop continues until count
            // bytes are read, and a return of 0 means the end of the stream.
            int read = stream.Read(buffer, total, count - total);
            if (read == 0) throw new EndOfStreamException();
            total += read;
        }
    }

    private static void WriteUInt16(Stream s, ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); s.Write(b); }
    private static void WriteUInt32(Stream s, uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); s.Write(b); }
    private static void WriteUInt64(Stream s, ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); s.Write(b); }
}
