using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Traduction des exceptions techniques en messages utilisables par un utilisateur.
///
/// Les messages remontés au support sont des exceptions du moteur SQLite ou du CLR,
/// en anglais et ponctués des noms internes de la base (« Sequence contains no
/// elements »). Un message que le logiciel ne connaît pas reste affiché tel quel.
/// </summary>
public static class UserError
{
    /// <summary>
    /// Libellé qui précède le code d'erreur dans un message.
    /// </summary>
    public const string CodeLabel = "Code d'erreur : ";

    /// <summary>
    /// Matches the line WithCode appends, for example "Code d'erreur : E-3FA2"; the label must stay
    /// identical to CodeLabel.
    /// </summary>
    private static readonly Regex CodeLine =
        new("Code d'erreur : ([A-Z]{1,4}-[0-9A-F]{2,4})", RegexOptions.Compiled);

    /// <summary>
    /// Code déterministe d'un message : les deux premiers octets du SHA-256 du texte,
    /// une fois les variables retirées. Le même message donne le même code sur toutes
    /// les machines, de sorte que le support le retrouve dans le journal.
    /// </summary>
    public static string CodeFor(string message, string prefix = "E")
    {
        // Retirer les variables : un montant, un numéro de compte, une date, une ligne.
        // Sans cela chaque occurrence produirait un code différent
        string normalized = Variable.Replace(message ?? string.Empty, "#").Trim().ToLowerInvariant();

        // Only the first two bytes are kept, so the code is four hex digits and distinct messages
        // can share one.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // Convert here is System.Convert; ToHexString gives uppercase digits, which is what
        // CodeLine accepts.
        return prefix + "-" + Convert.ToHexString(hash, 0, 2);
    }

    public static string? ExtractCode(string message)
    {
        if (string.IsNullOrEmpty(message)) return null;
        // The first code found wins, even when a message contains several.
        Match match = CodeLine.Match(message);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Parties variables d'un message : textes entre guillemets et nombres. Une fois
    /// remplacées, « Facture 12 introuvable » et « Facture 57 introuvable » donnent
    /// le même code.
    /// </summary>
    private static readonly Regex Variable = new(
        "«[^»]*»|\"[^\"]*\"|'[^']*'|\\d+", RegexOptions.Compiled);

    /// <summary>
    /// Order matters: the first needle found wins. "Input string was not in a correct format" has
    /// to come before the shorter "was not in a correct format", which would otherwise match first.
    /// </summary>
    private static readonly (string Needle, string Phrase)[] Translations =
    {
        // Base de données et fichiers
        ("database is locked", "La base de données est occupée par une autre opération. Patientez quelques secondes puis réessayez."),
        ("database or disk is full", "Le disque est plein : libérez de l'espace puis réessayez."),
        ("disk I/O error", "Le disque n'a pas répondu correctement. Vérifiez le disque puis réessayez."),
        ("attempt to write a readonly database", "La base de données est en lecture seule : vérifiez les droits du dossier de données."),
        ("database disk image is malformed", "La base de données est endommagée. Restaurez la dernière sauvegarde depuis Paramètres > Sauvegarde."),
        ("unable to open database file", "La base de données ne peut pas être ouverte : vérifiez que son dossier existe et qu'il est accessible."),
        ("FOREIGN KEY constraint failed", "Cette opération est liée à d'autres enregistrements et ne peut pas être faite dans cet état."),
        ("UNIQUE constraint failed", "Cet enregistrement existe déjà (valeur en double)."),
        ("NOT NULL constraint failed", "Une information obligatoire est manquante."),
        ("An error occurred while saving the entity changes", "L'enregistrement dans la base de données a échoué."),

        // .NET
        ("Sequence contains no elements", "L'élément recherché est introuvable."),
        ("Sequence contains no matching element", "L'élément recherché est introuvable."),
        ("Object reference not set to an instance of an object", "Une information attendue est absente."),
        ("The operation was canceled", "L'opération a été annulée."),
        ("A task was canceled", "L'opération a été annulée."),
        ("Access to the path", "L'accès au fichier ou au dossier est refusé : vérifiez qu'il n'est pas ouvert ailleurs et que vous avez les droits."),
        ("being used by another process", "Le fichier est ouvert dans un autre programme : fermez-le puis réessayez."),
        ("Could not find a part of the path", "Le dossier indiqué est introuvable."),
        ("Could not find file", "Le fichier indiqué est introuvable."),
        ("There is not enough space on the disk", "Le disque est plein : libérez de l'espace puis réessayez."),

        // Réseau
        ("No such host is known", "Le serveur est introuvable : vérifiez la connexion Internet."),
        ("No connection could be made", "La connexion au serveur a échoué : vérifiez la connexion Internet."),
        ("The SSL connection could not be established", "La connexion sécurisée au serveur a échoué."),

        // Conversions
        ("Input string was not in a correct format", "Une valeur saisie n'a pas le bon format."),
        ("was not in a correct format", "Une valeur n'a pas le bon format."),
        ("Value cannot be null", "Une information attendue est absente."),
        ("Index was out of range", "L'élément demandé n'existe pas."),
        ("The given key was not present in the dictionary", "L'élément demandé n'existe pas."),
        ("Arithmetic operation resulted in an overflow", "Un montant dépasse la valeur maximale acceptée."),
    };

    /// <summary>
    /// Mots qui signalent un message d'erreur.
    /// </summary>
    private static readonly string[] ErrorWords =
    {
        "erreur", "échec", "échoué", "impossible", "refusé", "refusée",
        "introuvable", "invalide", "incorrect", "n'a pas pu", "n'a pas été",
        "n'ont pas été", "annulée", "interrompu"
    };

    /// <summary>
    /// Indique si le message a la formulation d'une erreur.
    /// </summary>
    public static bool LooksLikeError(string? message)
    {
        // Null or blank text is never treated as an error.
        if (string.IsNullOrWhiteSpace(message)) return false;
        string text = message.ToLowerInvariant();
        // This is a plain substring search, so "incorrect" also matches "incorrecte".
        return ErrorWords.Any(text.Contains);
    }

    public static string Translate(string? message)
    {
        // An empty message still produces a readable sentence instead of a blank dialog.
        if (string.IsNullOrWhiteSpace(message)) return "Une erreur inattendue s'est produite.";

        foreach ((string needle, string phrase) in Translations)
        {
            // Matching is case-insensitive and anywhere in the text, so the engine's wording
            // around the needle does not matter.
            int index = message.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                // Conserver le préfixe contextuel (« Utilisateur "x" : ») quand il existe
                int split = message.LastIndexOf(" : ", index, StringComparison.Ordinal);
                // With "Utilisateur "x" : database is locked", the text up to and including " : "
                // is kept and the phrase follows it. A separator at position 0 is ignored, since
                // it would leave only " : ".
                return split > 0 ? message[..(split + 3)] + phrase : phrase;
            }
        }

        // A message with no known needle is returned unchanged, so text that is already French
        // passes through as is.
        return message;
    }

    /// <summary>
    /// Cause réelle d'une exception : EF Core enveloppe les erreurs SQLite dans
    /// DbUpdateException et les boucles de chargement dans AggregateException, ce
    /// qui masquait SqliteException derrière un message inchangé.
    /// </summary>
    public static string Describe(Exception exception)
    {
        // Only a single-inner AggregateException is unwrapped; with several inner errors, its own
        // message is kept.
        Exception inner = exception is AggregateException { InnerExceptions.Count: 1 } aggregate
            ? aggregate.InnerExceptions[0]
            : exception;

        // SaveChanges() enveloppe l'erreur du moteur dans une DbUpdateException :
        // on remonte à la cause.
        if (inner is DbUpdateException { InnerException: { } storeError })
        {
            // Only one level is unwrapped, and only when an inner exception exists; otherwise the
            // EF message is translated.
            inner = storeError;
        }

        // FileNotFoundException must stay ahead of the default case; its message quotes the path,
        // which would not match any needle.
        return inner switch
        {
            SqliteException sqlite => Translate(sqlite.Message),
            OperationCanceledException => "L'opération a été annulée.",
            HttpRequestException => "La connexion au serveur a échoué : vérifiez la connexion Internet. Le logiciel continue de fonctionner hors ligne.",
            System.IO.FileNotFoundException => "Le fichier indiqué est introuvable.",
            System.IO.DirectoryNotFoundException => "Le dossier indiqué est introuvable.",
            _ => Translate(inner.Message)
        };
    }

    /// <summary>
    /// Traduit le message et lui ajoute son code d'erreur en fin de texte, sauf s'il
    /// en porte déjà un.
    /// </summary>
    public static string WithCode(string message, string? prefix = null)
    {
        string translated = Translate(message);
        // A message that already carries a code is returned as is, so wrapping twice does not add
        // a second code.
        if (ExtractCode(translated) is not null) return translated;

        // The code is computed from the translated text, so every language of the engine message
        // that maps to the same phrase gets the same code.
        string code = CodeFor(translated, prefix ?? "E");
        // Le code part dans le journal : chaque erreur affichée y a son entrée,
        // sans que le support ait à provoquer deux fois l'anomalie.
        try
        {
            // Line breaks are flattened so each error takes exactly one line in the log.
            Services.LoggerService.Log("ERREUR-UTILISATEUR", $"[{code}] {translated.Replace('\r', ' ').Replace('\n', ' ')}");
        }
        catch (Exception) { }

        return $"{translated}\n\n{CodeLabel}{code}";
    }

    /// <summary>
    /// Message utilisateur d'une exception, précédé d'une introduction qui situe
    /// l'opération, avec son code d'erreur.
    /// </summary>
    public static string From(Exception exception, string introduction, string? prefix = null)
    {
        string detail = Describe(exception);
        // Trailing spaces, colons and periods are trimmed from the introduction so the joining " :
        // " is never doubled. That separator also lets Translate keep the introduction as its
        // prefix.
        return WithCode($"{introduction.TrimEnd(' ', ':', '.')} : {detail}", prefix);
    }
}
