namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Une erreur de l'import, portant le message affiché à l'utilisateur.
/// </summary>
public sealed class ImportException : Exception
{
    /// <summary>
    /// The message is shown to the user as is, so it should be readable without context.
    /// </summary>
    public ImportException(string message) : base(message)
    {
    }
}
