namespace Mon_Gestionnaire_Pro.Services.ProjectSupport;

/// <summary>Nature d'un segment du texte des conditions : titre du document, titre de section, texte important ou normal.</summary>
public enum TermsTextKind
{
    Normal,
    Important,
    SectionHeader,
    DocumentTitle
}
