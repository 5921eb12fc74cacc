using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Cryptographie et validation des mots de passe + clé de récupération.
    /// PBKDF2-SHA256, 100 000 itérations (Rfc2898DeriveBytes.Pbkdf2 est statique en .NET 10).
    /// Format de stockage : "sel:iterations:hash" en Base64. Le hachage de la clé de récupération
    /// réutilise le même format mais sur la clé normalisée (majuscules, sans séparateurs).
    /// </summary>
    public static class PasswordHelper
    {
        private const int SaltSize = 16;
        private const int KeySize = 32;
        /// <summary>
        /// Only newly created hashes use this count. Verification reads the count stored in each
        /// hash, so changing it still accepts older hashes.
        /// </summary>
        private const int Iterations = 100000;
        private static readonly HashAlgorithmName HashAlgorithm = HashAlgorithmName.SHA256;

        /// <summary>Mot de passe refusé même s'il satisfait « lettres + chiffres ».</summary>
        private static readonly string[] ForbiddenPasswords = new[]
{
            "12345678",
            "password",
            "motdepasse",
            "admin123",
            "123456789",
            "azerty123",
            "qwerty123",
            "00000000",
            "passer123",
            "superadmin",
            "gestionnaire",
            "garrora",
            "administrateur",
            "password123"
        };

        /// <summary>
        /// This message does not mention the list of forbidden passwords, which ValidatePassword
        /// checks as a separate error.
        /// </summary>
        public const string PasswordRuleMessage = "8 caractères minimum avec au moins une lettre et un chiffre.";

        /// <summary>
        /// Vérifie qu'un mot de passe respecte les règles (min 8, ≥1 lettre, ≥1 chiffre) et ne figure pas
        /// dans la liste des mots de passe interdits.
        /// </summary>
        /// <param name="errorMessage">Message d'erreur en français si la validation échoue, sinon <c>null</c>.</param>
        public static bool ValidatePassword(string password, out string? errorMessage)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                errorMessage = "Le mot de passe ne peut pas être vide.";
                return false;
            }

            if (password.Length < 8)
            {
                errorMessage = "Le mot de passe doit comporter au moins 8 caractères.";
                return false;
            }

            // Only ASCII letters count, so a password such as "éééééé12" fails this check.
            if (!Regex.IsMatch(password, @"[a-zA-Z]"))
            {
                errorMessage = "Le mot de passe doit comporter au moins une lettre.";
                return false;
            }

            if (!Regex.IsMatch(password, @"\d"))
            {
                errorMessage = "Le mot de passe doit comporter au moins un chiffre.";
                return false;
            }

            // The check is case-insensitive and ignores surrounding spaces, so "  Admin123 "
            // matches "admin123". The length check above counts the spaces, though.
            var normalized = password.ToLowerInvariant().Trim();
            if (ForbiddenPasswords.Contains(normalized))
            {
                errorMessage = "Ce mot de passe est trop courant et n'est pas autorisé. Choisissez un mot de passe plus sûr.";
                return false;
            }

            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Génère une clé de récupération aléatoire au format « XXXX-XXXX-XXXX-XXXX-XXXX-XXXX »,
        /// ambiguïtés typographiques exclues (ni I, ni O, ni L, ni 0, ni 1).
        /// </summary>
        public static string GenerateRecoveryKey()
        {
            // The alphabet has 32 characters, and 256 divides evenly by 32, so the modulo below
            // spreads the random bytes with no bias toward any character.
            const string alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            var bytes = RandomNumberGenerator.GetBytes(24);
            var chars = new char[24];
            for (int i = 0; i < 24; i++)
            {
                chars[i] = alphabet[bytes[i] % alphabet.Length];
            }
            // This gives 24 characters in 6 groups of 4, which is 120 bits of randomness since
            // each character carries 5 bits.
            return $"{new string(chars, 0, 4)}-{new string(chars, 4, 4)}-{new string(chars, 8, 4)}-{new string(chars, 12, 4)}-{new string(chars, 16, 4)}-{new string(chars, 20, 4)}";
        }

        /// <summary>Normalise une clé de récupération saisie : majuscules, séparateurs retirés.</summary>
        public static string NormalizeRecoveryKey(string? key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }
            // Only spaces and hyphens are removed, so a key typed with other separators will not
            // match the stored hash.
            return Regex.Replace(key.ToUpperInvariant(), @"[\s\-]", string.Empty);
        }

        /// <summary>Hache une clé de récupération (sur sa forme normalisée).</summary>
        public static string HashRecoveryKey(string key)
        {
            return HashPassword(NormalizeRecoveryKey(key));
        }

        /// <summary>Vérifie une clé de récupération saisie contre un hachage stocké.</summary>
        public static bool VerifyRecoveryKey(string key, string storedHash)
        {
            // An account with no stored key can never be recovered, even when the normalized input
            // is empty.
            if (string.IsNullOrWhiteSpace(storedHash))
            {
                return false;
            }
            return VerifyPassword(NormalizeRecoveryKey(key), storedHash);
        }

        /// <summary>
        /// Génère le hash PBKDF2 d'un mot de passe avec un sel aléatoire.
        /// Le résultat sous forme "Salt_Base64:100000:Hash_Base64" est sauvegardé dans la base.
        /// </summary>
        public static string HashPassword(string password)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));

            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
                password,
                salt,
                Iterations,
                HashAlgorithm,
                KeySize
            );

            // Each value has a different random salt, so hashing the same password twice gives two
            // different strings. Compare them only with VerifyPassword.
            return $"{Convert.ToBase64String(salt)}:{Iterations}:{Convert.ToBase64String(hash)}";
        }

        /// <summary>
        /// Vérifie si un mot de passe en clair correspond au hash stocké en base de données.
        /// </summary>
        public static bool VerifyPassword(string password, string storedHash)
        {
            // A password made only of whitespace is rejected here before any hashing, so it can
            // never match even if such a hash was stored.
            if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(storedHash))
            {
                return false;
            }

            try
            {
                string[] parts = storedHash.Split(':');
                if (parts.Length != 3)
                {
                    return false;
                }

                byte[] salt = Convert.FromBase64String(parts[0]);
                // Parsing the iteration count from the stored value lets hashes made with other
                // counts still verify. A bad count or bad Base64 throws and ends up returning
                // false.
                int iterations = int.Parse(parts[1]);
                byte[] hash = Convert.FromBase64String(parts[2]);

                byte[] computedHash = Rfc2898DeriveBytes.Pbkdf2(
                    password,
                    salt,
                    iterations,
                    HashAlgorithm,
                    hash.Length
                );

                // FixedTimeEquals takes the same time wherever the bytes differ, so response time
                // does not reveal how much of the hash matched.
                return CryptographicOperations.FixedTimeEquals(computedHash, hash);
            }
            catch
            {
                return false;
            }
        }
    }
}
